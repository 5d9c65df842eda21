// Plain stand-in for the host game's camera rigs and camera modes (CameraRigController, CameraModes), a body's camera
// settings (CameraTargetParams, CharacterCameraParams) and camera shakes (ShakeEmitter, Wave), with only the members the
// mod calls: each mode keeps one instance-data object per rig it is installed on; a shake lasts its duration.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static IReadOnlyList<CameraRigController> readOnlyInstancesList => instances;

        // The object the rig follows, and the scene camera it drives.
        public GameObject target;
        public Camera sceneCam;
        public CharacterBody targetBody => target ? target.GetComponent<CharacterBody>() : null;
        CameraModes.CameraModeBase mode;

        public CameraModes.CameraModeBase cameraMode
        {
            get => mode;
            set
            {
                if (mode == value) return;
                mode?.Uninstall(this);
                mode = value;
                mode?.Install(this);
            }
        }

        void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        void OnDisable() => instances.Remove(this);
    }

    /// <summary>A value a camera blends towards.</summary>
    [System.Serializable]
    public struct BlendableFloat { public float value; }

    [System.Serializable]
    public struct BlendableVector3 { public Vector3 value; }

    [System.Serializable]
    public struct CharacterCameraParamsData
    {
        public BlendableVector3 idealLocalCameraPos;
        public BlendableFloat pivotVerticalOffset;
    }

    /// <summary>A body kind's camera settings, shared as an asset.</summary>
    public class CharacterCameraParams : ScriptableObject
    {
        public CharacterCameraParamsData data;
    }

    /// <summary>A body's camera: the settings a rig following it uses.</summary>
    public class CameraTargetParams : MonoBehaviour
    {
        public CharacterCameraParams cameraParams;
    }

    /// <summary>A shake: its strength, speed and phase.</summary>
    [System.Serializable]
    public struct Wave
    {
        public float amplitude;
        public float frequency;
        public float cycleOffset;
    }

    /// <summary>A camera shake around a point: it lasts its duration, then goes.</summary>
    public class ShakeEmitter : MonoBehaviour
    {
        public Wave wave;
        public float duration;
        public float radius;
        public bool worldShake;
        float age;

        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool worldShake)
        {
            var go = new GameObject("ShakeEmitter");
            go.transform.position = position;
            var e = go.AddComponent<ShakeEmitter>();
            e.wave = wave;
            e.duration = duration;
            e.radius = radius;
            e.worldShake = worldShake;
            return e;
        }

        void Update()
        {
            age += Time.deltaTime;
            if (age >= duration) Destroy(gameObject);
        }
    }
}

namespace RoR2.CameraModes
{
    public abstract class CameraModeBase
    {
        private readonly Dictionary<CameraRigController, object> camToRawInstanceData = new Dictionary<CameraRigController, object>();

        protected abstract object CreateInstanceData(CameraRigController cameraRigController);

        public object GetInstanceData(CameraRigController cameraRigController)
            => cameraRigController != null && camToRawInstanceData.TryGetValue(cameraRigController, out var d) ? d : null;

        internal void Install(CameraRigController rig) { if (!camToRawInstanceData.ContainsKey(rig)) camToRawInstanceData[rig] = CreateInstanceData(rig); }
        internal void Uninstall(CameraRigController rig) => camToRawInstanceData.Remove(rig);
    }

    /// <summary>The player's usual camera: a pitch and yaw per rig.</summary>
    public class CameraModePlayerBasic : CameraModeBase
    {
        public static readonly CameraModePlayerBasic playerBasic = new CameraModePlayerBasic();

        public class InstanceData
        {
            public float pitch, yaw;

            public void SetPitchYawFromLookVector(Vector3 lookVector)
            {
                var v = lookVector.normalized;
                yaw = Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;
                pitch = -Mathf.Asin(Mathf.Clamp(v.y, -1f, 1f)) * Mathf.Rad2Deg;
            }
        }

        protected override object CreateInstanceData(CameraRigController cameraRigController) => new InstanceData();
    }
}
