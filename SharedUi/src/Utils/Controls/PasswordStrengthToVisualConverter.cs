/*
 * Converts an int strength level into a bool for bindings, testing it against a parameter: a
 * "min-max" range string, or a minimum as a string or int. A non-int value or unusable parameter
 * gives false.
 */
using System;
using System.Globalization;

using Avalonia.Data.Converters;

namespace SharedUi.Utils.Controls;

internal class PasswordStrengthToVisualConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not int level)
        {
            return false;
        }

        if (parameter is string str)
        {
            // Any hyphen means a range, so "-1" splits into an empty part, fails parsing and ends
            // as false.
            if (str.Contains('-'))
            {
                string[] parts = str.Split('-');
                if (parts.Length == 2
                    && int.TryParse(parts[0], out int minLevel)
                    && int.TryParse(parts[1], out int maxLevel))
                {
                    // Both ends are inclusive, so "2-4" is true for 2, 3 and 4.
                    return level >= minLevel && level <= maxLevel;
                }
            }
            else if (int.TryParse(str, out int requiredLevel))
            {
                return level >= requiredLevel;
            }
        }

        if (parameter is int minimumLevel)
        {
            return level >= minimumLevel;
        }

        return false;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
