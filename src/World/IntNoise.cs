namespace FenraTix.Simulation.World;

/// <summary>
/// Integer value noise shared by the height generator and the resource
/// pattern fields so map shape and deposit placement cannot drift apart.
/// No floating point: the same seed gives the same world on every platform.
/// </summary>
internal static class IntNoise
{
    /// <summary>Largest value any sample can return, shared by the callers' scale factors.</summary>
    public const int Max = 65535;

    /// <summary>
    /// Independent hash per integer lattice point.
    /// </summary>
    public static uint Hash(int x, int z, ulong seed)
    {
        // SplitMix64 finaliser over the seed and x, then again with z.
        ulong v = Mix((seed + 0x9E3779B97F4A7C15UL) ^ (uint)x * 0xBF58476D1CE4E5B9UL);
        // The uint cast keeps negative coordinates distinct, so -1 hashes as 0xFFFFFFFF rather
        // than colliding with 1.
        v = Mix(v ^ (uint)z * 0x94D049BB133111EBUL);
        // Only the high 32 bits are kept. Callers shift a further 16 to get 0..Max.
        return (uint)(v >> 32);
    }

    /// <summary>
    /// Well-mixed sub-seed for one pattern field or octave, so each has an
    /// independent layout rather than a salted copy of the main map noise.
    /// </summary>
    public static ulong Derive(ulong seed, uint salt)
    {
        return Mix(seed ^ unchecked((ulong)salt * 0xD6E8FEB86659FD93UL));
    }

    /// <summary>
    /// Bilinear interpolation of lattice hashes with the cubic fade curve, a
    /// smooth value noise in 0..<see cref="Max"/>. The bilinear blend keeps the
    /// field connected, so a thresholded sample is one patch rather than a
    /// scatter, and the fade leaves it flat across every lattice node.
    /// </summary>
    public static int Value(int x, int z, int spacing, ulong seed)
    {
        int x0 = FloorDiv(x, spacing);
        int z0 = FloorDiv(z, spacing);
        // The remainder is always 0..spacing-1, so the fraction is 0..65535 even for negative x.
        // With spacing 64 and x = -1, x0 = -1 and the fraction is 63*65536/64 = 64512.
        long fx = Smooth((x - (long)x0 * spacing) * 65536 / spacing);
        long fz = Smooth((z - (long)z0 * spacing) * 65536 / spacing);

        long v00 = Hash(x0, z0, seed) >> 16;
        long v10 = Hash(x0 + 1, z0, seed) >> 16;
        long v01 = Hash(x0, z0 + 1, seed) >> 16;
        long v11 = Hash(x0 + 1, z0 + 1, seed) >> 16;

        long top = v00 + ((v10 - v00) * fx >> 16);
        long bottom = v01 + ((v11 - v01) * fx >> 16);
        // Each blend stays between its two inputs, so the result never leaves 0..Max.
        return (int)(top + ((bottom - top) * fz >> 16));
    }

    /// <summary>
    /// Fractal sum of <see cref="Value"/> octaves, damped 2:1 with each octave's
    /// lattice halved, returned in 0..<see cref="Max"/>.
    /// </summary>
    public static int Fractal(int x, int z, int spacing, int octaves, ulong seed)
    {
        long sum = 0;
        long weight = 0;
        long weightI = 256;
        for (int o = 0; o < octaves; o++)
        {
            // Octave o uses salt o+1. NoiseFractal derives the same seeds, so both give the same
            // field.
            sum += Value(x, z, spacing, Derive(seed, (uint)(o + 1))) * weightI;
            weight += weightI;
            weightI /= 2;
            spacing = spacing > 1 ? spacing / 2 : 1;
        }
        // octaves must be at least 1, or weight is 0 and this divides by zero. Weights run 256,
        // 128 and so on down to 1, then 0. From the tenth octave on, an octave adds nothing.
        return (int)(sum / weight);
    }

    public static int FloorDiv(int value, int divisor)
    {
        int q = value / divisor;
        // C# division truncates toward zero, so this steps down when the signs differ.
        // FloorDiv(-1, 64) is -1, not 0.
        return value % divisor == 0 || (value < 0) == (divisor < 0) ? q : q - 1;
    }

    /// <summary>
    /// Cubic smoothstep, 3t²−2t³ in 16.16 fixed point over [0,65536].
    /// Flat at both ends, so the value noise has zero slope on every lattice
    /// line.
    /// </summary>
    public static long Smooth(long t) => ((t * t >> 16) * (196608 - 2 * t)) >> 16;

    private static ulong Mix(ulong v)
    {
        v = (v ^ (v >> 30)) * 0xBF58476D1CE4E5B9UL;
        v = (v ^ (v >> 27)) * 0x94D049BB133111EBUL;
        return v ^ (v >> 31);
    }
}
