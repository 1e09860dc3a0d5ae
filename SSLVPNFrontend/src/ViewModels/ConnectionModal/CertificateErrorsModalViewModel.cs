using DynamicData;
using ModuleApi;
using ReactiveUI;
using SharedUi;
using SSLVPNCommon.Utils.Certificate;
using SSLVPNFrontend.Models;
using SSLVPNFrontend.Utils.Controls;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Windows.Input;

namespace SSLVPNFrontend.ViewModels.ConnectionModal;

/// <summary>
/// View model related to the certificate errors modal.
/// </summary>
public class CertificateErrorsModalViewModel : ViewModelBase
{
    private readonly IPopupManager _popupManager;
    private readonly ReactiveCommand<Unit, Unit> _closeCertificatesModalCommand;
    private ObservableCollection<CertificateDetails> _certificateErrorChain = new();
    private bool _isVisible;
    private string _errorsList = string.Empty;
    private bool _isCertificateAdvancedInfoVisible;

    public CertificateErrorsModalViewModel(
        IPopupManager popupManager
    )
    {
        _popupManager = popupManager;

        ShowCertificatesModalCommand =
            ReactiveCommand.Create(ExecuteOpenCertificateDetails);
        // The bool parameter is ignored; each run flips the advanced view on or off.
        ShowAdvancedCertificatesPropertiesCommand =
            ReactiveCommand.Create<bool>(() => IsCertificateAdvancedInfoVisible = !IsCertificateAdvancedInfoVisible);
        // Shared by every details popup opened from this dialog; it removes the popup through the
        // popup manager.
        _closeCertificatesModalCommand = ReactiveCommand.Create(() => _popupManager.Remove());
    }

    #region properties

    /// <summary>
    /// Gets or sets the <see cref="ConnectionData"/> of the connection.
    /// </summary>
    public ConnectionData ConnectionData { get; set; }

    /// <summary>
    /// Gets the command to show or hide the certificates modal.
    /// </summary>
    public ICommand ShowCertificatesModalCommand { get; }

    /// <summary>
    /// Gets the command to make certificates properties more detailed and readable.
    /// </summary>
    public ICommand ShowAdvancedCertificatesPropertiesCommand { get; }

    /// <summary>
    /// Gets the certificate chain returned by the server.
    /// </summary>
    public ObservableCollection<CertificateDetails> CertificateErrorChain
    {
        get => _certificateErrorChain;
        internal set => this.RaiseAndSetIfChanged(ref _certificateErrorChain, value);
    }

    /// <summary>
    /// Gets a readable list of certificates errors
    /// </summary>
    public string ErrorsList
    {
        get => _errorsList;
        internal set => this.RaiseAndSetIfChanged(ref _errorsList, value);
    }

    public bool IsCertificateAdvancedInfoVisible
    {
        get => _isCertificateAdvancedInfoVisible;
        set => this.RaiseAndSetIfChanged(ref _isCertificateAdvancedInfoVisible, value);
    }

    public bool IsVisible
    {
        get => _isVisible;
        internal set => this.RaiseAndSetIfChanged(ref _isVisible, value);
    }

    #endregion

    #region private 

    /// <summary>
    /// Builds a fresh details popup each time, copying the current chain so later changes here do
    /// not alter a popup already open.
    /// </summary>
    private void ExecuteOpenCertificateDetails()
    {
        CertificatesModalViewModel certificatesModalViewModel = new()
        {
            CloseCommand = _closeCertificatesModalCommand
        };
        // The new popup's chain is cleared before copying so only this dialog's certificates
        // appear.
        certificatesModalViewModel.CertificateErrorChain.Clear();
        certificatesModalViewModel.CertificateErrorChain.AddRange(CertificateErrorChain);
        _popupManager.Show(certificatesModalViewModel);
    }

    #endregion
}
