/*
 * Maps each log entry type to its Avalonia styling: a primary brush, a secondary brush and a
 * vector icon. Down and Error share both color strings and differ only in their icon. Each method
 * builds a new object on every call and parses its string each time. Any value outside the four
 * listed members throws ArgumentOutOfRangeException, which names the parameter and carries the bad
 * value.
 */
using Avalonia.Media;
using System;

namespace SSLVPNFrontend.Models;

internal static class SslVpnLogTypeExtensions
{
    /// <summary>
    /// Builds a SolidColorBrush from a #RRGGBB string at opacity 1, so the color is fully opaque.
    /// Because a new brush is returned each time, a caller that changes one does not affect any
    /// other caller.
    /// </summary>
    public static SolidColorBrush GetPrimaryColor(this SslVpnLogType type)
    {
        // The discard arm catches integers cast to SslVpnLogType that name no member, so a bad
        // value fails here rather than drawing with a default color.
        return type switch
        {
            SslVpnLogType.Up => new SolidColorBrush(Color.Parse("#00B15C"), 1),
            SslVpnLogType.Stopped => new SolidColorBrush(Color.Parse("#FFCD1D"), 1),
            SslVpnLogType.Down => new SolidColorBrush(Color.Parse("#FF2C2C"), 1),
            SslVpnLogType.Error => new SolidColorBrush(Color.Parse("#FF2C2C"), 1),

            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }

    /// <summary>
    /// Same type-to-brush mapping as GetPrimaryColor, with a second color string for each type and
    /// again at opacity 1; keep the two switches in step when adding a type.
    /// </summary>
    public static SolidColorBrush GetSecondaryColor(this SslVpnLogType type)
    {
        return type switch
        {
            SslVpnLogType.Up => new SolidColorBrush(Color.Parse("#EEFFF7"), 1),
            SslVpnLogType.Stopped => new SolidColorBrush(Color.Parse("#FFFAEB"), 1),
            SslVpnLogType.Down => new SolidColorBrush(Color.Parse("#FFF6F6"), 1),
            SslVpnLogType.Error => new SolidColorBrush(Color.Parse("#FFF6F6"), 1),

            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }

    /// <summary>
    /// Geometry.Parse reads SVG-style path data made of move, cubic curve, line, horizontal,
    /// vertical and close commands, and returns a new geometry on each call.
    /// </summary>
    public static Geometry GetIcon(this SslVpnLogType type)
    {
        // Adding a member to SslVpnLogType needs a matching arm here and in both color methods;
        // otherwise the new type throws in whichever method lacks it.
        return type switch
        {
            SslVpnLogType.Up => Geometry.Parse("M15.75 8.5C15.75 12.7812 12.25 16.25 8 16.25C3.71875 16.25 0.25 12.7812 0.25 8.5C0.25 4.25 3.71875 0.75 8 0.75C12.25 0.75 15.75 4.25 15.75 8.5ZM7.09375 12.625L12.8438 6.875C13.0312 6.6875 13.0312 6.34375 12.8438 6.15625L12.125 5.46875C11.9375 5.25 11.625 5.25 11.4375 5.46875L6.75 10.1562L4.53125 7.96875C4.34375 7.75 4.03125 7.75 3.84375 7.96875L3.125 8.65625C2.9375 8.84375 2.9375 9.1875 3.125 9.375L6.375 12.625C6.5625 12.8125 6.90625 12.8125 7.09375 12.625Z"),
            SslVpnLogType.Stopped => Geometry.Parse("M8 0.75C12.2812 0.75 15.75 4.21875 15.75 8.5C15.75 12.7812 12.2812 16.25 8 16.25C3.71875 16.25 0.25 12.7812 0.25 8.5C0.25 4.21875 3.71875 0.75 8 0.75ZM11 11V6C11 5.75 10.75 5.5 10.5 5.5H5.5C5.21875 5.5 5 5.75 5 6V11C5 11.2812 5.21875 11.5 5.5 11.5H10.5C10.75 11.5 11 11.2812 11 11Z"),
            SslVpnLogType.Down => Geometry.Parse("M15.75 8.5C15.75 12.7812 12.2812 16.25 8 16.25C3.71875 16.25 0.25 12.7812 0.25 8.5C0.25 4.21875 3.71875 0.75 8 0.75C12.2812 0.75 15.75 4.21875 15.75 8.5ZM6.625 4.875V8.5H4.40625C4.0625 8.5 3.90625 8.90625 4.125 9.15625L7.71875 12.7188C7.875 12.875 8.09375 12.875 8.25 12.7188L11.8438 9.15625C12.0625 8.90625 11.9062 8.5 11.5625 8.5H9.375V4.875C9.375 4.6875 9.1875 4.5 9 4.5H7C6.78125 4.5 6.625 4.6875 6.625 4.875Z"),
            SslVpnLogType.Error => Geometry.Parse("M8 0.75C12.2812 0.75 15.75 4.21875 15.75 8.5C15.75 12.7812 12.2812 16.25 8 16.25C3.71875 16.25 0.25 12.7812 0.25 8.5C0.25 4.21875 3.71875 0.75 8 0.75ZM11.7812 10.5625L9.75 8.5L11.7812 6.46875C11.9375 6.34375 11.9375 6.09375 11.7812 5.9375L10.5625 4.71875C10.4062 4.5625 10.1562 4.5625 10.0312 4.71875L8 6.75L5.96875 4.71875C5.8125 4.5625 5.5625 4.5625 5.4375 4.71875L4.1875 5.9375C4.03125 6.09375 4.03125 6.34375 4.1875 6.46875L6.25 8.5L4.1875 10.5312C4.03125 10.6875 4.03125 10.9375 4.1875 11.0625L5.40625 12.3125C5.5625 12.4688 5.8125 12.4688 5.9375 12.3125L8 10.25L10.0312 12.3125C10.1562 12.4688 10.4062 12.4688 10.5625 12.3125L11.7812 11.0938C11.9375 10.9375 11.9375 10.6875 11.7812 10.5625Z"),

            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }
}
