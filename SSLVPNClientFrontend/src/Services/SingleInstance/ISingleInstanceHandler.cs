using System;

namespace SSLVPNClientFrontend.Services.SingleInstance;

internal interface ISingleInstanceHandler : IDisposable
{
    event EventHandler? ShouldShowMainWindow;
    /// <summary>
    /// Carries an app Uri received while listening; ShouldShowMainWindow covers plain requests from
    /// another process.
    /// </summary>
    event EventHandler<Uri>? UriInvocation;

    /// <summary>
    /// Notify other process and ask for the existing instance process to raise up its main window.
    /// </summary>
    void NotifyExistingInstance();

    /// <summary>
    /// Start to listen for message such as other process notification and specific app uri.
    /// </summary>
    void StartListening();

    /// <summary>
    /// Lock the process and "become" the main process.
    /// </summary>
    void TryLock();
}
