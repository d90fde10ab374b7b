namespace Renbelia.Calibration;

/// <summary>
/// A raw ECU / ROM image with typed access and an edit overlay.
/// The file is a plain byte array: <see cref="BaseAddress"/> maps file offsets into the ECU's
/// address space. All edits stay in memory until <see cref="Save"/>.
/// </summary>
public sealed class CalibrationImage
{
    private readonly byte[] _bytes;
    private readonly byte[] _original;

    public CalibrationImage(byte[] bytes, long baseAddress = 0, ByteOrder defaultByteOrder = ByteOrder.LittleEndian)
    {
        _bytes = bytes ?? throw new ArgumentNullException(nameof(bytes));
        // Snapshot taken before any edit; IsModified, ChangedOffsets and RevertAll all compare
        // against it. The caller's array itself becomes the edit buffer.
        _original = (byte[])bytes.Clone();
        BaseAddress = baseAddress;
        DefaultByteOrder = defaultByteOrder;
    }

    public static CalibrationImage Load(string path, long baseAddress = 0, ByteOrder defaultByteOrder = ByteOrder.LittleEndian) =>
        new(File.ReadAllBytes(path), baseAddress, defaultByteOrder) { SourcePath = path };

    /// <summary>Lowest address of the image (file offset 0 maps here).</summary>
    public long BaseAddress { get; }

    public ByteOrder DefaultByteOrder { get; set; }

    public int Length => _bytes.Length;
    /// <summary>
    /// Compares the whole image on each call, so cost grows with image length.
    /// </summary>
    public bool IsModified => !_bytes.AsSpan().SequenceEqual(_original);
    public string? SourcePath { get; set; }
    public ReadOnlySpan<byte> Span => _bytes;
    public ReadOnlySpan<byte> OriginalSpan => _original;

    // --- address plumbing ---------------------------------------------------------------

    public int OffsetOf(long address)
    {
        long idx = address - BaseAddress;
        // Returns -1 rather than throwing so callers can probe addresses; example: base 0x80000,
        // length 0x10000 accepts 0x80000 through 0x8FFFF.
        if (idx < 0 || idx >= _bytes.Length) return -1;
        return (int)idx;
    }

    private int RequireOffset(long address, int width)
    {
        int off = OffsetOf(address);
        // Checks the last byte of a multi-byte value too, so a 4-byte read at the final offset is
        // rejected instead of running past the end.
        if (off < 0 || off + width > _bytes.Length)
            throw new ArgumentOutOfRangeException(nameof(address),
                $"Address 0x{address:X} (+{width}B) is outside the image [0x{BaseAddress:X}, 0x{BaseAddress + _bytes.Length:X}).");
        return off;
    }

    // --- typed access (raw & physical) -------------------------------------------------

    public double ReadRaw(long address, ValueType type, ByteOrder? order = null)
    {
        int off = RequireOffset(address, type.Size());
        // A per-call byte order wins over DefaultByteOrder; null falls back to it.
        return type.ReadRaw(_bytes.AsSpan(off, type.Size()), order ?? DefaultByteOrder);
    }

    public void WriteRaw(long address, ValueType type, double raw, ByteOrder? order = null)
    {
        int off = RequireOffset(address, type.Size());
        type.WriteRaw(raw, _bytes.AsSpan(off, type.Size()), order ?? DefaultByteOrder);
    }

    public double ReadPhysical(long address, ValueType type, ValueConversion conversion, ByteOrder? order = null) =>
        conversion.RawToPhysical(ReadRaw(address, type, order));

    /// <summary>
    /// The physical value goes through PhysicalToRaw before the raw write, so any rounding or
    /// clamping of the raw value is decided by the value type's WriteRaw.
    /// </summary>
    public void WritePhysical(long address, ValueType type, ValueConversion conversion, double physical, ByteOrder? order = null) =>
        WriteRaw(address, type, conversion.PhysicalToRaw(physical), order);

    public byte ReadByte(long address) => _bytes[RequireOffset(address, 1)];
    public void WriteByte(long address, byte value) => _bytes[RequireOffset(address, 1)] = value;

    // --- file IO & edit overlay ---------------------------------------------------------

    /// <summary>Writes the current (edited) image to disk. The edit buffer is preserved.</summary>
    public void Save(string path) => File.WriteAllBytes(path, _bytes);

    /// <summary>Reverts every edit back to the originally loaded contents.</summary>
    public void RevertAll() => _original.AsSpan().CopyTo(_bytes);

    /// <summary>Enumerates the file offsets whose bytes differ from the originally loaded contents.</summary>
    public IEnumerable<int> ChangedOffsets()
    {
        for (int i = 0; i < _bytes.Length; i++)
            if (_bytes[i] != _original[i]) yield return i;
    }
}
