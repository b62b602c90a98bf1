// Stand-in for the engine's Random: the xorshift128 generator with a state that can be read and set.
using System;

namespace UnityEngine
{
    public static partial class Random
    {
        [Serializable]
        public partial struct State
        {
            internal uint s0, s1, s2, s3;
        }

        private static State s_State;

        static Random() { InitState(Environment.TickCount); }

        public static State state { get => s_State; set => s_State = value; }

        public static void InitState(int seed)
        {
            s_State.s0 = (uint)seed;
            s_State.s1 = s_State.s0 * 1812433253u + 1u;
            s_State.s2 = s_State.s1 * 1812433253u + 1u;
            s_State.s3 = s_State.s2 * 1812433253u + 1u;
        }

        private static uint Next()
        {
            uint t = s_State.s0 ^ (s_State.s0 << 11);
            s_State.s0 = s_State.s1;
            s_State.s1 = s_State.s2;
            s_State.s2 = s_State.s3;
            s_State.s3 = s_State.s3 ^ (s_State.s3 >> 19) ^ t ^ (t >> 8);
            return s_State.s3;
        }

        // t in [0, 1) from the low 23 bits; a t of 0 gives max.
        public static float Range(float min, float max)
        {
            float t = (Next() & 0x7FFFFFu) * 1.192093E-07f;
            return min * t + (1f - t) * max;
        }

        // Max is exclusive; min > max gives a result in (max, min]; equal bounds draw nothing.
        public static int Range(int min, int max)
        {
            if (min < max) return min + (int)(Next() % (uint)(max - min));
            if (min > max) return min - (int)(Next() % (uint)(min - max));
            return min;
        }

        public static float value => Range(0f, 1f);

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f), a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(1f - z * z);
                return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
            }
        }

    }
}
