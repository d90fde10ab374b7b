using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Renbelia.Desktop.Converters;

/// <summary>
/// Double [0.0–1.0] → semi-transparent fill SolidColorBrush for a coverage heatmap cell.
/// Three-stop gradient: steel-blue (cold) → seafoam (warm) → coral (hot). Target ~40%
/// alpha so the cell's text shows through. Non-double or NaN input maps to the midpoint.
/// </summary>
public sealed class HeatToBrushConverter : IValueConverter
{
    public static readonly HeatToBrushConverter Instance = new();

    /// <summary>
    /// 0x66 is 102 of 255, about 40% opacity.
    /// </summary>
    private const byte FillAlpha = 0x66;

    // Steel-blue → seafoam → coral.
    private static readonly (byte R, byte G, byte B) Cold = (0x2B, 0x5C, 0xB0);
    private static readonly (byte R, byte G, byte B) Mid = (0x2E, 0x9E, 0x6B);
    private static readonly (byte R, byte G, byte B) Hot = (0xD8, 0x51, 0x3A);

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Values outside 0–1 are clamped, so 1.7 colours like 1.0; NaN and non-doubles get 0.5,
        // which is exactly Mid.
        double ratio = value is double d && !double.IsNaN(d) ? Math.Clamp(d, 0.0, 1.0) : 0.5;
        (byte r, byte g, byte b) = ratio < 0.5
            ? Lerp(Cold, Mid, ratio * 2.0)
            : Lerp(Mid, Hot, (ratio - 0.5) * 2.0);
        // A new brush is made on each call because the colour varies continuously.
        return new SolidColorBrush(Color.FromArgb(FillAlpha, r, g, b));
    }

    /// <summary>
    /// The cast truncates toward zero; t stays within 0–1, so results stay inside byte range.
    /// Example: ratio 0.25 gives t 0.5 and red 0x2B + (0x2E−0x2B)·0.5 = 44.5, stored as 44.
    /// </summary>
    private static (byte r, byte g, byte b) Lerp((byte R, byte G, byte B) a, (byte R, byte G, byte B) b, double t) =>
        ((byte)(a.R + (b.R - a.R) * t),
         (byte)(a.G + (b.G - a.G) * t),
         (byte)(a.B + (b.B - a.B) * t));

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
