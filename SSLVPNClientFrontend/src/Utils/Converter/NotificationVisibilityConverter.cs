/*
 * Returns true for any string except "BYPASS" and false for null or non-string values.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace SSLVPNClientFrontend.Utils.Converter;

public class NotificationVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is string and not "BYPASS";
    }

    /// <summary>
    /// Conversion back is unsupported, so use this converter only in one-way bindings.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
