/*
 * Multi-binding converter that returns true when the first value is the string "BYPASS" or the
 * second is a nonzero int.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace SSLVPNClientFrontend.Utils.Converter;

public class ContentVisibilityConverter : IMultiValueConverter
{
    public object Convert(System.Collections.Generic.IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Fewer than two values, or values of the wrong type, yield false.
        if (values.Count < 2 || values[0] is not string state || values[1] is not int number)
            return false;

        return state == "BYPASS" || number != 0;
    }
}
