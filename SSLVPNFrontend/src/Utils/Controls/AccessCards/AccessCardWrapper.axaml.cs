/*
 * Access card container whose button opens the context menu attached to it, anchored to that
 * button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SSLVPNFrontend.Utils.Controls.AccessCards {
    public partial class AccessCardWrapper : UserControl {

     

        public AccessCardWrapper() {
            InitializeComponent();
        }


      
        /// <summary>
        /// Ignores senders that are not buttons and buttons with no context menu attached.
        /// </summary>
        private void ContextMenuButtonClick(object? sender, RoutedEventArgs e) {
            if (sender is not Button button) return;

            button.ContextMenu?.Open(button);
        }
    }
}
