#region

using ModuleApi;
using ReactiveUI;
using SharedUi.Utils.Helpers;
using SSLVPNFrontend.Lang;
using SSLVPNFrontend.Models;

#endregion

namespace SSLVPNFrontend.ViewModels;

public class CreateEntryEditorViewModel : EntryEditorModalViewModel
{
    private bool _isCreatingBrivavikEntry = true;

    /// <summary>
    /// Starts in BRIVAVIK creation mode; IsCreatingBrivavikEntry can be switched to create an OpenVPN entry
    /// instead.
    /// </summary>
    public CreateEntryEditorViewModel(EntryCardViewmodel selectedEntry, string? addressBookPassword,
        AddressBookManager addressBookManager,
        FilePickerProvider filePickerProvider, ITranslations translations, IPopupManager popupManager) : base(
        selectedEntry, addressBookPassword, addressBookManager,
        filePickerProvider, translations, popupManager)
    {
    }

    public override EntryEditMode EditMode => EntryEditMode.Create;

    public override bool IsCreatingBrivavikEntry
    {
        get => _isCreatingBrivavikEntry;
        // Raises a change notification so bindings on the BRIVAVIK/OpenVPN choice refresh.
        set => this.RaiseAndSetIfChanged(ref _isCreatingBrivavikEntry, value);
    }
}
