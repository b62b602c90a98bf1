// Stand-in for the engine's Texture2D: keeps the raw bytes of one image (no mip levels) in its GraphicsFormat
// (8-bit RGBA color formats and R16_SFloat), written and read through the engine's pixel and raw-data calls.
using System;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public partial class Texture2D : Texture
    {
        private readonly byte[] _data;

        public GraphicsFormat graphicsFormat { get; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, GraphicsFormatUtility.GetGraphicsFormat(textureFormat, !linear), TextureCreationFlags.None) { }

        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags)
        {
            if (!SystemInfo.IsFormatSupported(format, GraphicsFormatUsage.Sample))
                throw new ArgumentException($"Texture2D: format {format} is not supported");
            this.width = width;
            this.height = height;
            graphicsFormat = format;
            _data = new byte[width * height * BytesPerPixel(format)];
        }

        internal static int BytesPerPixel(GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.R8G8B8A8_UNorm:
                case GraphicsFormat.R8G8B8A8_SRGB: return 4;
                case GraphicsFormat.R16_SFloat: return 2;
                default: return 0;
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < width * height; i++) Write(i, colors[i]);
        }

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < width * height; i++) Write(i, colors[i]);
        }

        public Color[] GetPixels()
        {
            var colors = new Color[width * height];
            for (int i = 0; i < colors.Length; i++) colors[i] = Read(i);
            return colors;
        }

        // A copy of the raw bytes, pixel by pixel in the texture's format.
        public byte[] GetRawTextureData()
        {
            return (byte[])_data.Clone();
        }

        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length < _data.Length) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            Buffer.BlockCopy(data, 0, _data, 0, _data.Length);
        }

        // Uploads the pixels to the graphics device; the stand-in has none, the bytes above are the texture.
        public void Apply() { }

        private void Write(int pixel, Color color)
        {
            if (graphicsFormat == GraphicsFormat.R16_SFloat)
            {
                ushort half = FloatToHalf(color.r);
                _data[pixel * 2] = (byte)half;
                _data[pixel * 2 + 1] = (byte)(half >> 8);
                return;
            }
            Color32 c = color;
            Write(pixel, c);
        }

        private void Write(int pixel, Color32 color)
        {
            if (graphicsFormat == GraphicsFormat.R16_SFloat)
            {
                Write(pixel, (Color)color);
                return;
            }
            _data[pixel * 4] = color.r;
            _data[pixel * 4 + 1] = color.g;
            _data[pixel * 4 + 2] = color.b;
            _data[pixel * 4 + 3] = color.a;
        }

        private Color Read(int pixel)
        {
            if (graphicsFormat == GraphicsFormat.R16_SFloat)
                return new Color(Mathf.HalfToFloat((ushort)(_data[pixel * 2] | _data[pixel * 2 + 1] << 8)), 0f, 0f, 1f);
            return new Color32(_data[pixel * 4], _data[pixel * 4 + 1], _data[pixel * 4 + 2], _data[pixel * 4 + 3]);
        }

        // Rounds to the nearest half-precision value (ties to even), as the device stores a half float.
        private static ushort FloatToHalf(float value)
        {
            uint bits = BitConverter.ToUInt32(BitConverter.GetBytes(value), 0);
            uint sign = (bits >> 16) & 0x8000u, mantissa = bits & 0x7fffffu;
            int exponent = (int)((bits >> 23) & 0xff);
            if (exponent == 0xff) return (ushort)(sign | 0x7c00u | (mantissa != 0 ? 0x200u : 0u));
            exponent += 15 - 127;
            if (exponent >= 31) return (ushort)(sign | 0x7c00u);
            int shift = 13;
            uint half;
            if (exponent <= 0)
            {
                if (exponent < -10) return (ushort)sign;
                mantissa |= 0x800000u;
                shift = 14 - exponent;
                half = mantissa >> shift;
            }
            else half = (uint)exponent << 10 | mantissa >> 13;
            uint rest = mantissa & ((1u << shift) - 1), middle = 1u << (shift - 1);
            // A carry out of the mantissa moves into the exponent, which is the right rounding.
            if (rest > middle || rest == middle && (half & 1) != 0) half++;
            return (ushort)(sign | half);
        }
    }
}
