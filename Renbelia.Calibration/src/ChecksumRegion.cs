namespace Renbelia.Calibration;

/// <summary>ECU checksum / CRC algorithms.</summary>
public enum ChecksumAlgorithm
{
    Sum16,
    Sum32,
    /// <summary>XOR of all 32-bit words.</summary>
    Xor32,
    Crc16Ccitt,
    Crc32,
}

/// <summary>
/// A region of the ROM covered by one checksum. Verification recomputes the algorithm over the
/// region and compares it with the value stored at <see cref="StoreAddress"/>; fixing writes the
/// recomputed value back.
/// </summary>
public sealed record ChecksumRegion
{
    public required string Name { get; init; }
    /// <summary>First byte covered (absolute address).</summary>
    public required long StartAddress { get; init; }
    /// <summary>Byte length covered.</summary>
    public required int Length { get; init; }
    public required ChecksumAlgorithm Algorithm { get; init; }
    /// <summary>Where the checksum value itself lives (absolute address).</summary>
    public required long StoreAddress { get; init; }
    /// <summary>Width of the stored checksum value.</summary>
    public required ValueType StoreType { get; init; }
    public ByteOrder ByteOrder { get; init; } = ByteOrder.LittleEndian;
    public bool ExcludeStore { get; init; } = true;
}

/// <summary>ECU checksum / CRC algorithms over a <see cref="CalibrationImage"/>.</summary>
public static class Checksum
{
    /// <summary>Computes the raw checksum for a region (without comparing or writing).</summary>
    public static ulong Compute(CalibrationImage image, ChecksumRegion region)
    {
        long start = region.StartAddress;
        long end = start + region.Length;
        long storeStart = region.StoreAddress;
        long storeEnd = storeStart + region.StoreType.Size();

        // With ExcludeStore, bytes of the stored checksum count as absent for the sums and Xor32
        // and as zero for the CRCs, so the result does not depend on the old stored value.
        bool InStore(long addr) => region.ExcludeStore && addr >= storeStart && addr < storeEnd;

        // Sums accumulate in 64 bits and are only masked here; example: bytes totalling 0x1_2345
        // give Sum16 0x2345.
        return region.Algorithm switch
        {
            ChecksumAlgorithm.Sum16 => SumBytes(image, start, end, InStore) & 0xFFFF,
            ChecksumAlgorithm.Sum32 => SumBytes(image, start, end, InStore) & 0xFFFFFFFFUL,
            ChecksumAlgorithm.Xor32 => Xor32Words(image, start, end, region.ByteOrder, InStore),
            ChecksumAlgorithm.Crc16Ccitt => Crc16Ccitt(image, start, end, InStore),
            ChecksumAlgorithm.Crc32 => Crc32(image, start, end, InStore),
            _ => throw new ArgumentOutOfRangeException(nameof(region), region.Algorithm, null),
        };
    }

    public static ulong ReadStored(CalibrationImage image, ChecksumRegion region) =>
        (ulong)(long)image.ReadRaw(region.StoreAddress, region.StoreType, region.ByteOrder);

    public static bool Verify(CalibrationImage image, ChecksumRegion region) =>
        Compute(image, region) == ReadStored(image, region);

    /// <summary>Writes the recomputed checksum back into the image (the "fix" half of the tool).</summary>
    public static ulong Apply(CalibrationImage image, ChecksumRegion region)
    {
        // Compute runs before the write; with ExcludeStore off, a store inside the region changes
        // the region after the write, so Verify may fail straight after Apply.
        ulong value = Compute(image, region);
        image.WriteRaw(region.StoreAddress, region.StoreType, value, region.ByteOrder);
        return value;
    }

    private static ulong SumBytes(CalibrationImage image, long start, long end, Func<long, bool> inStore)
    {
        ulong sum = 0;
        for (long a = start; a < end; a++)
            if (!inStore(a)) sum += image.ReadByte(a);
        return sum;
    }

    private static ulong Xor32Words(CalibrationImage image, long start, long end, ByteOrder order, Func<long, bool> inStore)
    {
        uint xor = 0;
        // Only whole 4-byte words are XORed; trailing bytes when Length is not a multiple of 4 are
        // ignored. A word is skipped when any of its bytes lies in the store.
        for (long a = start; a + 4 <= end; a += 4)
            if (!inStore(a) && !inStore(a + 1) && !inStore(a + 2) && !inStore(a + 3)) xor ^= (uint)(long)image.ReadRaw(a, ValueType.ULong, order);
        return xor;
    }

    private static ulong Crc16Ccitt(CalibrationImage image, long start, long end, Func<long, bool> inStore)
    {
        // Initial value 0xFFFF, polynomial 0x1021, MSB-first with no final XOR.
        ushort crc = 0xFFFF;
        for (long a = start; a < end; a++)
        {
            byte b = inStore(a) ? (byte)0 : image.ReadByte(a);
            crc ^= (ushort)(b << 8);
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }

    private static ulong Crc32(CalibrationImage image, long start, long end, Func<long, bool> inStore)
    {
        // Reflected polynomial 0xEDB88320 with initial and final inversion.
        uint crc = 0xFFFFFFFFu;
        for (long a = start; a < end; a++)
        {
            byte b = inStore(a) ? (byte)0 : image.ReadByte(a);
            crc = (crc ^ b);
            for (int i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return crc ^ 0xFFFFFFFFu;
    }
}
