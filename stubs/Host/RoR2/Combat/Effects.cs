// Plain stand-in for the host game's effects (EffectDef, EffectIndex, EffectData, EffectCatalog, EffectComponent,
// VFXAttributes, EffectManager), with only the members the mod calls. Spawning an effect instantiates its prefab at
// the data's origin and hands the effect's EffectComponent its own copy of the data. A transmitted effect in a networked
// game goes as a message (EffectMessages.cs).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum EffectIndex { Invalid = -1 }

    public class EffectDef
    {
        public GameObject prefab;
        public EffectIndex index = EffectIndex.Invalid;
        public string prefabName => prefab ? prefab.name : null;
        public EffectComponent prefabEffectComponent => prefab ? prefab.GetComponent<EffectComponent>() : null;
        public VFXAttributes prefabVfxAttributes => prefab ? prefab.GetComponent<VFXAttributes>() : null;

        public EffectDef() { }
        public EffectDef(GameObject effectPrefab) { prefab = effectPrefab; }
    }

    // The registered effects, indexed in the order they were added.
    public static class EffectCatalog
    {
        static readonly List<EffectDef> defs = new List<EffectDef>();
        public static int effectCount => defs.Count;

        public static void Register(EffectDef def)
        {
            if (def == null || defs.Contains(def)) return;
            def.index = (EffectIndex)defs.Count;
            defs.Add(def);
        }

        public static EffectDef GetEffectDef(EffectIndex index) => index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;

        public static EffectIndex FindEffectIndexFromPrefab(GameObject prefab)
        {
            foreach (var d in defs) if (d.prefab == prefab) return d.index;
            return EffectIndex.Invalid;
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Color color = Color.white;
        public Vector3 start;
        public float genericFloat;
        public bool genericBool;
        public uint genericUInt;
        public int modelChildIndex = -1;
        GameObject networkedObject;
        GameObject rootObject;

        public void SetNetworkedObjectReference(GameObject obj) => networkedObject = obj;
        public GameObject ResolveNetworkedObjectReference() => networkedObject;
        public void SetHurtBoxReference(GameObject obj) => rootObject = obj;
        public GameObject ResolveHurtBoxReference() => rootObject;

        public EffectData Clone()
        {
            var c = (EffectData)MemberwiseClone();
            return c;
        }
    }

    // On an effect's prefab: the data the effect was spawned with.
    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
        public bool positionAtReferencedTransform;
        public bool parentToReferencedTransform;
        public bool applyScale;
        public string soundName;
    }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Medium, Always }
        public enum VFXIntensity { Low, Medium, High }

        public VFXPriority vfxPriority;
        public VFXIntensity vfxIntensity;
        public bool DoNotPool;
    }

    public static partial class EffectManager
    {
        public static GameObject SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return null;
            var go = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            var ec = go.GetComponent<EffectComponent>();
            if (ec)
            {
                ec.effectData = effectData.Clone();
                if (ec.applyScale) go.transform.localScale = Vector3.one * effectData.scale;
                var reference = effectData.ResolveNetworkedObjectReference();
                if (reference && ec.parentToReferencedTransform) go.transform.SetParent(reference.transform, true);
            }
            return go;
        }

        public static GameObject SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit)
        {
            if (transmit && Transmitted(effectIndex, effectData)) return null;
            var def = EffectCatalog.GetEffectDef(effectIndex);
            return def != null ? SpawnEffect(def.prefab, effectData, transmit) : null;
        }

        // A flash at the named child of the object's model (its ChildLocator), following it; at the object itself
        // when the model has no such child.
        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
        {
            if (!effectPrefab || !obj) return;
            var locator = obj.GetComponent<ModelLocator>();
            var model = locator && locator.modelTransform ? locator.modelTransform : obj.transform;
            var children = model.GetComponent<ChildLocator>();
            int childIndex = children ? children.FindChildIndex(muzzleName) : -1;
            var muzzle = children ? children.FindChild(childIndex) : null;
            if (!muzzle) muzzle = obj.transform;
            var data = new EffectData { origin = muzzle.position, rotation = muzzle.rotation, modelChildIndex = childIndex };
            data.SetNetworkedObjectReference(obj);
            var go = SpawnEffect(effectPrefab, data, transmit);
            if (go) go.transform.SetParent(muzzle, true);
        }
    }
}
