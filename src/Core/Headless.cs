using UnityEngine;
using UnityEngine.Rendering;

namespace FennoTia.Core
{
    /// <summary>True when nothing is drawn (a dedicated server, or no graphics device): visuals are
    /// skipped then. The device does not change during a run, so the answer is read once.</summary>
    public static class Headless
    {
        private static bool? _active;

        public static bool Active
        {
            get
            {
                if (_active == null) _active = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
                return _active.Value;
            }
        }
    }
}
