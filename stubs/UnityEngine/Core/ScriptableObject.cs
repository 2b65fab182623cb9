// Stand-in for UnityEngine's ScriptableObject: a data object made by CreateInstance (Awake and OnEnable run
// then; OnDisable and OnDestroy when destroyed).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unity also offers CreateInstance(string) by class name, which this stub lacks.
    /// </summary>
    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("CreateInstance: '" + type + "' is not a ScriptableObject type that can be made.");
                return null;
            }
            var so = (ScriptableObject)CreateBlank(type);
            so.SendLifecycle(true);
            return so;
        }

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        internal void SendLifecycle(bool starting)
        {
            MessageSet messages = MessageSet.For(GetType());
            if (starting)
            {
                messages.Call(this, messages.Awake);
                messages.Call(this, messages.OnEnable);
            }
            else
            {
                messages.Call(this, messages.OnDisable);
                messages.Call(this, messages.OnDestroy);
            }
        }
    }
}
