// Stand-in for UnityEngine's attributes: the SerializeField marker, and the two that the engine acts on here:
// RequireComponent (AddComponent adds the required ones first) and DefaultExecutionOrder (Awake, Start and the
// update messages run in its order).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type[] Types;

        public RequireComponent(Type requiredComponent) { Types = new[] { requiredComponent }; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }

        public int order { get; }
    }
}
