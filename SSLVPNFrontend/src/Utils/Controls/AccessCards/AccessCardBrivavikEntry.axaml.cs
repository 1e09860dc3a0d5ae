/*
 * Avalonia user control whose content is built from its paired XAML markup.
 */
using Avalonia.Controls;

namespace SSLVPNFrontend.Utils.Controls.AccessCards;

public partial class AccessCardBrivavikEntry : UserControl
{
    public AccessCardBrivavikEntry()
    {
        InitializeComponent(true);
    }
}
