using System.Threading.Tasks;

namespace SSLVPNFrontend.ViewModels;

/// <summary>
/// Handle shortcut.
/// </summary>
public interface IShortcutConnectCommandProvider
{
    /// <summary>
    /// Connect from via a shortcut (using an entryId).
    /// </summary>
    public Task ConnectByEntryId(int entryId);
}
