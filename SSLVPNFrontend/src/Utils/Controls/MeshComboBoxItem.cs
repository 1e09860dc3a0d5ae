/*
 * Templated Avalonia control that shows one address-book entry's metadata, held in a styled
 * property so templates, styles and bindings can read it.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using SSLVPNCommon.Models.AddressBook;

namespace SSLVPNFrontend.Utils.Controls;

public class MeshComboBoxItem : TemplatedControl
{
    public static readonly StyledProperty<AddressBookEntryMetadata?> ItemProperty =
        AvaloniaProperty.Register<MeshComboBoxItem, AddressBookEntryMetadata?>(nameof(Item));

    public AddressBookEntryMetadata? Item
    {
        get => GetValue(ItemProperty);
        set => SetValue(ItemProperty, value);
    }
}
