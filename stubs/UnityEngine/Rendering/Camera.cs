// Stand-in for UnityEngine's Camera: its view settings are kept; `main` is the first enabled camera on an active
// object. Nothing is rendered.
namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;

        public static Camera main
        {
            get
            {
                foreach (Camera c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (c != null && c.isActiveAndEnabled)
                    {
                        return c;
                    }
                }
                return null;
            }
        }
    }
}
