/*
 * Code-behind for a user control whose only logic loads its markup.
 */
using Avalonia.Controls;

namespace SSLVPNFrontend.Utils.Controls;

public partial class EditBrivavikAccess : UserControl
{
    public EditBrivavikAccess() => InitializeComponent();
}
