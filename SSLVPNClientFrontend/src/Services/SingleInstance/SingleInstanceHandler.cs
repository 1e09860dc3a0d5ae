/*
 * Keeps one UI per user. TryLock throws an IOException while another process holds the lock file
 * open (FileShare.None); in that case NotifyExistingInstance is the path to take. Otherwise
 * StartListening runs a background accept loop that turns each message into UriInvocation or
 * ShouldShowMainWindow on the UI thread. Dispose stops that loop by disposing and clearing the
 * listener, then releases the lock.
 */
using System.Net.Sockets;
using System.Text;
using Avalonia.Threading;
using SharedFilesLocation;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;

namespace SSLVPNClientFrontend.Services.SingleInstance;

/// <summary>
/// One instance per user: the first start holds an exclusive lock on a file in the user's folder
/// and listens on a Unix socket beside it. A second start sends its first absolute URI argument,
/// or "show", through that socket and exits.
/// </summary>
internal sealed class SingleInstanceHandler(string[] startupArguments, ILog log) : ISingleInstanceHandler
{
    private const string ShowMessage = "show";
    private static readonly string LockPath = Path.Combine(FilesLocation.GetCurrentUserLocalAppDataDirPath(), "ui.lock");
    private static readonly string SocketPath = Path.Combine(FilesLocation.GetCurrentUserLocalAppDataDirPath(), "ui.sock");

    private FileStream? _lock;
    private Socket? _listener;

    public event EventHandler? ShouldShowMainWindow;
    public event EventHandler<Uri>? UriInvocation;

    public void TryLock()
    {
        FilesLocation.CreateCurrentUserLocalAppDataDir();
        // The stream stays open until Dispose, and while it is open the lock holds.
        _lock = new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    public void NotifyExistingInstance()
    {
        var uri = startupArguments.FirstOrDefault(a => Uri.TryCreate(a, UriKind.Absolute, out _));
        try
        {
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            socket.Connect(new UnixDomainSocketEndPoint(SocketPath));
            socket.Send(Encoding.UTF8.GetBytes(uri ?? ShowMessage));
        }
        catch (SocketException ex)
        {
            // Only socket errors are caught, and they are logged rather than rethrown.
            log.Log(ELogSeverity.Error, ex, "Cannot reach the running instance.");
        }
    }

    public void StartListening()
    {
        // Binding a Unix socket fails when its path already exists, so a file left from an earlier
        // run is removed first.
        File.Delete(SocketPath);
        _listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        _listener.Bind(new UnixDomainSocketEndPoint(SocketPath));
        _listener.Listen();
        // The task is not awaited; the loop runs until the listener goes away.
        _ = Task.Run(ListenAsync);
    }

    private async Task ListenAsync()
    {
        while (_listener is { } listener)
        {
            try
            {
                using var client = await listener.AcceptAsync();
                using var reader = new StreamReader(new NetworkStream(client));
                // ReadToEnd returns only when the sender closes its socket, so each connection
                // carries one whole message.
                var message = await reader.ReadToEndAsync();
                // Handlers touch the UI, so they run on its thread.
                Dispatcher.UIThread.Post(() =>
                {
                    // Anything that is not an absolute URI, including "show" or an empty message,
                    // only shows the window.
                    if (message != ShowMessage && Uri.TryCreate(message, UriKind.Absolute, out var uri))
                    {
                        UriInvocation?.Invoke(this, uri);
                    }
                    else
                    {
                        ShouldShowMainWindow?.Invoke(this, EventArgs.Empty);
                    }
                });
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                // Dispose makes the pending accept throw ObjectDisposedException, and that ends
                // the loop here.
                log.LogDebugDump("Single instance listener stopped.", "Error", ex.Message);
                return;
            }
        }
    }

    public void Dispose()
    {
        // Nulling the listener also stops the while condition if the loop is between accepts.
        _listener?.Dispose();
        _listener = null;
        _lock?.Dispose();
    }
}
