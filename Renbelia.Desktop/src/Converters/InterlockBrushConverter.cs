using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Renbelia.Desktop.Converters;

/// <summary>
/// Requirement status → brush: cyan when satisfied, amber when unknown, red otherwise.
/// Reads the <c>Satisfied</c> and <c>Unknown</c> bools via reflection so the converter
/// doesn't reference the status type directly.
/// </summary>
public sealed class InterlockBrushConverter : IValueConverter
{
    public static readonly InterlockBrushConverter Instance = new();

    private static readonly IBrush Ok = new SolidColorBrush(Color.FromRgb(0x3F, 0xE0, 0xCE));   // cyan
    private static readonly IBrush Unknown = new SolidColorBrush(Color.FromRgb(0xE6, 0xA1, 0x23)); // amber
    private static readonly IBrush Fail = new SolidColorBrush(Color.FromRgb(0xE5, 0x3E, 0x3E));   // red

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A missing property reads as false.
        bool satisfied = GetBool(value, "Satisfied");
        // Null input or an object without these bool properties reads as false on both, so it
        // shows red.
        bool isUnknown = GetBool(value, "Unknown");
        // Satisfied is checked first, so an object with both flags true shows cyan, not amber.
        if (satisfied) return Ok;
        return isUnknown ? Unknown : Fail;
    }

    private static bool GetBool(object? obj, string prop)
    {
        // Only public instance properties are found; a property of type bool? that holds true
        // still unboxes as bool and counts.
        var v = obj?.GetType().GetProperty(prop)?.GetValue(obj);
        return v is bool b && b;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
