/*
 * Binding converter that returns true only when both the bound value and the converter parameter
 * are ConnectionStateLevel values and equal. Any other input gives false, and converting back
 * throws.
 */
using Avalonia.Data.Converters;

namespace SSLVPNFrontend.ViewModels.ConnectionModal;



public class ConnectionLevelToClassesConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is ConnectionStateLevel level 
           && parameter is ConnectionStateLevel otherLevel)
        {
            return level == otherLevel;
        }

        return false;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
