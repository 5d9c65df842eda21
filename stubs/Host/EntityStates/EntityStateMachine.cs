// Stand-in for the host game's state machine component (RoR2.EntityStateMachine): it holds one EntityState at a time,
// starts in initialStateType, falls back to mainStateType, and drives the current state from its own FixedUpdate
// and Update. A state change runs the old state's OnExit and the new one's OnEnter; one asked for while a state
// callback is running is held until that callback returns.
using System;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;

        public EntityState state { get; private set; }
        public EntityState nextState { get; private set; }
        int running; // depth of state callbacks in progress

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (var m in gameObject.GetComponents<EntityStateMachine>())
                if (string.Equals(m.customName, customName, StringComparison.Ordinal)) return m;
            return null;
        }

        void Awake()
        {
            if (state == null) SetState(initialStateType.Instantiate() ?? mainStateType.Instantiate() ?? new Idle());
        }

        public void SetNextState(EntityState newNextState)
        {
            if (newNextState == null) return;
            newNextState.outer = this;
            nextState = newNextState;
            if (running == 0) ApplyNext();
        }

        public void SetNextStateToMain() => SetNextState(mainStateType.Instantiate() ?? new Idle());

        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            var current = nextState ?? state;
            return current == null || current.GetMinimumInterruptPriority() <= interruptPriority;
        }

        // Takes the new state only if the current (or pending) one yields to the given priority.
        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        // Swaps the state at once: the old one's OnExit, then the new one's OnEnter. A change asked for
        // during either is taken right after.
        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            nextState = null;
            newState.outer = this;
            var old = state;
            state = newState;
            Run(() => { old?.OnExit(); newState.OnEnter(); });
        }

        void ApplyNext()
        {
            if (nextState != null) SetState(nextState);
        }

        void Run(Action callback)
        {
            running++;
            try { callback(); }
            finally { running--; }
            if (running == 0) ApplyNext();
        }

        void FixedUpdate()
        {
            ApplyNext();
            if (state != null) Run(state.FixedUpdate);
        }

        void Update()
        {
            ApplyNext();
            if (state != null) Run(state.Update);
        }

        void OnDestroy()
        {
            if (state == null) return;
            var old = state;
            state = null;
            nextState = null;
            old.OnExit();
        }
    }
}
