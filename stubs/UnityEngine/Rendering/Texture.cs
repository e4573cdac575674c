// Stand-in for Unity's textures: Texture2D keeps real pixels (PNG in and out), RenderTexture keeps what is blitted into it.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    /// <summary>Base of the textures: a size and sampling settings, plus the pixels the stand-in keeps.</summary>
    public abstract class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        /// <summary>Whether scripts may read the pixels.</summary>
        public virtual bool isReadable
        {
            get { return false; }
        }

        /// <summary>Pixels, row by row from the bottom-left, as Unity orders them.</summary>
        internal Color[] m_Pixels;

        internal void Fill(Color c)
        {
            m_Pixels = new Color[width * height];
            for (int i = 0; i < m_Pixels.Length; i++)
            {
                m_Pixels[i] = c;
            }
        }

        internal Color PixelAt(int x, int y)
        {
            if (m_Pixels == null || width == 0 || height == 0)
            {
                return Color.clear;
            }
            x = Mathf.Clamp(x, 0, width - 1);
            y = Mathf.Clamp(y, 0, height - 1);
            return m_Pixels[y * width + x];
        }

        /// <summary>Nearest sample at normalized coordinates.</summary>
        internal Color Sample(float u, float v)
        {
            return PixelAt(Mathf.FloorToInt(u * width), Mathf.FloorToInt(v * height));
        }
    }

    /// <summary>A texture with pixels held in memory.</summary>
    public class Texture2D : Texture
    {
        static Texture2D s_White;
        static Texture2D s_Black;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// mipChain is ignored and no mip levels are kept, while Unity gives the texture a mip
        /// chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            // A new Unity texture's pixels are undefined; a clear grey-white stands for them.
            Fill(new Color(0.8039216f, 0.8039216f, 0.8039216f, 0.8039216f));
        }

        public TextureFormat format { get; private set; }

        bool m_Readable = true;

        /// <summary>True until Apply is told to make the texture no longer readable.</summary>
        public override bool isReadable
        {
            get { return m_Readable; }
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null)
                {
                    s_White = Solid("UnityWhite", Color.white);
                }
                return s_White;
            }
        }

        public static Texture2D blackTexture
        {
            get
            {
                if (s_Black == null)
                {
                    s_Black = Solid("UnityBlack", new Color(0f, 0f, 0f, 0f));
                }
                return s_Black;
            }
        }

        static Texture2D Solid(string n, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            t.name = n;
            t.Fill(c);
            return t;
        }

        public Color GetPixel(int x, int y)
        {
            // Out-of-range coordinates are always clamped to the edge here, whatever wrapMode is;
            // Unity's GetPixel clamps or repeats them according to the wrap mode.
            return PixelAt(x, y);
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                m_Pixels[y * width + x] = color;
            }
        }

        public Color[] GetPixels()
        {
            return (Color[])m_Pixels.Clone();
        }

        public Color32[] GetPixels32()
        {
            var result = new Color32[m_Pixels.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = m_Pixels[i];
            }
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            CheckSize(colors.Length);
            Array.Copy(colors, m_Pixels, m_Pixels.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckSize(colors.Length);
            for (int i = 0; i < m_Pixels.Length; i++)
            {
                m_Pixels[i] = colors[i];
            }
        }

        void CheckSize(int length)
        {
            if (length < width * height)
            {
                throw new ArgumentException("Texture2D.SetPixels: array size must be at least width*height.");
            }
        }

        /// <summary>Uploads the pixels to the GPU: nothing to do here, the pixels are already kept.</summary>
        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps)
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // Only isReadable changes here: GetPixel, GetPixels and the encoders still read the
            // kept pixels afterwards, whereas Unity throws when a script reads a texture that is
            // not readable.
            if (makeNoLongerReadable)
            {
                m_Readable = false;
            }
        }

        /// <summary>Copies a block of the active RenderTexture into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            int sx = Mathf.RoundToInt(source.x);
            int sy = Mathf.RoundToInt(source.y);
            int w = Mathf.RoundToInt(source.width);
            int h = Mathf.RoundToInt(source.height);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Color c = src != null ? src.PixelAt(sx + x, sy + y) : Color.clear;
                    SetPixel(destX + x, destY + y, c);
                }
            }
        }

        /// <summary>Reads a PNG's pixels (8-bit RGB/RGBA/grey, not interlaced) or a JPEG's size; resizes to it.</summary>
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length < 24)
            {
                return false;
            }
            if (ImageCodec.TryDecodePng(data, out int w, out int h, out Color[] pixels))
            {
                width = w;
                height = h;
                m_Pixels = pixels;
                return true;
            }
            if (ImageCodec.TryReadJpegSize(data, out w, out h))
            {
                width = w;
                height = h;
                // The JPEG's pixels aren't decoded here, so every pixel is grey, where Unity's
                // LoadImage gives the decoded image.
                Fill(Color.gray);
                return true;
            }
            return false;
        }

        public byte[] EncodeToPNG()
        {
            return ImageCodec.EncodePng(width, height, m_Pixels);
        }

        public byte[] EncodeToJPG(int quality)
        {
            return ImageCodec.EncodeJpeg(width, height, m_Pixels, quality);
        }
    }

    /// <summary>A render target; the stand-in keeps the pixels blitted into it (cameras draw nothing).</summary>
    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }

        /// <summary>The texture ReadPixels reads from.</summary>
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
        {
            return GetTemporary(width, height, depthBuffer, RenderTextureFormat.ARGB32);
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            // Each call makes a new texture; Unity may instead hand back a pooled one that was
            // released earlier with matching settings.
            return new RenderTexture(width, height, depthBuffer, format);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            temp?.Release();
        }

        public bool Create()
        {
            if (m_Pixels == null)
            {
                Fill(Color.clear);
            }
            return true;
        }

        public void Release()
        {
            m_Pixels = null;
        }
    }

    /// <summary>PNG encode/decode and a baseline JPEG encoder for the stand-in textures.</summary>
    static class ImageCodec
    {
        static readonly uint[] s_Crc = MakeCrcTable();

        static uint[] MakeCrcTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                t[n] = c;
            }
            return t;
        }

        static byte ToByte(float f)
        {
            return (byte)Mathf.Clamp(Mathf.RoundToInt(f * 255f), 0, 255);
        }

        public static byte[] EncodePng(int w, int h, Color[] pixels)
        {
            var raw = new byte[(w * 4 + 1) * h];
            int o = 0;
            for (int y = h - 1; y >= 0; y--)
            {
                raw[o++] = 0;
                for (int x = 0; x < w; x++)
                {
                    Color c = pixels[y * w + x];
                    raw[o++] = ToByte(c.r);
                    raw[o++] = ToByte(c.g);
                    raw[o++] = ToByte(c.b);
                    raw[o++] = ToByte(c.a);
                }
            }
            byte[] compressed;
            using (var ms = new MemoryStream())
            {
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true))
                {
                    z.Write(raw, 0, raw.Length);
                }
                compressed = ms.ToArray();
            }
            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                var ihdr = new byte[13];
                WriteBE(ihdr, 0, (uint)w);
                WriteBE(ihdr, 4, (uint)h);
                ihdr[8] = 8;
                ihdr[9] = 6;
                Chunk(png, "IHDR", ihdr);
                Chunk(png, "IDAT", compressed);
                Chunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        static void WriteBE(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        static uint ReadBE(byte[] b, int at)
        {
            return ((uint)b[at] << 24) | ((uint)b[at + 1] << 16) | ((uint)b[at + 2] << 8) | b[at + 3];
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            WriteBE(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++)
            {
                head[4 + i] = (byte)type[i];
            }
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFFu;
            for (int i = 4; i < 8; i++)
            {
                crc = s_Crc[(crc ^ head[i]) & 0xFF] ^ (crc >> 8);
            }
            foreach (byte d in data)
            {
                crc = s_Crc[(crc ^ d) & 0xFF] ^ (crc >> 8);
            }
            var tail = new byte[4];
            WriteBE(tail, 0, crc ^ 0xFFFFFFFFu);
            s.Write(tail, 0, 4);
        }

        public static bool TryDecodePng(byte[] data, out int w, out int h, out Color[] pixels)
        {
            w = h = 0;
            pixels = null;
            if (data[0] != 137 || data[1] != 80 || data[2] != 78 || data[3] != 71)
            {
                return false;
            }
            int depth = 0, colorType = 0, interlace = 0;
            var idat = new MemoryStream();
            int at = 8;
            while (at + 8 <= data.Length)
            {
                int len = (int)ReadBE(data, at);
                string type = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
                int body = at + 8;
                if (type == "IHDR")
                {
                    w = (int)ReadBE(data, body);
                    h = (int)ReadBE(data, body + 4);
                    depth = data[body + 8];
                    colorType = data[body + 9];
                    interlace = data[body + 12];
                }
                else if (type == "IDAT")
                {
                    idat.Write(data, body, len);
                }
                else if (type == "IEND")
                {
                    break;
                }
                at = body + len + 4;
            }
            int channels = colorType == 6 ? 4 : colorType == 2 ? 3 : colorType == 0 ? 1 : colorType == 4 ? 2 : 0;
            if (w <= 0 || h <= 0 || depth != 8 || channels == 0 || interlace != 0)
            {
                // Palette, 16-bit or interlaced PNGs: keep the size, leave the pixels blank.
                if (w <= 0 || h <= 0)
                {
                    return false;
                }
                pixels = new Color[w * h];
                return true;
            }
            byte[] raw;
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            using (var outMs = new MemoryStream())
            {
                z.CopyTo(outMs);
                raw = outMs.ToArray();
            }
            int stride = w * channels;
            var prev = new byte[stride];
            var cur = new byte[stride];
            pixels = new Color[w * h];
            int p = 0;
            for (int row = 0; row < h; row++)
            {
                int filter = raw[p++];
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? cur[i - channels] : 0;
                    int b = prev[i];
                    int c = i >= channels ? prev[i - channels] : 0;
                    int x = raw[p++];
                    switch (filter)
                    {
                        case 1: x += a; break;
                        case 2: x += b; break;
                        case 3: x += (a + b) / 2; break;
                        case 4:
                            int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
                            x += pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                            break;
                    }
                    cur[i] = (byte)x;
                }
                int y = h - 1 - row;
                for (int i = 0; i < w; i++)
                {
                    int o = i * channels;
                    Color col;
                    if (channels >= 3)
                    {
                        col = new Color(cur[o] / 255f, cur[o + 1] / 255f, cur[o + 2] / 255f, channels == 4 ? cur[o + 3] / 255f : 1f);
                    }
                    else
                    {
                        float g = cur[o] / 255f;
                        col = new Color(g, g, g, channels == 2 ? cur[o + 1] / 255f : 1f);
                    }
                    pixels[y * w + i] = col;
                }
                var swap = prev;
                prev = cur;
                cur = swap;
            }
            return true;
        }

        public static bool TryReadJpegSize(byte[] data, out int w, out int h)
        {
            w = h = 0;
            if (data[0] != 0xFF || data[1] != 0xD8)
            {
                return false;
            }
            int at = 2;
            while (at + 9 < data.Length)
            {
                if (data[at] != 0xFF)
                {
                    at++;
                    continue;
                }
                int marker = data[at + 1];
                int len = (data[at + 2] << 8) | data[at + 3];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    h = (data[at + 5] << 8) | data[at + 6];
                    w = (data[at + 7] << 8) | data[at + 8];
                    return w > 0 && h > 0;
                }
                at += 2 + len;
            }
            return false;
        }

        public static byte[] EncodeJpeg(int w, int h, Color[] pixels, int quality)
        {
            return JpegEncoder.Encode(w, h, pixels, quality);
        }
    }
}
