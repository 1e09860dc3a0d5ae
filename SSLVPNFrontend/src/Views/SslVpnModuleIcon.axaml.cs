using Avalonia.Controls;
using SSLVPNFrontend.ViewModels;

namespace SSLVPNFrontend.Views;

/// <summary>The module's icon in the shell's module bar; its tooltip gives the connection state.</summary>
public partial class SslVpnModuleIcon : UserControl
{
    public SslVpnModuleIcon(ModuleIconViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}
