namespace Renbelia.Calibration;

/// <summary>The three classes of calibration table the ECU holds.</summary>
public enum MapKind
{
    /// <summary>Single value, no axes.</summary>
    Scalar,
    /// <summary>One axis (usually a single row).</summary>
    Curve,
    /// <summary>Two axes: a rows × columns matrix.</summary>
    Map,
}

/// <summary>
/// Storage order of a <see cref="MapDefinition"/>'s cells: how the rows × columns matrix is laid
/// out in memory. Columns are always the X axis, rows the Y axis.
/// </summary>
public enum MapLayout
{
    /// <summary>Row-major (C order): cell (row r, col c) at index <c>r·Columns + c</c>.</summary>
    RowMajor,
    /// <summary>Column-major (Fortran order): cell (row r, col c) at index <c>c·Rows + r</c>.</summary>
    ColumnMajor,
}

/// <summary>
/// Metadata for one calibration map: where it lives in the ROM, how its cells encode values,
/// and how it is laid out (axes).
/// </summary>
public sealed class MapDefinition
{
    public MapDefinition() { }
    public required string Name { get; init; }
    /// <summary>Free-form group label, e.g. "Air", "Fuel", "Ignition", "Misc".</summary>
    public string? Category { get; init; }
    public string? Comment { get; init; }

    public required MapKind Kind { get; init; }
    /// <summary>Absolute address of cell (0,0).</summary>
    public required long Address { get; init; }
    public required ValueType ValueType { get; init; }
    public ValueConversion Conversion { get; init; } = ValueConversion.Identity;
    public ByteOrder? ByteOrder { get; init; }
    /// <summary>Layout of the cell grid in memory (see <see cref="MapLayout"/>).</summary>
    public MapLayout Layout { get; init; } = MapLayout.RowMajor;

    /// <summary>Unit label for the cell values (axes carry their own).</summary>
    public string? Unit { get; init; }
    /// <summary>Suggested display range — lets the UI colour cells consistently.</summary>
    public double? DisplayMin { get; init; }
    public double? DisplayMax { get; init; }

    /// <summary>X axis (curve values for <see cref="MapKind.Curve"/>, columns for <see cref="MapKind.Map"/>).</summary>
    public MapAxis? XAxis { get; init; }
    /// <summary>Y axis — rows. Only for <see cref="MapKind.Map"/>.</summary>
    public MapAxis? YAxis { get; init; }

    /// <summary>Columns of the cell grid — the X axis of a <see cref="MapKind.Map"/> / <see cref="MapKind.Curve"/> (1 for scalars).</summary>
    public int Columns => Kind switch
    {
        MapKind.Scalar => 1,
        _ => XAxis?.Count ?? 1,
    };
    /// <summary>Rows of the cell grid — the Y axis of a <see cref="MapKind.Map"/>, 1 otherwise.</summary>
    public int Rows => Kind == MapKind.Map ? (YAxis?.Count ?? 1) : 1;
    public int CellCount => Rows * Columns;
    /// <summary>Size in bytes of the cell grid on disk (cell type only, axes excluded).</summary>
    public int ByteSize => CellCount * ValueType.Size();

    /// <summary>Address of cell (row,col) — maps/curves only; scalars are their own address.</summary>
    public long CellAddress(int row, int col)
    {
        // No bounds check on row or column; out-of-range indices give addresses in neighbouring
        // data. Example: 16×16 UWord row-major, cell (1,2) is at Address + 36.
        int index = Layout == MapLayout.RowMajor ? row * Columns + col : col * Rows + row;
        return Address + (long)index * ValueType.Size();
    }

    public void Validate()
    {
        // Only axis presence is checked; Count and address range are not, so an invalid size fails
        // later at image access.
        if (Kind == MapKind.Scalar && (XAxis != null || YAxis != null))
            throw new InvalidOperationException($"Map '{Name}' is Scalar but has axes.");
        if (Kind == MapKind.Curve && XAxis == null)
            throw new InvalidOperationException($"Curve '{Name}' has no X axis.");
        if (Kind == MapKind.Map && (XAxis == null || YAxis == null))
            throw new InvalidOperationException($"Map '{Name}' needs both X and Y axes.");
    }
}
