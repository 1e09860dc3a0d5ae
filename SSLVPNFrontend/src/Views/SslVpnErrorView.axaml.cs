/*
 * Avalonia user control whose layout comes from markup.
 */
using Avalonia.Controls;

namespace SSLVPNFrontend.Views;

public partial class SslVpnErrorView : UserControl
{
    public SslVpnErrorView()
    {
        // Loads the paired XAML markup.
        InitializeComponent();
    }
}
