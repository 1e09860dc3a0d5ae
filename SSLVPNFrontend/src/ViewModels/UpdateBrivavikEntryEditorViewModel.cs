using SSLVPNFrontend.Models;
using SharedUi.Utils.Helpers;
using SSLVPNFrontend.Lang;
using ModuleApi;

namespace SSLVPNFrontend.ViewModels;

/// <summary>
/// View model related to the UpdateBrivavikEntryEditor component.
/// </summary>
public class UpdateBrivavikEntryEditorViewModel : EntryEditorModalViewModel
{
    /// <summary>
    /// Always true: this editor only ever handles BRIVAVIK entries.
    /// </summary>
    private readonly bool _isCreatingBrivavikEntry = true;

    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateBrivavikEntryEditorViewModel" /> class.
    /// </summary>
    /// <param name="selectedEntry">The entry to update.</param>
    /// <param name="addressBookPassword">The address book password.</param>
    /// <param name="addressBookManager">The address book manager.</param>
    public UpdateBrivavikEntryEditorViewModel(
        EntryCardViewmodel selectedEntry,
        string addressBookPassword,
        AddressBookManager addressBookManager,
        FilePickerProvider filePickerProvider,
        ITranslations translations, 
        IPopupManager popupManager
    ) : base(selectedEntry, addressBookPassword, addressBookManager, filePickerProvider, translations, popupManager)
    {
    }

    #region public properties

    /// <summary>
    /// Update mode, so fields are editable and the existing entry is changed rather than a new one
    /// created.
    /// </summary>
    public override EntryEditMode EditMode => EntryEditMode.Update;

    public override bool IsCreatingBrivavikEntry
    {
        get => _isCreatingBrivavikEntry;
        // The entry kind is fixed for an existing entry; any attempt to change it throws.
        set => throw new NotSupportedException();
    }

    #endregion
}
