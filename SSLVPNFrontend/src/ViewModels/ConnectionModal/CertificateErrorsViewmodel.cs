using System.Collections.ObjectModel;
using System.Windows.Input;
using ReactiveUI;
using SSLVPNCommon.Utils.Certificate;
using SSLVPNFrontend.Models;
using SharedUi;

namespace SSLVPNFrontend.ViewModels.ConnectionModal;

/// <summary>
/// Viewmodel for SSL certificate verification errors display in the connection modal.
/// </summary>
/// <seealso cref="ViewModelBase" />
public class CertificateErrorsViewmodel : ViewModelBase
{
    private bool _isVisible;
    private bool _isCertificateModalOpen;
    private bool _isCertificateAdvancedInfoVisible;
    /// <summary>
    /// Starts as an empty collection rather than null, so bindings have something to enumerate
    /// before any errors are assigned.
    /// </summary>
    private ObservableCollection<CertificateDetails> _certificateErrorChain = [];
    private string _errorsList = string.Empty;

    public CertificateErrorsViewmodel() {
        // The command is typed as taking a bool, but the action ignores its argument and only ever
        // opens the modal; closing is left to the property setter.
        ShowCertificatesModalCommand = ReactiveCommand.Create<bool>(() => IsCertificateModalOpen = true);
        // Each execution flips the current flag, so the same command both shows and hides the
        // advanced properties.
        ShowAdvancedCertificatesPropertiesCommand = ReactiveCommand.Create<bool>(() => IsCertificateAdvancedInfoVisible = !IsCertificateAdvancedInfoVisible);
    }
    
    /// <summary>
    /// Gets or sets the connection data to display in the modal.
    /// </summary>
    public ConnectionModalOpenData? ConnectionData { get; set; }

    /// <summary>
    /// Gets the command to show the certificate details modal.
    /// </summary>
    public ICommand ShowCertificatesModalCommand { get; }
    /// <summary>
    /// Gets the command to show the advanced certificate properties.
    /// </summary>
    public ICommand ShowAdvancedCertificatesPropertiesCommand { get; }

    /// <summary>
    /// Indicates whether certificate errors should be visible.
    /// </summary>
    public bool IsVisible { get => _isVisible; internal set => this.RaiseAndSetIfChanged(ref _isVisible, value); }
    /// <summary>
    /// Indicates whether the certificate detail modal is open.
    /// </summary>
    public bool IsCertificateModalOpen { get => _isCertificateModalOpen; set => this.RaiseAndSetIfChanged(ref _isCertificateModalOpen, value); }
    /// <summary>
    /// The chain of certificates involved in the verification errors.
    /// </summary>
    public ObservableCollection<CertificateDetails> CertificateErrorChain { get => _certificateErrorChain; internal set => this.RaiseAndSetIfChanged(ref _certificateErrorChain, value); }
    /// <summary>
    /// List of errors encountered during certificate verification.
    /// </summary>
    public string ErrorsList { get => _errorsList; internal set => this.RaiseAndSetIfChanged(ref _errorsList, value); }
    /// <summary>
    /// The advanced certificate properties visibility flag.
    /// </summary>
    public bool IsCertificateAdvancedInfoVisible { get => _isCertificateAdvancedInfoVisible; set => this.RaiseAndSetIfChanged(ref _isCertificateAdvancedInfoVisible, value); }
}
