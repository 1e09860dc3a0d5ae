/*
 * Avalonia user control code-behind; its constructor only loads the paired markup.
 */
using Avalonia.Controls;

namespace SSLVPNFrontend.Views
{
    public partial class SslVpnParametersView : UserControl
    {
        public SslVpnParametersView()
        {
            InitializeComponent();
        }
    }
}
