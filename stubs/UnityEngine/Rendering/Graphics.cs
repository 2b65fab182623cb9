// Stand-in for UnityEngine's Graphics: Blit copies (resampling) a texture's pixels into a render target; the
// screen (a null target) shows nothing.
namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            Blit(source, dest, (Material)null);
        }

        // The material's shader is not run: the copy is the plain texture.
        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            if (source == null || dest == null)
            {
                return;
            }
            int w = dest._width;
            int h = dest._height;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    dest._pixels[y * w + x] = dest.Stored(source.Sample((x + 0.5f) / w, (y + 0.5f) / h));
                }
            }
        }
    }
}
