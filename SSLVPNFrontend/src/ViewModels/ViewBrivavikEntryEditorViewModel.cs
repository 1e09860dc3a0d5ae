using SSLVPNFrontend.Models;
using SharedUi.Utils.Helpers;
using SSLVPNFrontend.Lang;
using ModuleApi;

namespace SSLVPNFrontend.ViewModels;

/// <summary>
/// View model related to the ViewBrivavikEntryEditor component.
/// </summary>
public class ViewBrivavikEntryEditorViewModel : EntryEditorModalViewModel
{
    /// <summary>
    /// Always true: this read-only editor only ever shows BRIVAVIK entries.
    /// </summary>
    private readonly bool _isCreatingBrivavikEntry = true;

    /// <summary>
    /// Initializes a new instance of the <see cref="ViewBrivavikEntryEditorViewModel" /> class.
    /// </summary>
    /// <param name="selectedEntry">The currently selected entry.</param>
    /// <param name="addressBookPassword">The password of the address book.</param>
    /// <param name="addressBookManager">The address book manager.</param>
    public ViewBrivavikEntryEditorViewModel(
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
    /// View mode: the entry is shown for reading only.
    /// </summary>
    public override EntryEditMode EditMode => EntryEditMode.View;

    public override bool IsCreatingBrivavikEntry
    {
        get => _isCreatingBrivavikEntry;
        // Changing the entry kind makes no sense in view mode, so setting throws.
        set => throw new NotSupportedException();
    }

    #endregion
}
