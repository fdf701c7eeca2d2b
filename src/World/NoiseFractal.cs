namespace FenraTix.Simulation.World;

/// <summary>
/// Octaves of <see cref="NoiseLattice"/>, each with its own derived seed, summed
/// damped and returned as <see cref="IntNoise.Value"/> would: 0..<see cref="IntNoise.Max"/>.
/// No floating point, so a field built here is bit-identical on every platform.
/// </summary>
internal sealed class NoiseFractal
{
    private readonly NoiseLattice[] _octaves;
    private readonly long[] _amplitudes;
    private readonly long _weight;

    public NoiseFractal(int spacing, int octaves, ulong seed)
    {
        _octaves = new NoiseLattice[octaves];
        _amplitudes = new long[octaves];
        long amplitude = 256;
        for (int o = 0; o < octaves; o++)
        {
            _octaves[o] = new NoiseLattice(spacing, IntNoise.Derive(seed, (uint)(o + 1)));
            _amplitudes[o] = amplitude;
            _weight += amplitude;
            amplitude /= 2;
            // Halving a power of two stays a power of two, and 1 stays 1. This keeps every octave
            // valid for NoiseLattice.
            spacing = spacing > 1 ? spacing / 2 : 1;
        }
    }

    public int Sample(int x, int z)
    {
        long sum = 0;
        for (int o = 0; o < _octaves.Length; o++)
        {
            sum += _octaves[o].Sample(x, z) * _amplitudes[o];
        }
        // With zero octaves _weight is 0 and this divides by zero.
        return (int)(sum / _weight);
    }
}

/// <summary>
/// One octave of smooth value noise, cached against the lattice cell the last
/// sample fell in.
/// </summary>
/// <remarks>
/// <para>
/// Consecutive samples in the same lattice cell reuse its four corner hashes
/// instead of hashing them again.
/// </para>
/// <para>
/// Power-of-two spacing turns <c>FloorDiv</c> into a shift and the interpolation
/// fraction into a mask.
/// </para>
/// </remarks>
internal sealed class NoiseLattice
{
    private readonly int _spacing;
    private readonly int _shift;
    private readonly ulong _seed;

    private bool _cached;
    private int _gx;
    private int _gz;
    private long _v00;
    private long _v10;
    private long _v01;
    private long _v11;

    public NoiseLattice(int spacing, ulong seed)
    {
        // The cap is 65536 because the fraction is shifted left by 16 - _shift. A larger spacing
        // would make that shift negative.
        if (spacing < 1 || spacing > 65536 || (spacing & (spacing - 1)) != 0)
        {
            throw new System.ArgumentOutOfRangeException(nameof(spacing), spacing, "The spacing must be a power of two.");
        }
        _spacing = spacing;
        _seed = seed;
        while ((1 << _shift) < spacing)
        {
            _shift++;
        }
    }

    /// <summary>
    /// Returns 0..<see cref="IntNoise.Max"/>, the same value
    /// <c>IntNoise.Value(x, z, spacing, seed)</c> would give for this octave.
    /// </summary>
    public int Sample(int x, int z)
    {
        // An arithmetic right shift floors negatives, which matches IntNoise.FloorDiv. -1 >> 6 is
        // -1.
        int gx = x >> _shift;
        int gz = z >> _shift;
        // _cached is needed because the fields start at cell (0, 0) with zero hashes. Without it,
        // the first sample in that cell would use those zeros.
        if (!_cached || gx != _gx || gz != _gz)
        {
            _gx = gx;
            _gz = gz;
            _v00 = IntNoise.Hash(gx, gz, _seed) >> 16;
            _v10 = IntNoise.Hash(gx + 1, gz, _seed) >> 16;
            _v01 = IntNoise.Hash(gx, gz + 1, _seed) >> 16;
            _v11 = IntNoise.Hash(gx + 1, gz + 1, _seed) >> 16;
            _cached = true;
        }
        // The mask gives the non-negative offset within the cell. Shifting by 16 - _shift scales
        // it to 16.16 exactly as the division in IntNoise.Value does. With spacing 64, offset 63
        // becomes 63 << 10 = 64512.
        long fx = IntNoise.Smooth(((long)(x & (_spacing - 1))) << (16 - _shift));
        long fz = IntNoise.Smooth(((long)(z & (_spacing - 1))) << (16 - _shift));

        long top = _v00 + ((_v10 - _v00) * fx >> 16);
        long bottom = _v01 + ((_v11 - _v01) * fx >> 16);
        return (int)(top + ((bottom - top) * fz >> 16));
    }
}
