// Stand-in for the host engine's ScriptableObject: a data object that is not on a GameObject. CreateInstance makes a
// new instance of the type and runs its Awake and OnEnable, if it declares them; Destroy runs its OnDisable and OnDestroy.
using System;
using System.Reflection;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        protected ScriptableObject() { }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || type.IsAbstract || !typeof(ScriptableObject).IsAssignableFrom(type)) return null;
            var so = (ScriptableObject)Activator.CreateInstance(type, nonPublic: true);
            so.Message("Awake");
            so.Message("OnEnable");
            return so;
        }

        internal override void OnDestroyed() { Message("OnDisable"); Message("OnDestroy"); }

        // Runs the engine message `method` if the object's type (or a base below ScriptableObject) declares it.
        void Message(string method)
        {
            for (var t = GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                m.Invoke(this, null);
                return;
            }
        }
    }
}
