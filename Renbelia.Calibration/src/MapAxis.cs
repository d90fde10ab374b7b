namespace Renbelia.Calibration;

/// <summary>
/// One axis of a map: either read from the ROM (an in-image table, e.g. load in mg/stroke) or a
/// fixed value list.
/// </summary>
public sealed class MapAxis
{
    public MapAxis() { }
    public required string Name { get; init; }
    public string? Unit { get; init; }
    /// <summary>Number of axis points (== map columns for X, rows for Y).</summary>
    public required int Count { get; init; }

    // In-ROM source: unused for fixed axes.
    public long Address { get; init; }
    public ValueType ValueType { get; init; } = ValueType.UWord;
    public ValueConversion Conversion { get; init; } = ValueConversion.Identity;
    public ByteOrder? ByteOrder { get; init; }

    /// <summary>If set, the axis is not read from the ROM; these values are used directly.</summary>
    public IReadOnlyList<double>? FixedValues { get; init; }

    /// <summary>
    /// A non-null FixedValues makes the axis fixed even when Address is also set.
    /// </summary>
    public bool IsFixed => FixedValues != null;

    public static MapAxis Fixed(string name, IReadOnlyList<double> values, string? unit = null) =>
        new() { Name = name, Unit = unit, Count = values.Count, FixedValues = values };

    public double[] Read(CalibrationImage image)
    {
        // Returns a copy, so editing the result never alters FixedValues.
        if (FixedValues != null) return FixedValues.ToArray();
        var result = new double[Count];
        int size = ValueType.Size();
        for (int i = 0; i < Count; i++)
            result[i] = image.ReadPhysical(Address + i * size, ValueType, Conversion, ByteOrder);
        return result;
    }
}
