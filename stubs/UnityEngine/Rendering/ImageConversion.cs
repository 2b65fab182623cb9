// Stand-in for UnityEngine's ImageConversion: PNG/JPG really decoded (StbImageSharp) into a Texture2D and a
// Texture2D really encoded to PNG (StbImageWriteSharp).
using System.IO;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            return LoadImage(tex, data, false);
        }

        // Replaces size and content of the texture with the decoded image; false (texture unchanged) when the
        // bytes are not an image.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0)
            {
                return false;
            }
            StbImageSharp.ImageResult image;
            try
            {
                image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (System.Exception)
            {
                return false;
            }
            if (image == null || image.Data == null)
            {
                return false;
            }
            tex.LoadRgba(image.Width, image.Height, image.Data);
            if (markNonReadable)
            {
                tex.MarkNonReadable();
            }
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (!tex.isReadable)
            {
                throw new System.InvalidOperationException("Texture '" + tex.name + "' is not readable.");
            }
            using (MemoryStream stream = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(tex.ToRgbaTopDown(), tex.width, tex.height,
                    StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }
    }
}
