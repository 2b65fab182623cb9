/*
 * Turns the TentaRoot prefab into a cluster of static root meshes spread over the Entangle area
 * and then puts the aura on them. EnsureMesh bakes the first usable skinned renderer once, moves
 * it into prefab-root space, and rescales it to 1.25 m tall with its origin at the bottom centre.
 * The result is cached statically together with the prefab's shared materials. Spawn lays out
 * RootCount copies with EntangleRules.RootOffset, drops each one to the ground where it can, and
 * passes their positions, renderers and materials to EntangleAura.Build.
 */
using Jotunn.Extensions;
using UnityEngine;

namespace FennoTia.Spells
{
    internal static class EntangleRoots
    {
        /// <summary>
        /// One baked mesh shared by every spawned root; the materials are the prefab's shared
        /// assets, and the aura glows only copies of them.
        /// </summary>
        private static Mesh _mesh;
        private static Material[] _materials;
        private static bool _warned;

        private static bool EnsureMesh()
        {
            if (_mesh != null) return true;
            // Returns false without caching anything, so a later call tries again once the scene
            // has the prefab.
            var prefab = (ZNetScene.instance != null) ? ZNetScene.instance.GetPrefab("TentaRoot") : null;
            if (prefab == null) return false;
            foreach (var r in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r.sharedMesh == null || r.sharedMaterials.Length == 0) continue;
                var baked = new Mesh { name = "TW_EntangleRoot" };
                try
                {
                    r.BakeMesh(baked); // skinned pose -> ordinary mesh (vertices, normals, indices)
                    // Maps renderer space into prefab-root space so that offsets between child
                    // objects are kept.
                    var toRootLocal = prefab.transform.worldToLocalMatrix * r.transform.localToWorldMatrix;
                    var vertices = baked.vertices;
                    var normals = baked.normals;
                    // The inverse transpose keeps normals perpendicular under non-uniform scale.
                    var normalMatrix = toRootLocal.inverse.transpose;
                    for (var i = 0; i < vertices.Length; i++) vertices[i] = toRootLocal.MultiplyPoint3x4(vertices[i]);
                    for (var i = 0; i < normals.Length; i++) normals[i] = normalMatrix.MultiplyVector(normals[i]).normalized;
                    baked.vertices = vertices;
                    baked.normals = normals;
                    baked.RecalculateBounds();
                    var bounds = baked.bounds;
                    // A flat or empty bake is discarded, and the loop tries the next renderer.
                    if (baked.vertexCount == 0 || bounds.size.y <= 0.001f)
                    {
                        UnityEngine.Object.Destroy(baked);
                        continue;
                    }
                    // For example, a bake 2.5 m tall is scaled by 0.5 to reach 1.25 m.
                    var scale = 1.25f / bounds.size.y;
                    // Putting the bottom centre at the origin makes each root stand on its
                    // placement point.
                    var bottomCenter = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
                    for (var i = 0; i < vertices.Length; i++) vertices[i] = (vertices[i] - bottomCenter) * scale;
                    baked.vertices = vertices;
                    baked.RecalculateBounds();
                    _mesh = baked;
                    _materials = r.sharedMaterials; // shared assets
                    return true;
                }
                catch
                {
                    // The partial mesh is destroyed before the exception is rethrown to Spawn,
                    // which logs it.
                    UnityEngine.Object.Destroy(baked);
                    throw;
                }
            }
            return false;
        }

        internal static GameObject Spawn(Vector3 center, float radius)
        {
            if (Core.Headless.Active) return null;
            GameObject visual = null;
            try
            {
                if (!EnsureMesh())
                {
                    if (!_warned)
                    {
                        _warned = true;
                        Core.TWLog.Warn("[Entangle] TentaRoot visual mesh unavailable.");
                    }
                    return null;
                }

                visual = new GameObject("TW_EntangleRoots");
                visual.transform.position = center;
                var centers = new Vector3[EntangleRules.RootCount];
                var renderers = new MeshRenderer[EntangleRules.RootCount];
                for (var i = 0; i < EntangleRules.RootCount; i++)
                {
                    var rootCenter = center + EntangleRules.RootOffset(i, EntangleRules.RootCount, radius);
                    // When no ground is found, the root keeps the height of the area centre.
                    if (SpellAim.GroundNear(rootCenter, out var groundY, 3f, 12f)) rootCenter.y = groundY;

                    var root = new GameObject("Root");
                    root.transform.SetParent(visual.transform, false);
                    root.transform.position = rootCenter;
                    // Turning each root by the 137.5° golden angle keeps neighbouring roots from
                    // looking alike.
                    root.transform.localRotation = Quaternion.Euler(0f, i * 137.50777f, 0f);
                    // Scale cycles through 0.8, 0.9, 1.0 and 1.1 as i goes from 0 to 3 (mod 4).
                    root.transform.localScale = Vector3.one * (0.8f + 0.1f * (i % 4));
                    root.AddComponent<MeshFilter>().sharedMesh = _mesh;
                    var renderer = root.AddComponent<MeshRenderer>();
                    renderer.sharedMaterials = _materials;
                    centers[i] = rootCenter;
                    renderers[i] = renderer;
                }
                // Mist + light + root glow over the same area. Failures leave the plain roots.
                EntangleAura.Build(visual, center, centers, radius, renderers, _materials);
                return visual;
            }
            catch (System.Exception ex)
            {
                if (visual != null) UnityEngine.Object.Destroy(visual);
                // Shares its flag with the missing-mesh warning, so only one roots message is ever
                // logged.
                if (!_warned)
                {
                    _warned = true;
                    Core.TWLog.Warn("[Entangle] roots visual failed: " + ex.Message);
                }
                return null;
            }
        }
    }
}
