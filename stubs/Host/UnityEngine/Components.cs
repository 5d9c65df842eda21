// Stand-in for the host engine's scene parts that hold data only (renderers, mesh filters, colliders, rigidbodies,
// joints, scenes): they keep what is set on them; nothing is drawn and no physics simulation runs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? new Material[0]).Clone(); }
        // The engine gives a renderer its own copy of a shared material the first time .material is read.
        public Material material
        {
            get { var m = sharedMaterial; if (m != null && !owned.Contains(m)) { m = new Material(m); owned.Add(m); sharedMaterial = m; } return m; }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { for (int i = 0; i < mats.Length; i++) if (mats[i] != null && !owned.Contains(mats[i])) { mats[i] = new Material(mats[i]); owned.Add(mats[i]); } return (Material[])mats.Clone(); }
            set => sharedMaterials = value;
        }
        readonly HashSet<Material> owned = new HashSet<Material>();
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public int sortingOrder { get; set; }
        public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        // World bounds: the mesh's bounds (MeshFilter or skinned mesh) carried through the transform, else a point.
        public virtual Bounds bounds
        {
            get
            {
                var mesh = this is SkinnedMeshRenderer s ? s.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var lb = mesh.bounds; var b = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        public void SetPropertyBlock(MaterialPropertyBlock b) => block = b;
        public void GetPropertyBlock(MaterialPropertyBlock into)
        {
            into.Clear();
            if (block != null) foreach (var kv in block.props) into.props[kv.Key] = kv.Value;
        }
        public bool HasPropertyBlock() => block != null;
    }
    public class MeshRenderer : Renderer { }
    public class MeshFilter : Component
    {
        Mesh shared;
        public Mesh sharedMesh { get => shared; set => shared = value; }
        public Mesh mesh { get => shared; set => shared = value; }
    }
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public PhysicMaterial sharedMaterial { get; set; }
        public PhysicMaterial material { get => sharedMaterial; set => sharedMaterial = value; }
        // World bounds of the collider's shape.
        public Bounds bounds
        {
            get
            {
                var s = transform.lossyScale; float m = Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
                switch (this)
                {
                    case SphereCollider sp: return new Bounds(transform.TransformPoint(sp.center), Vector3.one * (2f * sp.radius * m));
                    case CapsuleCollider c: return new Bounds(transform.TransformPoint(c.center), Vector3.one * (Math.Max(c.height, 2f * c.radius) * m));
                    case BoxCollider bx:
                        var b = new Bounds(transform.TransformPoint(bx.center), Vector3.zero);
                        for (int i = 0; i < 8; i++)
                            b.Encapsulate(transform.TransformPoint(bx.center + Vector3.Scale(bx.size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                        return b;
                    case MeshCollider mc when mc.sharedMesh != null:
                        var lb = mc.sharedMesh.bounds; var w = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                        for (int i = 0; i < 8; i++)
                            w.Encapsulate(transform.TransformPoint(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                        return w;
                    default: return new Bounds(transform.position, Vector3.zero);
                }
            }
        }
        public Vector3 ClosestPoint(Vector3 p) => Physics.ClosestPoint(p, this);
        public Vector3 ClosestPointOnBounds(Vector3 p) => bounds.ClosestPoint(p);
    }
    public sealed class PhysicMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
    }
    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }
    }

    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112, FreezeAll = 126 }

    // Keeps its body state; forces change velocity by the plain rule (no simulation moves it).
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        public void AddForce(Vector3 f) => AddForce(f, ForceMode.Force);
        public void AddForce(Vector3 f, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: velocity += f * (Time.fixedDeltaTime / mass); break;
                case ForceMode.Impulse: velocity += f / mass; break;
                case ForceMode.VelocityChange: velocity += f; break;
                case ForceMode.Acceleration: velocity += f * Time.fixedDeltaTime; break;
            }
        }
        // Torque changes the angular velocity by the same rule as AddForce, with the body's mass standing in for its
        // inertia (no inertia tensor is kept).
        public void AddTorque(Vector3 t, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: angularVelocity += t * (Time.fixedDeltaTime / mass); break;
                case ForceMode.Impulse: angularVelocity += t / mass; break;
                case ForceMode.VelocityChange: angularVelocity += t; break;
                case ForceMode.Acceleration: angularVelocity += t * Time.fixedDeltaTime; break;
            }
        }
        public void Sleep() { }
        public void WakeUp() { }
    }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
        public float bounciness { get; set; }
        public float contactDistance { get; set; }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
        public float breakForce { get; set; } = float.PositiveInfinity;
    }

    public class CharacterJoint : Joint
    {
        public Vector3 swingAxis { get; set; } = Vector3.up;
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
        public SoftJointLimit swing2Limit { get; set; }
        public bool enableProjection { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; set; }
        public int buildIndex { get; set; }
        public string path { get; set; }
        public bool isLoaded => name != null;
        public bool IsValid() => name != null;
        public GameObject[] GetRootGameObjects() => GameObject.all.Where(g => g && g.transform.parent == null).ToArray();
        public static bool operator ==(Scene a, Scene b) => a.name == b.name;
        public static bool operator !=(Scene a, Scene b) => a.name != b.name;
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
    }

    public enum LoadSceneMode { Single, Additive }

    // Keeps the active scene; LoadScene makes the named scene active and fires the events (no scene content is loaded).
    public static class SceneManager
    {
        static Scene active = new Scene { name = "", buildIndex = 0 };
        public static int sceneCount => 1;
        public static Scene GetActiveScene() => active;
        public static bool SetActiveScene(Scene s) { var old = active; active = s; activeSceneChanged?.Invoke(old, s); return true; }
        public static Scene GetSceneByName(string n) => active.name == n ? active : default;
        public static void LoadScene(string n) => LoadScene(n, LoadSceneMode.Single);
        public static void LoadScene(string n, LoadSceneMode mode)
        {
            var old = active;
            var s = new Scene { name = n };
            if (mode == LoadSceneMode.Single) { sceneUnloaded?.Invoke(old); active = s; }
            sceneLoaded?.Invoke(s, mode);
            if (mode == LoadSceneMode.Single) activeSceneChanged?.Invoke(old, s);
        }
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
    }
}
