using System.Globalization;
using Avalonia.Data.Converters;

namespace SSLVPNFrontend.Utils.Converters;

/// <summary>True when the bound text differs from the parameter, e.g. the current page name.</summary>
public sealed class IsStringNotEqualsConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        !string.Equals(value as string, parameter as string, StringComparison.Ordinal);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
