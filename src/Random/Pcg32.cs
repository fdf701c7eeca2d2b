namespace FenraTix.Simulation.Random;

/// <summary>
/// PCG-XSH-RR, the one random stream the simulation may use (GDD 14.1).
/// Easy to checkpoint, and equal seeds give equal streams on every platform -
/// unlike the default generator of .NET 6, whose results have changed between
/// versions and would break replay (GDD 19.5).
/// </summary>
public sealed class Pcg32
{
    private const ulong Multiplier = 6_364_136_223_846_793_005UL;

    private readonly ulong _increment;
    private ulong _state;

    public Pcg32(ulong seed, ulong stream = 54)
    {
        // The increment must be odd for the generator to reach its full period.
        _increment = (stream << 1) | 1UL;
        _state = 0;
        // Seeding follows the standard PCG order: a step, the seed added, then another step, so
        // that nearby seeds separate.
        NextUInt();
        _state += seed;
        NextUInt();
    }

    public uint NextUInt()
    {
        var old = _state;
        _state = old * Multiplier + _increment;
        var xorShifted = (uint)(((old >> 18) ^ old) >> 27);
        var rotation = (int)(old >> 59);
        // Masking with 31 keeps the shift in range when the rotation is 0.
        return (xorShifted >> rotation) | (xorShifted << (-rotation & 31));
    }

    /// <summary>Uniform integer in [min, max). The tiny modulo bias is fine for gameplay (GDD 14.1).</summary>
    public int Range(int min, int max) => min + (int)(NextUInt() % (uint)(max - min));
}
