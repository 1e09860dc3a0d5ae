using Avalonia.Controls;
using ModuleApi;
using SSLVPNFrontend.ViewModels;

namespace SSLVPNFrontend.Views.Modals;

/// <summary>The modal that shows a gateway entry.</summary>
[PopupType(typeof(ViewBrivavikEntryEditorViewModel))]
public partial class ViewBrivavikEntryModal : UserControl
{
    public ViewBrivavikEntryModal()
    {
        InitializeComponent();
    }
}
