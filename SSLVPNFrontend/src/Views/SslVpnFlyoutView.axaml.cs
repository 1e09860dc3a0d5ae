/*
 * Hosts the flyout, taking its view model through the constructor and setting it as DataContext
 * before InitializeComponent loads the markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using SSLVPNFrontend.ViewModels;

namespace SSLVPNFrontend.Views;

public partial class SslVpnFlyoutView : UserControl
{
    public SslVpnFlyoutView(SslVpnFlyoutViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }

}
