using Avalonia.Data.Converters;
using SSLVPNCommon.Utils.Certificate;

namespace SSLVPNFrontend.ViewModels.ConnectionModal;

public static class CertificateErrorsConverters
{
    /// <summary>The subjects of the certificates that failed validation, one per line.</summary>
    public static readonly IValueConverter ConvertCertificatErrosToDisplayString =
        new FuncValueConverter<IEnumerable<CertificateDetails>?, string>(chain =>
            chain is null ? string.Empty : string.Join(Environment.NewLine, chain.Select(c => c.Subject)));
}
