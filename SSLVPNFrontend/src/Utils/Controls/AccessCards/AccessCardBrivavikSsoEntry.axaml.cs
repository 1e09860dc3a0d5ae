/*
 * User control for an SSO address book access card, built from its XAML markup.
 */
using Avalonia;
using Avalonia.Controls;

namespace SSLVPNFrontend.Utils.Controls.AccessCards { 

    public partial class AccessCardBrivavikSsoEntry : UserControl {


        public AccessCardBrivavikSsoEntry() {
            InitializeComponent();
        }

       
    }
}
