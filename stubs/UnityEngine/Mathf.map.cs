// Stand-in for the engine's Mathf: the half-precision float conversion.
using System;

namespace UnityEngine
{
    public static partial class Mathf
    {
        public static float HalfToFloat(ushort val)
        {
            int sign = val >> 15, exponent = (val >> 10) & 0x1f, mantissa = val & 0x3ff;
            float value;
            if (exponent == 0) value = mantissa / 16777216f;
            else if (exponent == 31) value = mantissa == 0 ? float.PositiveInfinity : float.NaN;
            else value = BitConverter.ToSingle(BitConverter.GetBytes((exponent - 15 + 127) << 23 | mantissa << 13), 0);
            return sign != 0 ? -value : value;
        }
    }
}
