namespace FenraTix.Simulation;

/// <summary>
/// Small deterministic hash helpers for tests and save comparisons. These
/// hashes should never become part of simulation decisions.
/// </summary>
public static class StateHasher
{
    private const uint Polynomial = 0xEDB88320; // reflected CRC-32 polynomial

    /// <summary>
    /// Computes an IEEE CRC-32 checksum over the first <paramref name="count"/>
    /// bytes of <paramref name="data"/>.
    /// </summary>
    public static uint Crc32(byte[] data, int count)
    {
        // CRC-32 starts from all ones and is inverted at the end. count must not exceed
        // data.Length, or indexing throws.
        uint crc = 0xFFFFFFFF;
        for (int i = 0; i < count; i++)
        {
            crc ^= data[i];
            for (int j = 0; j < 8; j++)
            {
                // Bits are consumed low bit first, which is why the reflected polynomial is used
                // and the shift goes right.
                crc = (crc & 1) != 0 ? (crc >> 1) ^ Polynomial : crc >> 1;
            }
        }
        return ~crc;
    }
}
