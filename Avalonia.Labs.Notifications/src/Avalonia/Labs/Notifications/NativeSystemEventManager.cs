using System.Runtime.InteropServices;

namespace Avalonia.Labs.Notifications;

/// <summary>
/// An event of the desktop session the application runs in.
/// </summary>
public class SystemEventArgs : EventArgs
{
}

/// <summary>
/// Tells the application about its desktop session. On Linux and macOS, the session ending (its
/// log out) reaches the application as SIGTERM or SIGHUP, which raise SessionLogout before the
/// application ends as usual.
/// </summary>
public sealed class NativeSystemEventManager
{
    public static NativeSystemEventManager Current { get; } = new();

    private readonly List<PosixSignalRegistration> _registrations = [];

    public event EventHandler<SystemEventArgs>? SessionLogout;

    private NativeSystemEventManager()
    {
    }

    internal void Start()
    {
        if (OperatingSystem.IsWindows() || _registrations.Count > 0)
            return;

        foreach (var signal in new[] { PosixSignal.SIGTERM, PosixSignal.SIGHUP })
            _registrations.Add(PosixSignalRegistration.Create(signal, _ => SessionLogout?.Invoke(this, new SystemEventArgs())));
    }
}

public static class SystemEventAppBuilderExtensions
{
    /// <summary>
    /// Starts following the desktop session (NativeSystemEventManager.Current).
    /// </summary>
    public static AppBuilder WithSystemEvent(this AppBuilder builder)
    {
        NativeSystemEventManager.Current.Start();
        return builder;
    }
}
