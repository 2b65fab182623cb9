// Stand-in for UnityEngine's Animator, RuntimeAnimatorController, Avatar and AnimatorControllerParameter: the
// parameters (declared by the controller, or made by setting them) keep the values set, triggers stay set until
// reset or consumed by an update; speed, culling and root-motion settings are kept. Nothing is animated.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2
    }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type = AnimatorControllerParameterType.Float;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;
    }

    public class RuntimeAnimatorController : Object
    {
        // Stand-in only: the parameters the controller declares (in Unity they come from the controller asset).
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
    }

    public class Avatar : Object
    {
    }

    public class Animator : Behaviour
    {
        private sealed class Parameter
        {
            public AnimatorControllerParameterType Type;
            public float Value;
        }

        private RuntimeAnimatorController _controller;
        private Dictionary<string, Parameter> _values = new Dictionary<string, Parameter>();
        // The instance the value table belongs to; a copied animator gets its own.
        private int _valuesFor;

        public Avatar avatar;
        public bool applyRootMotion;
        public bool fireEvents = true;
        public AnimatorCullingMode cullingMode = AnimatorCullingMode.AlwaysAnimate;
        public float speed = 1f;

        // A new controller brings its declared parameters at their defaults.
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get { return _controller; }
            set
            {
                _controller = value;
                Rebind();
            }
        }

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                return Values.Select(kv => new AnimatorControllerParameter
                {
                    name = kv.Key,
                    type = kv.Value.Type,
                    defaultFloat = Declared(kv.Key)?.defaultFloat ?? 0f,
                    defaultInt = Declared(kv.Key)?.defaultInt ?? 0,
                    defaultBool = Declared(kv.Key)?.defaultBool ?? false
                }).ToArray();
            }
        }

        public int parameterCount
        {
            get { return Values.Count; }
        }

        private Dictionary<string, Parameter> Values
        {
            get
            {
                int id = GetInstanceID();
                if (_valuesFor != id)
                {
                    _values = _values != null
                        ? _values.ToDictionary(kv => kv.Key, kv => new Parameter { Type = kv.Value.Type, Value = kv.Value.Value })
                        : new Dictionary<string, Parameter>();
                    _valuesFor = id;
                }
                return _values;
            }
        }

        private AnimatorControllerParameter Declared(string name)
        {
            return _controller != null && _controller.parameters != null
                ? _controller.parameters.FirstOrDefault(p => p != null && p.name == name)
                : null;
        }

        // Back to the controller's parameters at their defaults.
        public void Rebind()
        {
            Dictionary<string, Parameter> values = Values;
            values.Clear();
            if (_controller == null || _controller.parameters == null)
            {
                return;
            }
            foreach (AnimatorControllerParameter p in _controller.parameters)
            {
                if (p == null)
                {
                    continue;
                }
                float v = p.type == AnimatorControllerParameterType.Float ? p.defaultFloat
                    : p.type == AnimatorControllerParameterType.Int ? p.defaultInt
                    : p.defaultBool ? 1f : 0f;
                values[p.name] = new Parameter { Type = p.type, Value = v };
            }
        }

        // Advances the animator: the transitions the set triggers start use them up.
        public void Update(float deltaTime)
        {
            // This only clears every trigger. Unity evaluates the state machine and consumes a
            // trigger only when a transition uses it, so here an unused trigger is lost after one
            // update and no state changes.
            foreach (Parameter p in Values.Values)
            {
                if (p.Type == AnimatorControllerParameterType.Trigger)
                {
                    p.Value = 0f;
                }
            }
        }

        /// <summary>
        /// A name the animator lacks is added here as a new parameter, whereas Unity warns and sets
        /// nothing. An existing name keeps its type and takes the value unchecked, so
        /// SetFloat(name, 0.5f) on a Bool makes GetBool true, whereas Unity reports a type
        /// mismatch.
        /// </summary>
        private void Set(string name, AnimatorControllerParameterType type, float value)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            if (Values.TryGetValue(name, out Parameter p))
            {
                p.Value = value;
                return;
            }
            Values[name] = new Parameter { Type = type, Value = value };
        }

        private float Get(string name)
        {
            return name != null && Values.TryGetValue(name, out Parameter p) ? p.Value : 0f;
        }

        public void SetFloat(string name, float value)
        {
            Set(name, AnimatorControllerParameterType.Float, value);
        }

        public float GetFloat(string name)
        {
            return Get(name);
        }

        public void SetInteger(string name, int value)
        {
            Set(name, AnimatorControllerParameterType.Int, value);
        }

        public int GetInteger(string name)
        {
            // Integers are held as floats here, unlike Unity, so values past 2^24 come back
            // rounded: SetInteger(16777217) then GetInteger gives 16777216.
            return (int)Get(name);
        }

        public void SetBool(string name, bool value)
        {
            Set(name, AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        }

        public bool GetBool(string name)
        {
            return Get(name) != 0f;
        }

        public void SetTrigger(string name)
        {
            Set(name, AnimatorControllerParameterType.Trigger, 1f);
        }

        public void ResetTrigger(string name)
        {
            Set(name, AnimatorControllerParameterType.Trigger, 0f);
        }
    }
}
