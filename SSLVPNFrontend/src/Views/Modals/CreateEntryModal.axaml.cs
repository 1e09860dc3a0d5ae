using Avalonia.Controls;
using ModuleApi;
using SSLVPNFrontend.ViewModels;

namespace SSLVPNFrontend.Views.Modals;

/// <summary>The modal that adds an entry: a gateway one (password or single sign-on) or an OpenVPN one.</summary>
[PopupType(typeof(CreateEntryEditorViewModel))]
public partial class CreateEntryModal : UserControl
{
    public CreateEntryModal()
    {
        InitializeComponent();
    }
}
