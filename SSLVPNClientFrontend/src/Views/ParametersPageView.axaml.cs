/*
 * ViewLocator builds this view for ParametersPageViewModel; it only loads XAML.
 */
using Avalonia.Controls;

namespace SSLVPNClientFrontend.Views;

internal partial class ParametersPageView : UserControl
{
    public ParametersPageView()
    {
        InitializeComponent();
    }
}
