/*
 * Loads the Owlbear's custom meshes and texture atlas from embedded resources into static fields
 * on first request. Ensure parses the mesh resource into parts, turns each part into a Unity mesh
 * with Build, and sorts the results by name into the head, the mantle or the accent list,
 * discarding the rest. It then decodes the atlas PNG through DecodePng. Any failure leaves a
 * message in Error, and Stats holds a per-part summary for logging.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using FennoTia.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace FennoTia.Bestiary;

/// <summary>The Owlbear's looks as embedded assets: a skinned head for the bear body, plus the mantle mesh,
/// the shoulder accents and the shared texture atlas. Loaded once, reporting any failure in <see cref="Error"/>.</summary>
internal static class OwlbearArt
{
    /// <summary>Skinned head (bones 0-2).</summary>
    public static Mesh? Head;

    /// <summary>Torso-mantle mesh.</summary>
    public static Mesh? MantleTemplate;

    /// <summary>Rigid accents: (BoneToBeReplaced, mesh) per accent.</summary>
    public static readonly List<KeyValuePair<string, Mesh>> Accents = new();

    /// <summary>The texture atlas shared by every Owlbear part.</summary>
    public static Texture2D? Atlas;

    public static string? Error;
    public static string Stats = "not loaded";
    /// <summary>
    /// Set before the first load attempt, so a failed load is not retried and later calls only
    /// report the stored outcome.
    /// </summary>
    private static bool loaded;

    public static bool Ensure()
    {
        // When Headless.Active is set, returns false without loading or setting the loaded flag.
        if (Headless.Active)
        {
            return false;
        }

        if (loaded)
        {
            return Error == null && Head != null && Atlas != null;
        }

        loaded = true;
        try
        {
            byte[]? data = OwlbearAssets.ReadResource(OwlbearAssets.MeshResource);
            if (data == null)
            {
                Error = "embedded resource missing: Icewindheim.Owlbear.OwlbearHead.twm";
                return false;
            }

            if (!TwMeshData.TryParse(data, out List<TwMeshData> parts, out string parseError))
            {
                Error = "OwlbearHead.twm: " + parseError;
                return false;
            }

            StringBuilder sb = new();
            foreach (TwMeshData part in parts)
            {
                Mesh mesh = Build(part);
                // The triangle count is the index count over three, so 1,200 indices give 400
                // tris; each entry ends in "; ", which is trimmed off the last one below.
                sb.Append(part.Name).Append(": ").Append(part.VertexCount).Append(" verts, ").Append(part.Indices.Length / 3).Append(" tris");
                sb.Append(part.Weights != null ? ", skinned; " : ", rigid; ");

                if (part.Name == OwlbearAssets.HeadMeshName)
                {
                    Head = mesh;
                    continue;
                }

                if (part.Name == OwlbearAssets.MantleMeshName)
                {
                    MantleTemplate = mesh;
                    continue;
                }

                // Only rigid parts that OwlbearRules maps to a bone become accents; skinned or
                // unmapped parts are destroyed at once so their meshes don't linger.
                string? boneToReplace = OwlbearRules.AccentBone(part.Name);
                if (boneToReplace != null && part.Weights == null)
                {
                    Accents.Add(new KeyValuePair<string, Mesh>(boneToReplace, mesh));
                }
                else
                {
                    UnityEngine.Object.Destroy(mesh);
                }
            }

            Stats = sb.ToString().TrimEnd(' ', ';');

            // Checked after the loop so both meshes can appear in any order within the resource.
            if (Head == null || MantleTemplate == null)
            {
                Error = "meshes OwlbearHead/OwlbearMantle not both present";
                return false;
            }

            byte[]? png = OwlbearAssets.ReadResource(OwlbearAssets.AtlasResource);
            if (png == null)
            {
                Error = "embedded resource missing: Icewindheim.Owlbear.OwlbearHead_Atlas.png";
                return false;
            }

            Texture2D tex = new(2, 2, TextureFormat.RGBA32, false);
            if (!DecodePng(tex, png))
            {
                Error = "atlas png did not decode";
                return false;
            }

            tex.name = "TW_OwlbearAtlas";
            // Point filtering samples texels without blending, and clamping stops edge samples
            // from wrapping to the opposite side.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.anisoLevel = 0;
            Atlas = tex;

            Stats += "; atlas " + tex.width + "x" + tex.height;
            return true;
        }
        catch (Exception e)
        {
            Error = e.GetType().Name + ": " + e.Message;
            TWLog.Error("[Owlbear] loading the look art failed: " + e);
            return false;
        }
    }

    /// <summary>ImageConversion.LoadImage(tex, bytes, false), bound through MethodInfo.</summary>
    private static bool DecodePng(Texture2D tex, byte[] png)
    {
        MethodInfo? m = typeof(ImageConversion).GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
        if (m == null)
        {
            Error = "ImageConversion.LoadImage(Texture2D, byte[], bool) not found";
            return false;
        }

        // LoadImage is static, so the target is null; the false argument leaves the texture
        // readable.
        return (bool)m.Invoke(null, new object[] { tex, png, false })!;
    }

    private static Mesh Build(TwMeshData d)
    {
        int n = d.VertexCount;
        Vector3[] v = new Vector3[n];
        Vector3[] nrm = new Vector3[n];
        Vector2[] uv = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            // The source arrays are flat: three floats per position and normal and two per UV, so
            // vertex 2 reads Positions[6..8].
            v[i] = new Vector3(d.Positions[3 * i], d.Positions[3 * i + 1], d.Positions[3 * i + 2]);
            nrm[i] = new Vector3(d.Normals[3 * i], d.Normals[3 * i + 1], d.Normals[3 * i + 2]);
            uv[i] = new Vector2(d.Uvs[2 * i], d.Uvs[2 * i + 1]);
        }

        Mesh mesh = new() { name = "TW_" + d.Name };
        // The default 16-bit indices reach at most vertex 65535; above 65000 vertices the mesh
        // switches to 32-bit indices.
        if (n > 65000)
        {
            mesh.indexFormat = IndexFormat.UInt32;
        }

        mesh.vertices = v;
        mesh.normals = nrm;
        mesh.uv = uv;
        mesh.triangles = d.Indices;

        if (d.Weights != null)
        {
            // Three weights per vertex, against bone indices 0, 1 and 2.
            BoneWeight[] bw = new BoneWeight[n];
            for (int i = 0; i < n; i++)
            {
                // Vertex i's three weights sit at Weights[3i..3i+2] and are copied unchanged, with
                // the fourth influence staying at weight zero.
                bw[i].boneIndex0 = 0; bw[i].weight0 = d.Weights[3 * i];
                bw[i].boneIndex1 = 1; bw[i].weight1 = d.Weights[3 * i + 1];
                bw[i].boneIndex2 = 2; bw[i].weight2 = d.Weights[3 * i + 2];
            }

            mesh.boneWeights = bw;
        }

        // Bounds are recomputed from the new vertices so culling uses the mesh's real extent.
        mesh.RecalculateBounds();
        return mesh;
    }
}
