using Avalonia.Controls;

namespace SSLVPNFrontend.Utils.Controls
{
    public partial class PasswordHandlerInfoView : UserControl
    {
        public PasswordHandlerInfoView()
        {
            // Loads the XAML layout, whose bindings read PasswordStateInfo from the password
            // handler set as its DataContext.
            this.InitializeComponent();
        }
    }
}
