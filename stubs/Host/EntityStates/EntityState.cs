// Stand-in for the host game's entity states (EntityStates.EntityState, InterruptPriority, SerializableEntityStateType, Idle):
// a state belongs to the machine that runs it (outer), counts its own age and fixedAge in Update/FixedUpdate,
// and is made from its type by SerializableEntityStateType.
using System;
using UnityEngine;

namespace EntityStates
{
    // Ordered: a state can be interrupted by anything at or above its minimum.
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    public partial class EntityState
    {
        public RoR2.EntityStateMachine outer;
        public float fixedAge;
        public float age;

        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        protected T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;
        protected Component GetComponent(Type type) => outer ? outer.GetComponent(type) : null;

        public virtual void OnSerialize(UnityEngine.Networking.NetworkWriter writer) { }
        public virtual void OnDeserialize(UnityEngine.Networking.NetworkReader reader) { }

        protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);
        protected static void Destroy(UnityEngine.Object obj, float t) => UnityEngine.Object.Destroy(obj, t);
    }

    // A state that does nothing until it is replaced.
    public class Idle : EntityState { }

    [Serializable]
    public struct SerializableEntityStateType
    {
        string _typeName;

        public SerializableEntityStateType(Type stateType) : this() { this.stateType = stateType; }
        public SerializableEntityStateType(string typeName) : this() { this.typeName = typeName; }

        public string typeName
        {
            get => _typeName;
            set => _typeName = value;
        }

        // Only types deriving from EntityState are kept; anything else reads back as null.
        public Type stateType
        {
            get
            {
                if (string.IsNullOrEmpty(_typeName)) return null;
                var t = Type.GetType(_typeName);
                if (t == null)
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                        if ((t = asm.GetType(_typeName)) != null) break;
                return t != null && t.IsSubclassOf(typeof(EntityState)) ? t : null;
            }
            set => _typeName = value != null && value.IsSubclassOf(typeof(EntityState)) ? value.AssemblyQualifiedName : "";
        }

        public EntityState Instantiate()
        {
            var t = stateType;
            return t == null || t.IsAbstract ? null : (EntityState)Activator.CreateInstance(t);
        }
    }
}
