/*
 * Reproduces the engine's xorshift128 generator in a struct that has no ties to the engine.
 * Placement can therefore draw the same sequence from a seed on any thread. Each Range call
 * advances four words of state through Next. Because this is a struct, a copy carries its own
 * state and continues separately. MatchesUnity runs the engine and the copy side by side over
 * fixed seeds and reports the first draw that differs.
 */
using System;

namespace ValheimCommunityPatch
{
    // A copy of the engine's random generator (xorshift128), so placement can draw the same
    // sequence off the main thread. {MatchesUnity} checks the copy against the engine.

    internal struct UnityRandom
    {
        private uint _x;
        private uint _y;
        private uint _z;
        private uint _w;

        internal UnityRandom(int seed)
        {
            _x = (uint)seed;
            // Each later word comes from the one before it by the same multiply-and-add. Unsigned
            // arithmetic wraps, so negative seeds and int.MinValue are valid too.
            _y = _x * 1812433253u + 1u;
            _z = _y * 1812433253u + 1u;
            _w = _z * 1812433253u + 1u;
        }

        private uint Next()
        {
            uint t = _x ^ (_x << 11);
            _x = _y;
            _y = _z;
            _z = _w;
            _w = _w ^ (_w >> 19) ^ t ^ (t >> 8);
            return _w;
        }

        internal float Range(float min, float max)
        {
            // Only the low 23 bits are kept and scaled, so t lies in [0, 1) and never reaches 1.
            float t = (Next() & 0x7FFFFFu) * 1.192093E-07f;
            // The weights are reversed: t = 0 returns max. For example, with min -5, max 5 and t
            // 0.25, the result is -1.25 + 3.75 = 2.5.
            return min * t + (1f - t) * max;
        }

        internal int Range(int min, int max)
        {
            if (min < max)
            {
                // The result lies between min and max - 1; Range(0, 360) yields 0 to 359.
                return min + (int)(Next() % (uint)(max - min));
            }
            if (min > max)
            {
                // When the bounds are reversed, the result counts down from min. Range(5, 2)
                // yields 5, 4 or 3. Equal bounds return min without drawing.
                return min - (int)(Next() % (uint)(min - max));
            }
            return min;
        }

        internal static bool MatchesUnity(out string mismatch)
        {
            // The engine's generator state is saved and then restored in finally, even when a
            // check fails. Other code using UnityEngine.Random therefore sees no change after the
            // test.
            UnityEngine.Random.State saved = UnityEngine.Random.state;
            try
            {
                int[] seeds = { 0, 1, -1, 9321, 37581, -135591258, int.MaxValue, int.MinValue };
                foreach (int seed in seeds)
                {
                    UnityEngine.Random.InitState(seed);
                    var copy = new UnityRandom(seed);

                    for (int draw = 0; draw < 64; draw++)
                    {
                        float low = -5f - draw;
                        float high = 5f + draw * 0.37f;
                        float fromEngine = UnityEngine.Random.Range(low, high);
                        float fromCopy = copy.Range(low, high);
                        // Floats are compared by their bit patterns, so any difference at all
                        // counts as a mismatch, even one that float equality would ignore.
                        if (BitConverter.ToInt32(BitConverter.GetBytes(fromEngine), 0) != BitConverter.ToInt32(BitConverter.GetBytes(fromCopy), 0))
                        {
                            mismatch = string.Format("Range({0}, {1}) seed {2} draw {3}: engine {4:R}, copy {5:R}",
                                low, high, seed, draw, fromEngine, fromCopy);
                            return false;
                        }

                        // Each draw mixes a float call and an int call, so both generators must
                        // also advance in the same order across call types.
                        int angleEngine = UnityEngine.Random.Range(0, 360);
                        int angleCopy = copy.Range(0, 360);
                        if (angleEngine != angleCopy)
                        {
                            mismatch = string.Format("Range(0, 360) seed {0} draw {1}: engine {2}, copy {3}",
                                seed, draw, angleEngine, angleCopy);
                            return false;
                        }
                    }
                }
                mismatch = null;
                return true;
            }
            finally
            {
                UnityEngine.Random.state = saved;
            }
        }
    }
}
