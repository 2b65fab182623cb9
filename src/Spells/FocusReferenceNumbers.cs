/*
 * Produces reference numbers as text. One helper turns a local box into the world-space bounding
 * box of its eight transformed corners, returned as min then max per axis. The other formats
 * floats as round-trip invariant-culture text after a key.
 */
using System;
using System.Globalization;
using System.Linq;

namespace FennoTia.Spells
{
    internal static class FocusReferenceNumbers
    {
        /// <summary>Transforms local box extents into one world AABB, corner by corner.</summary>
        internal static float[] TransformBox(float[] center, float[] size, float[] matrix)
        {
            var min = new[] { float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity };
            var max = new[] { float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity };
            // Bits 0, 1 and 2 of the corner index choose the minus or plus half size on x, y and
            // z.
            for (var corner = 0; corner < 8; corner++)
            {
                var local = new[]
                {
                    center[0] + ((corner & 1) == 0 ? -0.5f : 0.5f) * size[0],
                    center[1] + ((corner & 2) == 0 ? -0.5f : 0.5f) * size[1],
                    center[2] + ((corner & 4) == 0 ? -0.5f : 0.5f) * size[2],
                };
                for (var axis = 0; axis < 3; axis++)
                {
                    // The matrix is read column-major: row axis, column c at axis + 4c, with the
                    // translation at 12 to 14.
                    var world = matrix[axis] * local[0] + matrix[axis + 4] * local[1] + matrix[axis + 8] * local[2] + matrix[axis + 12];
                    min[axis] = Math.Min(min[axis], world);
                    max[axis] = Math.Max(max[axis], world);
                }
            }
            return new[] { min[0], min[1], min[2], max[0], max[1], max[2] };
        }

        internal static string Line(string key, params float[] values)
        {
            // For example, Line("a", 1.5f, 2f) gives "a = 1.5 2".
            var text = string.Join(" ", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
            return key + " = " + text;
        }
    }
}
