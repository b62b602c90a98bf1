// Stand-in for the game's Utils: fractal noise.
using UnityEngine;

public static partial class Utils
{
    // Octaves of smooth noise over x and z, each lacunarity times finer and gain times weaker; about 0 to 1.
    public static float Fbm(Vector3 p, int octaves, float lacunarity, float gain)
    {
        float sum = 0f, amplitude = 1f, weight = 0f, x = p.x, z = p.z;
        for (int i = 0; i < octaves; i++)
        {
            sum += amplitude * SmoothNoise(x, z);
            weight += amplitude;
            amplitude *= gain;
            x *= lacunarity;
            z *= lacunarity;
        }
        return sum / weight;
    }

    // Value noise in 0..1: hashed lattice values blended smoothly.
    private static float SmoothNoise(float x, float z)
    {
        int ix = Mathf.FloorToInt(x), iz = Mathf.FloorToInt(z);
        float fx = x - ix, fz = z - iz;
        fx = fx * fx * (3f - 2f * fx);
        fz = fz * fz * (3f - 2f * fz);
        return Mathf.LerpUnclamped(Mathf.LerpUnclamped(Lattice(ix, iz), Lattice(ix + 1, iz), fx),
            Mathf.LerpUnclamped(Lattice(ix, iz + 1), Lattice(ix + 1, iz + 1), fx), fz);
    }

    private static float Lattice(int x, int z)
    {
        unchecked
        {
            uint h = (uint)(x * 374761393 + z * 668265263);
            h = (h ^ (h >> 13)) * 1274126177u;
            return (h ^ (h >> 16)) / 4294967295f;
        }
    }
}
