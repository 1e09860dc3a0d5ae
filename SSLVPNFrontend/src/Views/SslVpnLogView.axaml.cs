/*
 * Code-behind for the log view that only loads its markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SSLVPNFrontend.Views;

public partial class SslVpnLogView : UserControl
{
    public SslVpnLogView()
    {
        InitializeComponent();
    }

}
