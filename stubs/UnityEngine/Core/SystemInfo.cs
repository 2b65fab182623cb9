// Stand-in for UnityEngine's SystemInfo (the graphics device type, which the host example may set to Null
// for its dedicated mode) and the UnityEngine.Rendering.GraphicsDeviceType enum.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        // Stand-in-only setter.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Direct3D11;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Null = 4,
        OpenGLES2 = 8,
        OpenGLES3 = 11,
        Metal = 16,
        OpenGLCore = 17,
        Direct3D12 = 18,
        Vulkan = 21
    }
}
