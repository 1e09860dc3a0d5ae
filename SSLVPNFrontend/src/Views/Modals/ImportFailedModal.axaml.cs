/*
 * Defines a plain user control whose visuals live entirely in its markup file, loaded through the
 * Avalonia loader at construction.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using ReactiveUI;
using ReactiveUI.Validation.Helpers;

namespace SSLVPNFrontend.Views.Modals
{
    public class ImportFailedModal : UserControl
    {
        public ImportFailedModal()
        {
            this.InitializeComponent();
        }
        
        /// <summary>
        /// With loadXaml false, nothing is loaded and the control gets no children from markup.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true) {
            if (loadXaml)
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
