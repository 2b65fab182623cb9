// Stand-in for small UnityEngine enums of the object model: PrimitiveType and FindObjectsSortMode.
namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }
}
