using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Renbelia.Desktop.Converters;

/// <summary>
/// Bool → either of two brushes. The ConverterParameter is "TrueHex|FalseHex"; when the
/// parameter is missing the converter uses "#3FE0CE|#5A6A7A".
/// </summary>
public sealed class BoolToBrushConverter : IValueConverter
{
    public static readonly BoolToBrushConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        bool b = value is bool bb && bb;
        // A parameter with no '|' yields one part, used for both true and false.
        string[] parts = (parameter as string ?? "#3FE0CE|#5A6A7A").Split('|');
        // parts[^1] takes the last segment, so extra segments after the second are ignored.
        string hex = b ? parts[0] : parts[^1];
        // Color.Parse throws on an unparsable hex string, so a bad parameter fails at bind time.
        return new SolidColorBrush(Color.Parse(hex));
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
