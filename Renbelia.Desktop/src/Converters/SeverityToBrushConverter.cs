/*
 * Maps a FaultSeverity binding value to one of three brushes, created once and shared across
 * calls. Critical and Warning each get their own tint, and anything else falls back to the Info
 * brush, including null or a value of some other type.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Renbelia.Desktop.Services;

namespace Renbelia.Desktop.Converters;

/// <summary>Fault severity → signal-light tint (red / amber / blue).</summary>
public sealed class SeverityToBrushConverter : IValueConverter
{
    public static readonly SeverityToBrushConverter Instance = new();

    private static readonly IBrush Critical = new SolidColorBrush(Color.FromRgb(0xE5, 0x3E, 0x3E));
    private static readonly IBrush Warning = new SolidColorBrush(Color.FromRgb(0xE6, 0xA1, 0x23));
    private static readonly IBrush Info = new SolidColorBrush(Color.FromRgb(0x5B, 0xA3, 0xD0));

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null or non-FaultSeverity value is treated as Info rather than failing the binding.
        var severity = value is FaultSeverity s ? s : FaultSeverity.Info;
        return severity switch
        {
            FaultSeverity.Critical => Critical,
            FaultSeverity.Warning => Warning,
            _ => Info,
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
