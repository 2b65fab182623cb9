/*
 * Handles the tw_focus console command. It either passes a fit request to StaffVisuals.Fit or
 * exports a plain-text reference of the staff's attachment. The export climbs from the local
 * player's right-hand socket to the nearest skinned-body bone and loads the StaffShield prefab. It
 * then collects one bounding box per mesh under the prefab's attach transform, expressed in that
 * transform's frame, merges them, and writes key = value lines to staff_ref.txt under the BepInEx
 * root. Each checked precondition that fails returns a message string instead of writing the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace FennoTia.Spells
{
    internal static class FocusReference
    {
        /// <summary>
        /// Returns the text shown on the console. The fit branch is tested first, so "fit" followed
        /// by any number of arguments is accepted. Any other input must be exactly the single word
        /// exportref, in any case, or the usage line comes back.
        /// </summary>
        internal static string Command(string[] args)
        {
            if (args != null && args.Length > 0 && args[0].Equals("fit", StringComparison.OrdinalIgnoreCase))
            {
                return StaffVisuals.Fit(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Skip(args, 1)));
            }
            if (args == null || args.Length != 1 || !string.Equals(args[0], "exportref", StringComparison.OrdinalIgnoreCase))
            {
                return "usage: tw_focus exportref | fit <Name> <dx> <dy> <dz> <rx> <ry> <rz> [scale]";
            }

            var player = Player.m_localPlayer;
            // Inactive children are included, so a hidden visual component is still found.
            var visual = player != null ? player.GetComponentInChildren<VisEquipment>(true) : null;
            if (visual == null || visual.m_rightHand == null || visual.m_bodyModel == null)
            {
                return "Enter a world with a local player before exporting the staff reference.";
            }

            // The socket need not be a skinned bone itself, so the walk climbs parents until it
            // reaches a transform listed in the body model's bones array.
            var skeleton = new HashSet<Transform>(visual.m_bodyModel.bones);
            var bone = visual.m_rightHand;
            while (bone != null && !skeleton.Contains(bone))
            {
                bone = bone.parent;
            }
            if (bone == null)
            {
                return "Right-hand socket has no matching player skeleton bone; reference export stopped.";
            }

            // ObjectDB is checked first. When it is not ready or lacks the item, the Jotunn prefab
            // registry is tried before giving up.
            GameObject staffPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("StaffShield") : null;
            if (staffPrefab == null)
            {
                staffPrefab = PrefabManager.Instance.GetPrefab("StaffShield");
            }
            if (staffPrefab == null)
            {
                return "Clone base staff is not loaded: StaffShield";
            }
            var attach = staffPrefab.transform.Find("attach");
            if (attach == null)
            {
                return "Clone base staff has no rigid attach transform; reference export stopped.";
            }

            var boxes = new List<float[]>();
            // Each mesh's local bounds are carried into the attach frame by composing its own
            // local-to-world matrix with the attach world-to-local matrix. Plain meshes are
            // gathered before skinned meshes, so mesh indices in the file follow that order.
            foreach (var filter in attach.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh != null)
                {
                    boxes.Add(Box(filter.sharedMesh.bounds, attach.worldToLocalMatrix * filter.transform.localToWorldMatrix));
                }
            }
            foreach (var renderer in attach.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer.sharedMesh != null)
                {
                    boxes.Add(Box(renderer.sharedMesh.bounds, attach.worldToLocalMatrix * renderer.transform.localToWorldMatrix));
                }
            }
            // Without at least one box, the combined bounds below would have no box to start from.
            if (boxes.Count == 0)
            {
                return "Clone base staff contains no mesh bounds; reference export stopped.";
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("# Staff reference: numeric bounds/transforms only; Unity metres, left-handed XYZ; quaternions XYZW.");
            sb.AppendLine("# Bounds are unposed mesh AABBs transformed into the attach coordinate frame; no geometry is exported.");
            sb.AppendLine("source_prefab = StaffShield");
            sb.AppendLine("hand_bone = " + bone.name);
            sb.AppendLine("hand_socket = " + visual.m_rightHand.name);
            // The socket pose is written relative to the bone. Position comes from
            // InverseTransformPoint, rotation is the inverse bone rotation times the socket
            // rotation, and scale is read from the composed matrix.
            sb.AppendLine(FocusReferenceNumbers.Line("hand_socket.position_in_bone", V(bone.InverseTransformPoint(visual.m_rightHand.position))));
            sb.AppendLine(FocusReferenceNumbers.Line("hand_socket.rotation_in_bone_xyzw", Q(Quaternion.Inverse(bone.rotation) * visual.m_rightHand.rotation)));
            sb.AppendLine(FocusReferenceNumbers.Line("hand_socket.scale_in_bone", V((bone.worldToLocalMatrix * visual.m_rightHand.localToWorldMatrix).lossyScale)));
            sb.AppendLine(FocusReferenceNumbers.Line("prefab_attach.position_in_prefab", V(attach.localPosition)));
            sb.AppendLine(FocusReferenceNumbers.Line("prefab_attach.rotation_in_prefab_xyzw", Q(attach.localRotation)));
            sb.AppendLine(FocusReferenceNumbers.Line("prefab_attach.scale", V(attach.localScale)));
            var equipOffset = staffPrefab.transform.Find("equipoffset");
            sb.AppendLine(FocusReferenceNumbers.Line("equipped_attach.position_in_hand_socket", V(equipOffset != null ? equipOffset.position : Vector3.zero)));
            sb.AppendLine(FocusReferenceNumbers.Line("equipped_attach.rotation_in_hand_socket_xyzw", Q(equipOffset != null ? equipOffset.rotation : Quaternion.identity)));
            sb.AppendLine("mesh_count = " + boxes.Count.ToString(CultureInfo.InvariantCulture));
            // The combined box starts as a copy of the first box and widens per axis, with the
            // first three values as minima and the last three as maxima. For example, x ranges of
            // -0.1..0.2 and -0.3..0.1 merge to -0.3..0.2.
            var combined = (float[])boxes[0].Clone();
            for (var i = 0; i < boxes.Count; i++)
            {
                sb.AppendLine(FocusReferenceNumbers.Line("mesh_" + i + ".bounds_min_max_in_attach", boxes[i]));
                for (var axis = 0; axis < 3; axis++)
                {
                    combined[axis] = Math.Min(combined[axis], boxes[i][axis]);
                    combined[axis + 3] = Math.Max(combined[axis + 3], boxes[i][axis + 3]);
                }
            }
            sb.AppendLine(FocusReferenceNumbers.Line("combined.bounds_min_max_in_attach", combined));
            // The dump folder is created on demand, and the file is overwritten on each run as
            // UTF-8 without a byte order mark.
            var dumpDir = Path.Combine(Paths.BepInExRootPath, "FennoTia-dump");
            Directory.CreateDirectory(dumpDir);
            var path = Path.Combine(dumpDir, "staff_ref.txt");
            File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(false));
            return "Staff bounds and attachment reference written to " + path;
        }

        /// <summary>
        /// Copies the matrix into a flat 16-element array in Unity's indexer order, which is
        /// column-major. The transform helper then works on plain floats together with the bounds
        /// center and size.
        /// </summary>
        private static float[] Box(Bounds bounds, Matrix4x4 matrix)
        {
            var matrixValues = new float[16];
            for (var index = 0; index < matrixValues.Length; index++)
            {
                matrixValues[index] = matrix[index];
            }
            return FocusReferenceNumbers.TransformBox(V(bounds.center), V(bounds.size), matrixValues);
        }
        /// <summary>
        /// V and Q flatten vectors and quaternions into arrays, with quaternions in x, y, z, w
        /// order to match the header line.
        /// </summary>
        private static float[] V(Vector3 v) { return new[] { v.x, v.y, v.z }; }
        private static float[] Q(Quaternion q) { return new[] { q.x, q.y, q.z, q.w }; }
    }
}
