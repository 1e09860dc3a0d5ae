using Avalonia.Controls;
using ModuleApi;

namespace SSLVPNFrontend.Utils.Controls;

/// <summary>The details of the certificate chain that a gateway presented, over the connection modal.</summary>
[PopupType(typeof(CertificatesModalViewModel))]
public partial class CertificatesModal : UserControl
{
    public CertificatesModal()
    {
        InitializeComponent();
    }
}
