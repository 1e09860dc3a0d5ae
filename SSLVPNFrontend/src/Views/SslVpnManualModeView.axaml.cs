/*
 * Code-behind that loads the manual connection page's markup.
 */
using Avalonia.Controls;

namespace SSLVPNFrontend.Views;

public partial class SslVpnManualModeView : UserControl
{
    public SslVpnManualModeView()
    {
        InitializeComponent();
    }
}
