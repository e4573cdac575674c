// Stand-in for the JPEG encoding behind Unity's Texture2D.EncodeToJPG: a small baseline (4:4:4) encoder.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    /// <summary>Baseline JPEG with the standard luminance tables shared by all three channels.</summary>
    static class JpegEncoder
    {
        static readonly int[] s_StdQuant =
        {
            16, 11, 10, 16, 24, 40, 51, 61,
            12, 12, 14, 19, 26, 58, 60, 55,
            14, 13, 16, 24, 40, 57, 69, 56,
            14, 17, 22, 29, 51, 87, 80, 62,
            18, 22, 37, 56, 68, 109, 103, 77,
            24, 35, 55, 64, 81, 104, 113, 92,
            49, 64, 78, 87, 103, 121, 120, 101,
            72, 92, 95, 98, 112, 100, 103, 99
        };

        static readonly byte[] s_DcBits = { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 };
        static readonly byte[] s_AcBits = { 0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7d };
        static readonly byte[] s_AcHead =
        {
            0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07,
            0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xa1, 0x08, 0x23, 0x42, 0xb1, 0xc1, 0x15, 0x52, 0xd1, 0xf0,
            0x24, 0x33, 0x62, 0x72, 0x82
        };

        public static byte[] Encode(int w, int h, Color[] pixels, int quality)
        {
            int[] zz = ZigZag();
            quality = Mathf.Clamp(quality, 1, 100);
            int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
            var q = new int[64];
            for (int i = 0; i < 64; i++)
            {
                q[i] = Mathf.Clamp((s_StdQuant[i] * scale + 50) / 100, 1, 255);
            }
            byte[] dcVals = new byte[12];
            for (int i = 0; i < 12; i++)
            {
                dcVals[i] = (byte)i;
            }
            byte[] acVals = AcValues();
            var dc = Codes(s_DcBits, dcVals);
            var ac = Codes(s_AcBits, acVals);

            var ms = new MemoryStream();
            ms.Write(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 16, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0 });
            ms.Write(new byte[] { 0xFF, 0xDB, 0, 67, 0 });
            for (int k = 0; k < 64; k++)
            {
                ms.WriteByte((byte)q[zz[k]]);
            }
            ms.Write(new byte[] { 0xFF, 0xC0, 0, 17, 8, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 3, 1, 0x11, 0, 2, 0x11, 0, 3, 0x11, 0 });
            WriteHuffman(ms, 0x00, s_DcBits, dcVals);
            WriteHuffman(ms, 0x10, s_AcBits, acVals);
            ms.Write(new byte[] { 0xFF, 0xDA, 0, 12, 3, 1, 0, 2, 0, 3, 0, 0, 63, 0 });

            var bits = new BitWriter(ms);
            var prevDc = new int[3];
            var block = new float[3][];
            for (int c = 0; c < 3; c++)
            {
                block[c] = new float[64];
            }
            for (int by = 0; by < h; by += 8)
            {
                for (int bx = 0; bx < w; bx += 8)
                {
                    for (int y = 0; y < 8; y++)
                    {
                        int row = Math.Min(by + y, h - 1);
                        int src = (h - 1 - row) * w;
                        for (int x = 0; x < 8; x++)
                        {
                            Color p = pixels[src + Math.Min(bx + x, w - 1)];
                            float r = Mathf.Clamp01(p.r) * 255f, g = Mathf.Clamp01(p.g) * 255f, b = Mathf.Clamp01(p.b) * 255f;
                            block[0][y * 8 + x] = 0.299f * r + 0.587f * g + 0.114f * b - 128f;
                            block[1][y * 8 + x] = -0.168736f * r - 0.331264f * g + 0.5f * b;
                            block[2][y * 8 + x] = 0.5f * r - 0.418688f * g - 0.081312f * b;
                        }
                    }
                    for (int c = 0; c < 3; c++)
                    {
                        prevDc[c] = EncodeBlock(bits, block[c], q, zz, prevDc[c], dc, ac);
                    }
                }
            }
            bits.Flush();
            ms.Write(new byte[] { 0xFF, 0xD9 });
            return ms.ToArray();
        }

        static int EncodeBlock(BitWriter bits, float[] data, int[] q, int[] zz, int prevDc, KeyValuePair<int, int>[] dc, KeyValuePair<int, int>[] ac)
        {
            var coef = new int[64];
            for (int v = 0; v < 8; v++)
            {
                for (int u = 0; u < 8; u++)
                {
                    double sum = 0;
                    for (int y = 0; y < 8; y++)
                    {
                        double cy = Math.Cos((2 * y + 1) * v * Math.PI / 16);
                        for (int x = 0; x < 8; x++)
                        {
                            sum += data[y * 8 + x] * Math.Cos((2 * x + 1) * u * Math.PI / 16) * cy;
                        }
                    }
                    double cu = u == 0 ? 1 / Math.Sqrt(2) : 1;
                    double cv = v == 0 ? 1 / Math.Sqrt(2) : 1;
                    coef[v * 8 + u] = (int)Math.Round(0.25 * cu * cv * sum / q[v * 8 + u]);
                }
            }
            int diff = coef[0] - prevDc;
            int size = Category(diff);
            bits.Write(dc[size].Key, dc[size].Value);
            bits.Write(Amplitude(diff, size), size);
            int run = 0;
            for (int k = 1; k < 64; k++)
            {
                int val = coef[zz[k]];
                if (val == 0)
                {
                    run++;
                    continue;
                }
                while (run > 15)
                {
                    bits.Write(ac[0xF0].Key, ac[0xF0].Value);
                    run -= 16;
                }
                size = Category(val);
                int sym = (run << 4) | size;
                bits.Write(ac[sym].Key, ac[sym].Value);
                bits.Write(Amplitude(val, size), size);
                run = 0;
            }
            if (run > 0)
            {
                bits.Write(ac[0].Key, ac[0].Value);
            }
            return coef[0];
        }

        static int Category(int v)
        {
            v = Math.Abs(v);
            int n = 0;
            while (v > 0)
            {
                n++;
                v >>= 1;
            }
            return n;
        }

        static int Amplitude(int v, int size)
        {
            return v >= 0 ? v : v + (1 << size) - 1;
        }

        static int[] ZigZag()
        {
            var zz = new int[64];
            int k = 0;
            for (int s = 0; s < 15; s++)
            {
                if (s % 2 == 0)
                {
                    for (int y = Math.Min(s, 7); y >= Math.Max(0, s - 7); y--)
                    {
                        zz[k++] = y * 8 + (s - y);
                    }
                }
                else
                {
                    for (int y = Math.Max(0, s - 7); y <= Math.Min(s, 7); y++)
                    {
                        zz[k++] = y * 8 + (s - y);
                    }
                }
            }
            return zz;
        }

        /// <summary>The standard AC luminance symbols: the listed head, then every other symbol in ascending order.</summary>
        static byte[] AcValues()
        {
            var list = new List<byte>(s_AcHead);
            for (int r = 0; r < 16; r++)
            {
                for (int s = 1; s <= 10; s++)
                {
                    byte sym = (byte)((r << 4) | s);
                    if (!list.Contains(sym))
                    {
                        list.Add(sym);
                    }
                }
            }
            list.Sort(s_AcHead.Length, list.Count - s_AcHead.Length, null);
            return list.ToArray();
        }

        /// <summary>Canonical Huffman codes: symbol -> (code, length).</summary>
        static KeyValuePair<int, int>[] Codes(byte[] bits, byte[] vals)
        {
            var table = new KeyValuePair<int, int>[256];
            int code = 0, k = 0;
            for (int len = 1; len <= 16; len++)
            {
                for (int i = 0; i < bits[len - 1]; i++)
                {
                    table[vals[k++]] = new KeyValuePair<int, int>(code++, len);
                }
                code <<= 1;
            }
            return table;
        }

        static void WriteHuffman(Stream s, byte classAndId, byte[] bits, byte[] vals)
        {
            int len = 2 + 1 + 16 + vals.Length;
            s.Write(new byte[] { 0xFF, 0xC4, (byte)(len >> 8), (byte)len, classAndId });
            s.Write(bits);
            s.Write(vals);
        }

        sealed class BitWriter
        {
            readonly Stream m_Out;
            int m_Acc;
            int m_Count;

            public BitWriter(Stream s)
            {
                m_Out = s;
            }

            public void Write(int value, int length)
            {
                for (int i = length - 1; i >= 0; i--)
                {
                    m_Acc = (m_Acc << 1) | ((value >> i) & 1);
                    m_Count++;
                    if (m_Count == 8)
                    {
                        Emit();
                    }
                }
            }

            void Emit()
            {
                m_Out.WriteByte((byte)m_Acc);
                if (m_Acc == 0xFF)
                {
                    m_Out.WriteByte(0);
                }
                m_Acc = 0;
                m_Count = 0;
            }

            public void Flush()
            {
                while (m_Count != 0)
                {
                    Write(1, 1);
                }
            }
        }
    }
}
