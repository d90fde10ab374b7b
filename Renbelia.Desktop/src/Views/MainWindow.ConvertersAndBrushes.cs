/*
 * Value converters for one-way Avalonia bindings turn view-model values (severity text, fractions,
 * flags, coolant temperatures, resource keys) into brushes, booleans or application resources. The
 * static Brushes class supplies every brush the converters return. Most of its brushes are parsed
 * once, when the class is first used, from Tokens colour strings; a few use fixed hex literals.
 * Heat mixes three token brushes into a continuous gradient. Every ConvertBack throws
 * NotSupportedException, so none of these converters can write back to the source.
 */
namespace Renbelia.Desktop.Views;

using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Renbelia.Desktop.ViewModels;

public partial class MainWindow : Window
{
}

/// <summary>Maps a DTC's fault-severity text to a urgency-graded status brush.</summary>
public sealed class SeverityToBrushConverter : IValueConverter
{
  /// <summary>
  /// The match is exact and case-sensitive on ToString(), so null, lowercase or unknown text falls
  /// to Info. INFORMATIONAL maps to Ok, not to Info.
  /// </summary>
  public object? Convert(
    object? value,
    Type targetType,
    object? parameter,
    CultureInfo culture) =>
    value?.ToString() switch
    {
      "CRITICAL" => Brushes.Crit,
      "WARNING" => Brushes.Warn,
      "INFORMATIONAL" => Brushes.Ok,
      _ => Brushes.Info,
    };

  public object? ConvertBack(
    object? value,
    Type targetType,
    object? parameter,
    CultureInfo culture) =>
    throw new NotSupportedException();
}

/// <summary>True when the value is a non-empty string/collection.</summary>
public sealed class NonEmptyToBool : IValueConverter
{
	/// <summary>
	/// The converter holds no state, so this one instance can serve every binding.
	/// </summary>
	public static readonly NonEmptyToBool Instance = new();

	/// <summary>
	/// Strings and ICollection values are judged by their count. Any other non-null value counts as
	/// true, including an empty sequence that does not implement ICollection, and null gives false.
	/// </summary>
	public object Convert(
		object? value,
		Type targetType,
		object? parameter,
		CultureInfo culture) => value is string s ? s.Length > 0 : value is System.Collections.ICollection col ? col.Count > 0 : value is not null;
	public object ConvertBack(
		object? value,
		Type targetType,
		object? parameter,
		CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Looks up the application resource a key names: a NavigationItem's Icon to its geometry.</summary>
public sealed class ResourceKeyConverter : IValueConverter
{
	/// <summary>
	/// Application.Current is dereferenced with the null-forgiving operator, so this needs a
	/// running application. A non-string value, or a key with no matching resource, yields null.
	/// </summary>
	public object? Convert(
		object? value,
		Type targetType,
		object? parameter,
		CultureInfo culture) => value is string key && Application.Current!.TryGetResource(key, null, out var resource) ? resource : null;
	public object? ConvertBack(
		object? value,
		Type targetType,
		object? parameter,
		CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Maps an interlock fraction (0 = clear, 1 = asserted) to a gauge brush.</summary>
public sealed class InterlockToBrushConverter : IValueConverter
{
	/// <summary>
	/// The order of the cases matters: 1.0 or more gives Ok, a partial value such as 0.4 gives
	/// Crit, and 0, negatives and NaN fall to InfoBrush. Only a boxed double matches, so an int or
	/// a float also gives InfoBrush.
	/// </summary>
	public object? Convert(
		object? value,
		Type targetType,
		object? parameter,
		CultureInfo culture) => value is double d
		? d switch { >= 1.0 => Brushes.Ok, > 0 => Brushes.Crit, _ => Brushes.InfoBrush }
		: Brushes.InfoBrush;
	public object? ConvertBack(
		object? value,
		Type targetType,
		object? parameter,
		CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Maps a flag or a positive fraction to a gauge/overlay background brush.</summary>
public sealed class BoolToBrushConverter : IValueConverter
{
	/// <summary>
	/// A double counts as true only when it is positive, so 0.0, negatives and NaN give BoolFalse.
	/// Null and any other type also give BoolFalse.
	/// </summary>
	public object? Convert(
		object? value,
		Type targetType,
		object? parameter,
		CultureInfo culture) => value switch
		{
			bool b => b ? Brushes.BoolTrue : Brushes.BoolFalse,
			double d => d > 0 ? Brushes.BoolTrue : Brushes.BoolFalse,
			_ => Brushes.BoolFalse
		};
	public object? ConvertBack(
		object? value,
		Type targetType,
		object? parameter,
		CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Coolant-temperature → heat brush (cool→ok, hot→crit).</summary>
public sealed class HeatToBrushConverter : IValueConverter
{
	/// <summary>
	/// This maps 60 to 0 and 130 to 1, clamping anything outside that range. For example, 95 gives
	/// (95-60)/70 = 0.5, which is exactly Info, and 112.5 gives 0.75, which is halfway from Info to
	/// Crit.
	/// </summary>
	public object? Convert(
		object? value,
		Type targetType,
		object? parameter,
		CultureInfo culture) =>
		value is double d
		? Brushes.Heat(Math.Clamp((d - 60) / 70, 0, 1))
		: Brushes.InfoBrush;
	public object? ConvertBack(
		object? value,
		Type targetType,
		object? parameter,
		CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// The shell's brushes. Most resolve through <see cref="Tokens"/>; the names are the token keys.
/// </summary>
public static class Brushes
{
	/// <summary>
	/// These fields initialize in textual order on the first use of Brushes. If any Tokens value is
	/// not a colour string that Color.Parse accepts, the type initializer fails and no brush in the
	/// class is usable.
	/// </summary>
	public static readonly IBrush Void = FromHex(
		Tokens.Color("void"));
	public static readonly IBrush Veil = FromHex(
		Tokens.Color("veil"));
	public static readonly IBrush GlassFill = FromHex(
		Tokens.Color("glass.fill"));
	public static readonly IBrush GlassFillStrong = FromHex(
		Tokens.Color("glass.fillStrong"));
	public static readonly IBrush GlassBorder = FromHex(
		Tokens.Color("glass.border"));
	public static readonly IBrush GlassBorderHi = FromHex(
		Tokens.Color("glass.borderHi"));
	public static readonly IBrush Ink = FromHex(
		Tokens.Color("ink"));
	public static readonly IBrush Ok = FromHex(
		Tokens.Color("ok"));
	public static readonly IBrush Warn = FromHex(
		Tokens.Color("warn"));
	public static readonly IBrush Crit = FromHex(
		Tokens.Color("crit"));
	public static readonly IBrush Info = FromHex(
		Tokens.Color("info"));
	public static readonly IBrush TextHi = FromHex(
		Tokens.Color("text.hi"));
	public static readonly IBrush TextMid = FromHex(
		Tokens.Color("text.mid"));
	public static readonly IBrush TextLo = FromHex(
		Tokens.Color("text.lo"));

	// Surface ladder and wordmark accent.
	public static readonly IBrush AccentCyanBrush = FromHex(
		Tokens.Color("accent.cyan"));
	public static readonly IBrush AccentCyanDarkBrush = FromHex(
		Tokens.Color("accent.cyanDark"));
	public static readonly IBrush SurfaceBaseBrush = FromHex(
		Tokens.Color("surface.base"));
	public static readonly IBrush SurfaceTileBrush = FromHex(
		Tokens.Color("surface.tile"));
	public static readonly IBrush SurfaceRailBrush = FromHex(
		Tokens.Color("surface.rail"));
	public static readonly IBrush BorderDimBrush = FromHex(
		Tokens.Color("border.dim"));
	public static readonly IBrush BorderStrongBrush = FromHex(
		Tokens.Color("border.strong"));

	// Gauge fill/track colours; fixed values, not token keys.
	public static readonly IBrush InfoBrush = FromHex("#FF3E9BFF");
	/// <summary>
	/// GaugeTrackBrush and BoolFalse use the same colour but are separate brush instances.
	/// </summary>
	public static readonly IBrush GaugeTrackBrush = FromHex("#FF151E2E");
	public static readonly IBrush BoolTrue = FromHex("#FF35ED6F");
	public static readonly IBrush BoolFalse = FromHex("#FF151E2E");

	/// <summary>Maps a 0..1 coolant fraction, cold(60°C)→hot(130°C), across ok→info→crit.</summary>
	public static IBrush Heat(double t) => t switch
	{
		<= 0.5 => Blend(Ok, Info, t / 0.5),
		_ => Blend(Info, Crit, (t - 0.5) / 0.5),
	};

	/// <summary>
	/// The brushes are immutable, so one static instance can back every control that binds it.
	/// </summary>
	static IBrush FromHex(string hex) => new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.Parse(hex));

	/// <summary>Linear mix of two solid brushes.</summary>
	static IBrush Blend(IBrush from, IBrush to, double t)
	{
		// The casts require solid-colour brushes. Heat only passes Ok, Info and Crit, which
		// FromHex built as solid brushes.
		var c1 = ((ISolidColorBrush)from).Color;
		var c2 = ((ISolidColorBrush)to).Color;
		// Each channel, alpha included, is mixed on its own. For example, a channel going from 0
		// to 200 at t = 0.25 gives 50.
		var c = Color.FromArgb((byte)Lerp(c1.A, c2.A, t), (byte)Lerp(c1.R, c2.R, t), (byte)Lerp(c1.G, c2.G, t), (byte)Lerp(c1.B, c2.B, t));
		return new Avalonia.Media.Immutable.ImmutableSolidColorBrush(c);
	}

	/// <summary>
	/// Math.Round uses round-half-to-even by default, so 2.5 becomes 2. When t is between 0 and 1
	/// the result stays between a and b, so the byte casts in Blend do not wrap.
	/// </summary>
	static int Lerp(byte a, byte b, double t) => (int)Math.Round(a + (b - a) * t);
}
