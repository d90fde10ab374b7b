using System.Globalization;
using Avalonia.Data.Converters;

namespace Renbelia.Desktop.Converters;

/// <summary>"Has content" bool for a string — drives "show row only when there's text" bindings.</summary>
public sealed class NonEmptyStringConverter : IValueConverter
{
    public static readonly NonEmptyStringConverter Instance = new();

    /// <summary>
    /// Whitespace-only text counts as empty, so a row holding only spaces stays hidden.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string s && !string.IsNullOrWhiteSpace(s);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
