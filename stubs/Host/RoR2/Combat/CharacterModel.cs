// Plain stand-in for the host game's CharacterModel (a model's renderers, hidden while its invisibility count is
// above zero, and the temporary overlays laid over it), its TemporaryOverlayInstance/TemporaryOverlayManager and the
// ChildLocator (named transforms on a model), with only the members the mod calls. Nothing renders: an overlay
// keeps its values and its time, and ends by itself after its duration.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public bool hideOnDeath;
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public bool autoPopulateLightInfos = true;
        public float corpseFade;
        internal readonly List<TemporaryOverlayInstance> temporaryOverlays = new List<TemporaryOverlayInstance>();
        int invisibility;

        // While above zero the model's renderers are switched off.
        public int invisibilityCount
        {
            get => invisibility;
            set
            {
                bool was = invisibility > 0;
                invisibility = value;
                if (was != invisibility > 0) UpdateRenderers();
            }
        }

        public bool isVisible => invisibility <= 0;

        void UpdateRenderers()
        {
            foreach (var info in baseRendererInfos)
                if (info.renderer) info.renderer.enabled = invisibility <= 0;
        }

        void Update()
        {
            foreach (var o in temporaryOverlays.ToArray()) o.Tick(Time.deltaTime);
        }

        void OnDestroy()
        {
            foreach (var o in temporaryOverlays.ToArray()) o.CleanupEffect();
        }
    }

    // An overlay material laid over a model for a while; its alpha follows alphaCurve over the duration.
    public class TemporaryOverlayInstance
    {
        public GameObject gameObject;
        public float duration = 1f;
        public float stopwatch;
        public bool animateShaderAlpha;
        public AnimationCurve alphaCurve;
        public bool destroyComponentOnEnd;
        public bool destroyObjectOnEnd;
        public Material originalMaterial;
        public Material materialInstance;
        public int managerIndex = -1;
        public CharacterModel assignedCharacterModel;
        public bool isActive => assignedCharacterModel;

        public float alpha => animateShaderAlpha && alphaCurve != null && duration > 0f ? alphaCurve.Evaluate(stopwatch / duration) : 1f;

        public TemporaryOverlayInstance(GameObject gameObject) { this.gameObject = gameObject; }

        public void AddToCharacterModel(CharacterModel characterModel)
        {
            if (!characterModel || assignedCharacterModel) return;
            if (originalMaterial && !materialInstance) materialInstance = new Material(originalMaterial);
            assignedCharacterModel = characterModel;
            characterModel.temporaryOverlays.Add(this);
        }

        public void RemoveFromCharacterModel()
        {
            if (assignedCharacterModel) assignedCharacterModel.temporaryOverlays.Remove(this);
            assignedCharacterModel = null;
        }

        internal void Tick(float dt)
        {
            stopwatch += dt;
            if (materialInstance && animateShaderAlpha) materialInstance.SetFloat("_ExternalAlpha", alpha);
            if (stopwatch >= duration) End();
        }

        void End()
        {
            if (managerIndex >= 0) TemporaryOverlayManager.RemoveOverlay(managerIndex);
            else CleanupEffect();
            if (destroyObjectOnEnd && gameObject) Object.Destroy(gameObject);
        }

        public void CleanupEffect()
        {
            RemoveFromCharacterModel();
            materialInstance = null;
        }
    }

    // Keeps the overlays made through it; an overlay's managerIndex is its place here until it is removed.
    public static class TemporaryOverlayManager
    {
        static readonly List<TemporaryOverlayInstance> overlays = new List<TemporaryOverlayInstance>();

        public static TemporaryOverlayInstance AddOverlay(GameObject gameObject)
        {
            var o = new TemporaryOverlayInstance(gameObject) { managerIndex = overlays.Count };
            overlays.Add(o);
            return o;
        }

        public static void RemoveOverlay(int index)
        {
            if (index < 0 || index >= overlays.Count) return;
            var o = overlays[index];
            overlays.RemoveAt(index);
            for (int i = index; i < overlays.Count; i++) overlays[i].managerIndex = i;
            o.managerIndex = -1;
            o.CleanupEffect();
        }
    }
}

// The named transforms of a model (muzzles, hands, ...), looked up by name or index.
public class ChildLocator : MonoBehaviour
{
    [System.Serializable]
    public struct NameTransformPair
    {
        public string name;
        public Transform transform;
    }

    NameTransformPair[] transformPairs = new NameTransformPair[0];

    public int Count => transformPairs.Length;

    public int FindChildIndex(string childName)
    {
        for (int i = 0; i < transformPairs.Length; i++)
            if (transformPairs[i].name == childName) return i;
        return -1;
    }

    public int FindChildIndex(Transform childTransform)
    {
        for (int i = 0; i < transformPairs.Length; i++)
            if (transformPairs[i].transform == childTransform) return i;
        return -1;
    }

    public Transform FindChild(int childIndex) => childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].transform : null;
    public Transform FindChild(string childName) => FindChild(FindChildIndex(childName));
    public GameObject FindChildGameObject(string childName) { var t = FindChild(childName); return t ? t.gameObject : null; }
    public string FindChildName(int childIndex) => childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].name : null;
}
