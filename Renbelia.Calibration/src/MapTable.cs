namespace Renbelia.Calibration;

/// <summary>
/// A decoded, physical-value view of one calibration map read from (or writable to) a
/// <see cref="CalibrationImage"/>. Cells are stored row-major: <c>Values[row, col]</c> with
/// row ↔ Y axis, col ↔ X axis. Scalars render as 1×1.
/// </summary>
public sealed class MapTable
{
    private readonly CalibrationImage _image;

    private MapTable(CalibrationImage image, MapDefinition definition)
    {
        _image = image;
        Definition = definition;
        // Checked before reading axes, so a malformed definition throws before any image access.
        definition.Validate();

        // Without an axis, labels are just the indices 0..n-1.
        ColumnLabels = definition.XAxis?.Read(image) ?? SingleLabel(definition.Columns);
        RowLabels = definition.YAxis?.Read(image) ?? SingleLabel(definition.Rows);

        Values = new double[Rows, Columns];
        for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
                Values[r, c] = image.ReadPhysical(definition.CellAddress(r, c), definition.ValueType,
                    definition.Conversion, definition.ByteOrder);
    }

    private static double[] SingleLabel(int count)
    {
        var result = new double[count];
        for (int i = 0; i < count; i++) result[i] = i;
        return result;
    }

    public static MapTable Read(CalibrationImage image, MapDefinition definition) => new(image, definition);

    public MapDefinition Definition { get; }
    public double[] ColumnLabels { get; }
    public double[] RowLabels { get; }
    public double[,] Values { get; }

    public int Rows => Definition.Rows;
    public int Columns => Definition.Columns;

    /// <summary>Writes a physical value back into the image (the tuning edit). Returns the value actually stored.</summary>
    public double SetValue(int row, int col, double physical)
    {
        long addr = Definition.CellAddress(row, col);
        _image.WritePhysical(addr, Definition.ValueType, Definition.Conversion, physical, Definition.ByteOrder);
        // Reads back after writing so Values holds what the cell type could store, not the
        // requested value.
        double stored = _image.ReadPhysical(addr, Definition.ValueType, Definition.Conversion, Definition.ByteOrder);
        Values[row, col] = stored;
        return stored;
    }

    /// <summary>Applies a function to a cell range — e.g. "+5 %" or "+0.5 ms advance" over the op region.</summary>
    public void Adjust(int rowStart, int rowEnd, int colStart, int colEnd, Func<double, double> transform)
    {
        // Bounds are inclusive on both ends, and each cell transforms its already stored value.
        for (int r = rowStart; r <= rowEnd; r++)
            for (int c = colStart; c <= colEnd; c++)
                SetValue(r, c, transform(Values[r, c]));
    }

    /// <summary>
    /// An empty table gives +Infinity for Min and -Infinity for Max.
    /// </summary>
    public double Min { get { double m = double.PositiveInfinity; foreach (var v in Values) m = Math.Min(m, v); return m; } }
    public double Max { get { double m = double.NegativeInfinity; foreach (var v in Values) m = Math.Max(m, v); return m; } }
}
