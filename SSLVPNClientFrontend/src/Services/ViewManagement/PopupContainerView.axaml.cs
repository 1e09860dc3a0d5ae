using Avalonia.Controls;
using Avalonia.Input;

namespace SSLVPNClientFrontend.Services.ViewManagement;

/// <summary>
/// The modal host laid over the main window; a press outside the modal dismisses a light one.
/// </summary>
internal partial class PopupContainerView : UserControl
{
    public PopupContainerView()
    {
        InitializeComponent();
    }

    private void BackgroundPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source == sender)
        {
            (DataContext as PopupContainerViewModel)?.Dismiss();
        }
    }
}
