// Stand-in for UnityEngine's Texture, Texture2D and RenderTexture: the pixels are really stored (bottom row first,
// as in Unity), 8-bit formats keep 8-bit precision, and a texture made non-readable refuses CPU access.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal int _width;
        internal int _height;
        // Row-major, row 0 at the bottom.
        internal Color[] _pixels = new Color[0];
        internal bool _eightBit = true;

        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        public int anisoLevel = 1;

        public virtual int width
        {
            get { return _width; }
        }

        public virtual int height
        {
            get { return _height; }
        }

        public virtual TextureDimension dimension
        {
            get { return TextureDimension.Tex2D; }
        }

        public virtual bool isReadable
        {
            get { return true; }
        }

        internal void Allocate(int w, int h)
        {
            _width = Math.Max(0, w);
            _height = Math.Max(0, h);
            _pixels = new Color[_width * _height];
        }

        internal Color Stored(Color c)
        {
            if (!_eightBit)
            {
                return c;
            }
            return new Color(Quantize(c.r), Quantize(c.g), Quantize(c.b), Quantize(c.a));
        }

        private static float Quantize(float v)
        {
            return (float)Math.Round(Math.Clamp(v, 0f, 1f) * 255f) / 255f;
        }

        // Bilinear sample at uv (0..1 across the texture), clamped at the edges.
        internal Color Sample(float u, float v)
        {
            if (_width == 0 || _height == 0)
            {
                return new Color(0f, 0f, 0f, 0f);
            }
            float fx = u * _width - 0.5f;
            float fy = v * _height - 0.5f;
            int x0 = (int)Math.Floor(fx);
            int y0 = (int)Math.Floor(fy);
            float tx = fx - x0;
            float ty = fy - y0;
            Color a = Lerp(Texel(x0, y0), Texel(x0 + 1, y0), tx);
            Color b = Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), tx);
            return Lerp(a, b, ty);
        }

        private Color Texel(int x, int y)
        {
            x = Math.Clamp(x, 0, _width - 1);
            y = Math.Clamp(y, 0, _height - 1);
            return _pixels[y * _width + x];
        }

        private static Color Lerp(Color a, Color b, float t)
        {
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public class Texture2D : Texture
    {
        private static Texture2D _black;
        private static Texture2D _white;

        private TextureFormat _format;
        private bool _readable = true;
        private bool _mipChain;
        private bool _linear;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            _format = textureFormat;
            _mipChain = mipChain;
            _linear = linear;
            // Only RGBAFloat and RGBAHalf keep full float precision here; every other format is
            // rounded to 8 bits per channel, whatever its real depth. RGBAHalf here keeps 32-bit
            // floats, while Unity stores it as 16-bit half floats, so values read back in Unity
            // can differ slightly from what was set.
            _eightBit = textureFormat != TextureFormat.RGBAFloat && textureFormat != TextureFormat.RGBAHalf;
            Allocate(width, height);
        }

        public static Texture2D blackTexture
        {
            get { return _black != null ? _black : (_black = Filled("UnityBlack", new Color(0f, 0f, 0f, 0f))); }
        }

        public static Texture2D whiteTexture
        {
            get { return _white != null ? _white : (_white = Filled("UnityWhite", new Color(1f, 1f, 1f, 1f))); }
        }

        private static Texture2D Filled(string name, Color c)
        {
            Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            t.name = name;
            for (int i = 0; i < t._pixels.Length; i++)
            {
                t._pixels[i] = c;
            }
            return t;
        }

        public TextureFormat format
        {
            get { return _format; }
        }

        public override bool isReadable
        {
            get { return _readable; }
        }

        public int mipmapCount
        {
            get
            {
                if (!_mipChain)
                {
                    return 1;
                }
                int n = 1;
                for (int s = Math.Max(_width, _height); s > 1; s >>= 1)
                {
                    n++;
                }
                return n;
            }
        }

        private void CheckReadable()
        {
            if (!_readable)
            {
                throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
            }
        }

        private Color Convert(Color c)
        {
            switch (_format)
            {
                case TextureFormat.RGB24:
                    c.a = 1f;
                    break;
                case TextureFormat.Alpha8:
                    c = new Color(1f, 1f, 1f, c.a);
                    break;
                case TextureFormat.R8:
                    c = new Color(c.r, 0f, 0f, 1f);
                    break;
            }
            return Stored(c);
        }

        private int Wrap(int i, int size)
        {
            if (wrapMode == TextureWrapMode.Clamp)
            {
                return Math.Clamp(i, 0, size - 1);
            }
            int m = i % size;
            return m < 0 ? m + size : m;
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (_width == 0 || _height == 0)
            {
                return;
            }
            _pixels[Wrap(y, _height) * _width + Wrap(x, _width)] = Convert(color);
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            if (_width == 0 || _height == 0)
            {
                return new Color(0f, 0f, 0f, 0f);
            }
            return _pixels[Wrap(y, _height) * _width + Wrap(x, _width)];
        }

        public Color[] GetPixels()
        {
            CheckReadable();
            return (Color[])_pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            SetPixels(0, 0, _width, _height, colors);
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < blockWidth * blockHeight)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            for (int j = 0; j < blockHeight; j++)
            {
                for (int i = 0; i < blockWidth; i++)
                {
                    _pixels[(y + j) * _width + x + i] = Convert(colors[j * blockWidth + i]);
                }
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < _pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            for (int i = 0; i < _pixels.Length; i++)
            {
                Color32 c = colors[i];
                _pixels[i] = Convert(new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f));
            }
        }

        internal static Color32 ToColor32(Color c)
        {
            return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }

        private static byte ToByte(float v)
        {
            return (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
        }

        public void Apply()
        {
            Apply(true, false);
        }

        public void Apply(bool updateMipmaps)
        {
            Apply(updateMipmaps, false);
        }

        // The upload to the graphics card is the identity here; the CPU copy is given up on request.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable)
            {
                _readable = false;
            }
        }

        // Reads a block of the active render target (RenderTexture.active; the screen when none, which shows
        // nothing: black) into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            // The recalculateMipMaps argument is ignored here, since only one level of pixels is
            // kept; in Unity it decides whether the mip levels are rebuilt on the next Apply.
            CheckReadable();
            RenderTexture src = RenderTexture.active;
            int sx = (int)source.x;
            int sy = (int)source.y;
            int w = (int)source.width;
            int h = (int)source.height;
            for (int j = 0; j < h; j++)
            {
                for (int i = 0; i < w; i++)
                {
                    int dx = destX + i;
                    int dy = destY + j;
                    if (dx < 0 || dy < 0 || dx >= _width || dy >= _height)
                    {
                        continue;
                    }
                    Color c = new Color(0f, 0f, 0f, 1f);
                    if (src != null)
                    {
                        int x = sx + i;
                        int y = sy + j;
                        // A source pixel outside the render target is skipped silently here, so
                        // the destination pixel keeps its old value; Unity logs an error for a
                        // read out of bounds.
                        if (x < 0 || y < 0 || x >= src._width || y >= src._height)
                        {
                            continue;
                        }
                        c = src._pixels[y * src._width + x];
                    }
                    _pixels[dy * _width + dx] = Convert(c);
                }
            }
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            ReadPixels(source, destX, destY, true);
        }

        // Used by ImageConversion.LoadImage: takes decoded 8-bit RGBA rows (top row first).
        internal void LoadRgba(int w, int h, byte[] rgbaTopDown)
        {
            _format = TextureFormat.RGBA32;
            _eightBit = true;
            // The format always becomes RGBA32 here, whereas Unity's LoadImage gives ARGB32 for
            // PNG data and RGB24 for JPG.
            Allocate(w, h);
            for (int y = 0; y < h; y++)
            {
                int row = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++)
                {
                    int i = row + x * 4;
                    _pixels[y * w + x] = new Color(rgbaTopDown[i] / 255f, rgbaTopDown[i + 1] / 255f,
                        rgbaTopDown[i + 2] / 255f, rgbaTopDown[i + 3] / 255f);
                }
            }
        }

        // Used by ImageConversion.EncodeToPNG: 8-bit RGBA rows, top row first.
        internal byte[] ToRgbaTopDown()
        {
            byte[] data = new byte[_width * _height * 4];
            for (int y = 0; y < _height; y++)
            {
                int row = (_height - 1 - y) * _width * 4;
                for (int x = 0; x < _width; x++)
                {
                    Color32 c = ToColor32(_pixels[y * _width + x]);
                    int i = row + x * 4;
                    data[i] = c.r;
                    data[i + 1] = c.g;
                    data[i + 2] = c.b;
                    data[i + 3] = c.a;
                }
            }
            return data;
        }

        internal void MarkNonReadable()
        {
            _readable = false;
        }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// Released textures stay in this pool until they are handed out again; Unity frees pooled
        /// temporaries that go unused for a few frames.
        /// </summary>
        private static readonly List<RenderTexture> Free = new List<RenderTexture>();

        private int _depth;

        public static RenderTexture active;

        public RenderTexture(int width, int height, int depth)
        {
            _depth = depth;
            Allocate(width, height);
        }

        // A released target of the same size is handed out again (its old content kept, as in Unity).
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
        {
            for (int i = 0; i < Free.Count; i++)
            {
                RenderTexture rt = Free[i];
                if (rt == null)
                {
                    Free.RemoveAt(i--);
                    continue;
                }
                // Only size and depth are compared here, while Unity's pool also matches format,
                // antialiasing and the other settings of the request.
                if (rt._width == width && rt._height == height && rt._depth == depthBuffer)
                {
                    Free.RemoveAt(i);
                    return rt;
                }
            }
            RenderTexture made = new RenderTexture(width, height, depthBuffer);
            made.name = "TempBuffer " + width + "x" + height;
            return made;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !Free.Contains(temp))
            {
                Free.Add(temp);
            }
        }
    }
}
