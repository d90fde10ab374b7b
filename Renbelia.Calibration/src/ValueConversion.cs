namespace Renbelia.Calibration;

/// <summary>Linear scaling: physical = raw · Factor + Offset.</summary>
public sealed record ValueConversion(
    double Factor,
    double Offset,
    string? Unit = null,
    string? Format = null)
{
    public double RawToPhysical(double raw) => raw * Factor + Offset;
    /// <summary>
    /// A zero factor maps every physical value to raw 0 instead of dividing by zero.
    /// </summary>
    public double PhysicalToRaw(double physical) => Factor != 0 ? (physical - Offset) / Factor : 0;

    /// <summary>Identity — raw equals physical (dimensionless tables such as curve multipliers).</summary>
    public static readonly ValueConversion Identity = new(1, 0);

    /// <summary>Folds a six-coefficient rational-function conversion down to the equivalent
    /// factor/offset form. Returns null when the quadratic terms (<paramref name="a"/>,
    /// <paramref name="d"/>, <paramref name="e"/>) are non-zero or <paramref name="b"/> is zero.
    /// </summary>
    public static ValueConversion? FromRatFunc(double a, double b, double c, double d, double e, double f,
        string? unit = null, string? format = null)
    {
        // With a, d, e zero the function reduces to (b·x + c)/f inverted; example: b=2, c=10, f=1
        // gives factor 0.5, offset -5.
        if (a != 0 || d != 0 || e != 0 || b == 0) return null; // curvature still present
        return new ValueConversion(f / b, -(c / b), unit, format);
    }

    public static ValueConversion FromLinear(double a, double b, string? unit = null, string? format = null) =>
        new(a, b, unit, format);
}
