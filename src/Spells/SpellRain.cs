using UnityEngine;

namespace FennoTia.Spells
{
    /// <summary>
    /// The falling ice (Ice Storm, the boss's frost) or arrows (Arrow Volley) shown over an area
    /// just before its damage lands. A local visual on each client; it destroys itself once the
    /// last shard has fallen.
    /// </summary>
    internal static class SpellRain
    {
        /// <summary>Seconds from the spawn to the ground: the damage lands this much later.</summary>
        private const float FallSeconds = 0.4f;
        /// <summary>Height the rain falls from.</summary>
        private const float Height = 8f;
        /// <summary>Shards per square metre of the area.</summary>
        private const float Density = 1.5f;

        public static GameObject Spawn(Vector3 pos, float radius, bool arrows)
        {
            // With no graphics device there is nothing to show.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return null;
            radius = Mathf.Max(0.5f, radius);
            var go = new GameObject(arrows ? "TW_ArrowRain" : "TW_IceRain");
            go.transform.position = pos + Vector3.up * Height;
            var ps = go.AddComponent<ParticleSystem>();
            // A new system plays at once; it is stopped while its modules are set.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            int count = Mathf.Max(1, Mathf.RoundToInt(Mathf.PI * radius * radius * Density));
            var main = ps.main;
            main.loop = false;
            main.startLifetime = FallSeconds;
            main.startSpeed = Height / FallSeconds;
            main.startSize = arrows ? new ParticleSystem.MinMaxCurve(0.05f, 0.08f) : new ParticleSystem.MinMaxCurve(0.15f, 0.35f);
            main.startColor = arrows ? new Color(0.45f, 0.36f, 0.25f, 1f) : new Color(0.75f, 0.9f, 1f, 0.9f);
            main.maxParticles = count;
            var emission = ps.emission;
            emission.rateOverTime = count / (FallSeconds * 0.5f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(radius * 2f, radius * 2f, 0.1f);
            // The box faces down, so the shards fall straight onto the area.
            shape.rotation = new Vector3(90f, 0f, 0f);
            Shader sh = Shader.Find("Sprites/Default");
            if (sh != null)
            {
                var material = new Material(sh);
                ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
                go.AddComponent<OwnedMaterial>().Material = material;
            }
            ps.Play();
            // The last shard is emitted halfway and lands a fall later.
            Object.Destroy(go, FallSeconds * 1.5f);
            return go;
        }
    }
}
