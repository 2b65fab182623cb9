using FennoTia.Core;
using FennoTia.Features;
using UnityEngine;

namespace FennoTia.Spells
{
    internal static class EncounterMarker
    {
        // Builds a 48-point ground circle around an encounter, each point set onto the
        // terrain nearby. Held, not destroyed: the caller clears it.
        internal static GameObject Build(Vector3 pos, float radius, bool ice = false)
        {
            GameObject root = new GameObject("TW_DangerCircle");
            root.transform.position = pos;

            // Red by default; ice encounters get an ice blue.
            var ring = root.AddComponent<LineRenderer>();
            // Points are local to the root at pos, so moving the root moves the whole circle.
            ring.useWorldSpace = false;
            ring.loop = true;
            ring.positionCount = 48;
            ring.startWidth = ring.endWidth = 0.18f;
            ring.startColor = ring.endColor = ice
                ? new Color(0.3f, 0.8f, 1f)      // ice blue
                : new Color(1f, 0.25f, 0.05f);   // tomato red
            for (int i = 0; i < 48; i++)
            {
                // 48 points step 7.5 degrees apart; loop closes the last to the first.
                float a = i * Mathf.PI * 2f / 48f;
                var p = new Vector3(Mathf.Cos(a) * radius, 0.15f, Mathf.Sin(a) * radius);
                // gy is a world height, so subtracting pos.y makes it local. Without ground
                // nearby, the point stays 0.15 above pos's height.
                if (SpellAim.GroundNear(pos + p, out float gy, 4f, 8f)) p.y = gy - pos.y + 0.15f;
                ring.SetPosition(i, p);
            }

            Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Standard");
            // With neither shader found, the ring keeps the renderer's default material.
            if (sh != null)
            {
                var lineMat = new Material(sh);
                ring.sharedMaterial = lineMat;
                var col = root.AddComponent<OwnedMaterial>();
                col.Material = lineMat;
            }

            return root;
        }
    }
}
