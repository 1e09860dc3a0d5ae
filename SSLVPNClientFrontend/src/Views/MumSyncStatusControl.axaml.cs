/*
 * Code-behind that only loads this control's XAML markup.
 */
using Avalonia.Controls;

namespace SSLVPNClientFrontend.Views;

internal partial class MumSyncStatusControl : UserControl
{
    public MumSyncStatusControl()
    {
        InitializeComponent();
    }
}
