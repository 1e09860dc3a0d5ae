using SharedUi.Utils.Helpers;
using SSLVPNFrontend.Lang;
using SSLVPNFrontend.Models;
using ModuleApi;

namespace SSLVPNFrontend.ViewModels;

/// <summary>
/// View model related to the UpdateOpenVpnEntryEditor component.
/// </summary>
public class UpdateOpenVpnEntryEditorViewModel : EntryEditorModalViewModel
{
    /// <summary>
    /// Never assigned, so this editor always reports an OpenVPN entry rather than an BRIVAVIK one.
    /// </summary>
    private readonly bool _isCreatingBrivavikEntry;

    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateOpenVpnEntryEditorViewModel" /> class.
    /// </summary>
    /// <param name="selectedEntry">The entry to update.</param>
    /// <param name="addressBookPassword">The address book password.</param>
    /// <param name="addressBookManager">The address book manager.</param>
    /// <param name="filePickerProvider">The file picker provider.</param>
    public UpdateOpenVpnEntryEditorViewModel(
        EntryCardViewmodel selectedEntry,
        string addressBookPassword,
        AddressBookManager addressBookManager,
        FilePickerProvider filePickerProvider,
        ITranslations translations, 
        IPopupManager popupManager
    )
        : base(selectedEntry, addressBookPassword, addressBookManager, filePickerProvider, translations, popupManager)
    {
    }

    /// <inheritdoc />
    public override EntryEditMode EditMode => EntryEditMode.Update;

    /// <inheritdoc />
    public override bool IsCreatingBrivavikEntry
    {
        // Fixed per editor type; the mode is chosen by which subclass is built, not by binding.
        get => _isCreatingBrivavikEntry;
        // Setting is rejected so the entry kind cannot be switched while updating an existing
        // entry.
        set => throw new NotSupportedException();
    }
}
