/*
 * Avalonia modal code-behind, tagged via PopupType with UpdateBrivavikEntryEditorViewModel; its
 * constructor only loads the paired markup.
 */
using Avalonia.Controls;
using ModuleApi;
using SSLVPNFrontend.ViewModels;

namespace SSLVPNFrontend.Views.Modals;

[PopupType(typeof(UpdateBrivavikEntryEditorViewModel))]
public partial class EditBrivavikEntryModal : UserControl
{
    public EditBrivavikEntryModal()
    {
        InitializeComponent();
    }
}
