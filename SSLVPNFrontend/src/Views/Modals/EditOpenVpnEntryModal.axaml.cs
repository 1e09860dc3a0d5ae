using Avalonia.Controls;
using ModuleApi;
using SSLVPNFrontend.ViewModels;

namespace SSLVPNFrontend.Views.Modals;

/// <summary>The modal that edits an OpenVPN entry.</summary>
[PopupType(typeof(UpdateOpenVpnEntryEditorViewModel))]
public partial class EditOpenVpnEntryModal : UserControl
{
    public EditOpenVpnEntryModal()
    {
        InitializeComponent();
    }
}
