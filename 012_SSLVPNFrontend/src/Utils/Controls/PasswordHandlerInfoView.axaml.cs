using Avalonia.Controls;

namespace SSLVPNFrontend.Utils.Controls
{
    public partial class PasswordHandlerInfoView : UserControl
    {
        public PasswordHandlerInfoView()
        {
            // Loads the XAML layout, whose bindings read InfoMessage from the inherited
            // DataContext.
            this.InitializeComponent();
        }
    }
}
