/*
 * Keeps a dropped staff's colliders matched to the size of its visible model. Refresh fits the
 * model, measures its bounds in each collider's space and reshapes box, mesh, sphere and capsule
 * colliders to them. Init, Start and any change of StaffVisuals.FitVersion seen in LateUpdate
 * trigger it. Only enabled, non-trigger box or mesh colliders outside the attach object count as
 * ground support, and a box collider is added when none do.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Spells
{
    // Dropped staffs need physical ground contact; the equipped attach preview must disable that collider.
    internal sealed class StaffDroppedVisual : MonoBehaviour
    {
        [SerializeField] private GameObject _model;
        [SerializeField] private GameObject _attach;
        private int _version = -1;
        /// <summary>
        /// Meshes this component created; only these are destroyed, never a mesh that came with the
        /// prefab.
        /// </summary>
        private readonly List<Mesh> _colliderMeshes = new List<Mesh>();

        private void OnDestroy()
        {
            // Collider meshes generated at runtime are owned by this drop and destroyed with it.
            foreach (Mesh mesh in _colliderMeshes)
                if (mesh != null) UnityEngine.Object.Destroy(mesh);
        }

        internal void Init(GameObject model, GameObject attach)
        {
            _model = model;
            _attach = attach;
            Refresh();
        }

        private void Start()
        {
            // Deactivating the attach object also takes its child colliders out of play.
            if (_attach != null) _attach.SetActive(false);
            Refresh();
        }

        private void LateUpdate()
        {
            if (_version != StaffVisuals.FitVersion) Refresh();
        }

        private bool SupportsGround(Collider collider)
        {
            return collider.enabled && !collider.isTrigger &&
                (_attach == null || !collider.transform.IsChildOf(_attach.transform));
        }

        internal void Refresh()
        {
            _version = StaffVisuals.FitVersion;
            if (_model == null) return;
            _model.GetComponent<StaffModelFit>()?.ApplyNow();
            Bounds parentBounds;
            // Without model bounds in this object's space nothing is reshaped and no fallback
            // collider is added.
            if (!StaffVisuals.BoundsIn(_model.transform, transform, out parentBounds)) return;
            bool retained = false;
            // Inactive children are included, so colliders under the hidden attach object are
            // reshaped too but never counted as support.
            foreach (Collider collider in GetComponentsInChildren<Collider>(true))
            {
                Bounds local;
                if (!StaffVisuals.BoundsIn(_model.transform, collider.transform, out local)) continue;
                if (collider is BoxCollider box)
                {
                    box.center = local.center; box.size = local.size; retained |= SupportsGround(collider);
                }
                else if (collider is MeshCollider mesh)
                {
                    Mesh previous = mesh.sharedMesh;
                    // Build a box mesh owned by this drop; the previously generated one is destroyed.
                    Mesh exact = new Mesh
                    {
                        name = "tw_staff_collider",
                        vertices = StaffModelRules.BoxVertices(local.center, local.size),
                        triangles = StaffModelRules.BoxTriangles
                    };
                    exact.RecalculateBounds(); mesh.sharedMesh = null; mesh.convex = true; mesh.sharedMesh = exact;
                    _colliderMeshes.Add(exact);
                    // The previous mesh is destroyed only if this drop generated it.
                    if (_colliderMeshes.Remove(previous)) UnityEngine.Object.Destroy(previous);
                    retained |= SupportsGround(collider);
                }
                else if (collider is SphereCollider sphere)
                {
                    // The radius uses the smallest extent so the sphere fits the thinnest side of
                    // the bounds.
                    sphere.center = local.center; sphere.radius = Mathf.Min(local.extents.x, local.extents.y, local.extents.z);
                }
                else if (collider is CapsuleCollider capsule)
                {
                    // Height is the smallest side and the radius is half of it, which makes the
                    // capsule a sphere of that diameter; spheres and capsules never count toward
                    // ground support.
                    capsule.center = local.center; capsule.height = Mathf.Min(local.size.x, local.size.y, local.size.z);
                    capsule.radius = capsule.height * .5f;
                }
            }
            if (!retained)
            {
                BoxCollider replacement = gameObject.AddComponent<BoxCollider>();
                replacement.center = parentBounds.center; replacement.size = parentBounds.size;
            }
        }
    }
}
