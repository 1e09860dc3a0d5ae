/*
 * Backs one address-book entry card: each command forwards to a handler supplied by the owner, and
 * the commands' enabled state follows IsCurrentEntryConnected, IsAnyEntryConnected and
 * IsBrivavikConnection, which are set from outside the card. Connect is possible only while no
 * entry is connected, Disconnect only while this one is, and Edit and Delete only while this one
 * is not.
 */
#region

using System.Reactive.Linq;
using System.Windows.Input;
using ReactiveUI;
using SSLVPNFrontend.Lang;

#endregion

namespace SSLVPNFrontend.ViewModels;

public class EntryCardViewmodel : EntryViewModelBase
{
    private readonly ITranslations _translations;
    private readonly Action<EntryCardViewmodel> _deAuthenticateHandler;

    public EntryCardViewmodel(ITranslations translations,
        Func<EntryCardViewmodel, Task> connectHandler,
        Func<Task> disconnectHandler,
        Action<EntryCardViewmodel> editHandler,
        Action<EntryCardViewmodel> deleteHandler,
        Action<EntryCardViewmodel> seeMoreHandler,
        Action<EntryCardViewmodel> deAuthenticateHandler,
        ICommand updateFavoriteCommand)
    {
        _translations = translations;
        _deAuthenticateHandler = deAuthenticateHandler;

        // Handlers that take an EntryCardViewmodel are registered as parameterised commands, so
        // they receive whatever command parameter the view passes rather than this card.
        ConnectCommand =
            ReactiveCommand.CreateFromTask(connectHandler, CanExecuteConnect);
        DisconnectCommand =
            ReactiveCommand.CreateFromTask(disconnectHandler, CanExecuteDisconnect);
        EditEntryCommand =
            ReactiveCommand.Create(editHandler, CanExecuteModifyOrDelete);
        DeleteEntryCommand =
            ReactiveCommand.Create(deleteHandler, CanExecuteModifyOrDelete);
        // De-authentication always passes this card itself, through ExecuteDeAuthenticate, and has
        // no can-execute condition.
        DeAuthenticateCommand =
            ReactiveCommand.Create(ExecuteDeAuthenticate);
        // "See more" is only enabled for BRIVAVIK entries.
        SeeMoreCommand = ReactiveCommand.Create(seeMoreHandler, CanExecuteSeeMore);

        UpdateEntryCommand = updateFavoriteCommand;
        // The label starts as the translated Connect text; later changes come through the
        // ActionLabel setter.
        _actionLabel = translations.Connect;
    }

    private void ExecuteDeAuthenticate()
    {
        _deAuthenticateHandler.Invoke(this);
    }

    /// <summary>
    /// Each read builds a new observable; the constructor reads each of these once when it creates
    /// the commands.
    /// </summary>
    private IObservable<bool> CanExecuteConnect =>
        this.WhenAnyValue(vm => vm.IsAnyEntryConnected, anyEntryCo => !anyEntryCo);

    private IObservable<bool> CanExecuteDisconnect =>
        this.WhenAnyValue(vm => vm.IsCurrentEntryConnected);

    private IObservable<bool> CanExecuteModifyOrDelete =>
        this.WhenAnyValue(vm => vm.IsCurrentEntryConnected, currentCo => !currentCo);

    private IObservable<bool> CanExecuteSeeMore =>
        this.WhenAnyValue(vm => vm.IsBrivavikConnection);


    public ICommand DeleteEntryCommand { get; }

    public ICommand EditEntryCommand { get; }

    /// <summary>
    /// These three can also be replaced through an object initializer, which runs after the
    /// constructor's assignments.
    /// </summary>
    public ICommand SeeMoreCommand { get; init; }

    public ICommand ConnectCommand { get; }

    public ICommand UpdateEntryCommand { get; init; }

    public ICommand DisconnectCommand { get; }

    public ICommand DeAuthenticateCommand { get; init; }

    private bool _isCurrentEntryConnected;

    public bool IsCurrentEntryConnected
    {
        get => _isCurrentEntryConnected;
        set => this.RaiseAndSetIfChanged(ref _isCurrentEntryConnected, value);
    }

    private bool _isAnyEntryConnected;

    public bool IsAnyEntryConnected
    {
        get => _isAnyEntryConnected;
        set => this.RaiseAndSetIfChanged(ref _isAnyEntryConnected, value);
    }

    private string _actionLabel;

    public string ActionLabel
    {
        get => _actionLabel;
        set => this.RaiseAndSetIfChanged(ref _actionLabel, value);
    }

    private string? _port;

    /// <summary>
    /// Port and UseOtp override base members with notifying setters so card bindings refresh on
    /// change.
    /// </summary>
    public override string? Port
    {
        get => _port;
        set => this.RaiseAndSetIfChanged(ref _port, value);
    }

    private bool _otp;

    public override bool UseOtp
    {
        get => _otp;
        set => this.RaiseAndSetIfChanged(ref _otp, value);
    }
}
