using System.Numerics;

namespace GaldaVio.Imaging;

/// <summary>
/// Deterministic noise for hand-drawn ink, seeded by the annotation id: the same annotation draws
/// the same wobble on every render, and each salt gives an independent stream.
/// </summary>
internal readonly struct InkNoise
{
    private readonly ulong _seed;

    public InkNoise(Guid id)
    {
        Span<byte> bytes = stackalloc byte[16];
        id.TryWriteBytes(bytes);
        _seed = Mix(BitConverter.ToUInt64(bytes) ^ Mix(BitConverter.ToUInt64(bytes[8..])));
    }

    /// <summary>A value in [0, 1) fixed for the salt.</summary>
    public float Unit(int salt) => Hash(salt, 0);

    /// <summary>A value in [-1, 1) fixed for the salt.</summary>
    public float Signed(int salt) => Unit(salt) * 2f - 1f;

    /// <summary>An offset with each axis in [-amount, amount).</summary>
    public Vector2 Jitter(int salt, float amount) =>
        new((Hash(salt, 1) * 2f - 1f) * amount, (Hash(salt, 2) * 2f - 1f) * amount);

    /// <summary>
    /// Smooth value noise in [-1, 1] along <paramref name="t"/>: random values at whole numbers,
    /// joined by a smoothstep curve, so neighbouring points along a stroke move together.
    /// </summary>
    public float Smooth(float t, int salt)
    {
        if (!float.IsFinite(t)) return 0f;
        var floor = MathF.Floor(t);
        var cell = (long)floor;
        var fraction = t - floor;
        var eased = fraction * fraction * (3f - 2f * fraction);
        var left = Lattice(cell, salt);
        var right = Lattice(cell + 1, salt);
        return left + (right - left) * eased;
    }

    private float Lattice(long cell, int salt) =>
        (float)(Mix(_seed ^ Mix((ulong)cell * 0x9E3779B97F4A7C15UL + (uint)salt)) >> 40) / (1 << 24) * 2f - 1f;

    private float Hash(int salt, int stream) =>
        (float)(Mix(_seed ^ Mix(((ulong)(uint)salt << 8 | (uint)stream) + 0xD1B54A32D192ED03UL)) >> 40) / (1 << 24);

    // SplitMix64 finalizer.
    private static ulong Mix(ulong value)
    {
        value ^= value >> 30;
        value *= 0xBF58476D1CE4E5B9UL;
        value ^= value >> 27;
        value *= 0x94D049BB133111EBUL;
        return value ^ (value >> 31);
    }
}
