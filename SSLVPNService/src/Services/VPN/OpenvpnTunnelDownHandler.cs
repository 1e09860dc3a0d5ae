/*
 * Tracks the login and local IP of one VPN session and turns each change into tunnel-down and
 * tunnel-up notifications. OpenVpnTunnelHandlerEvents wraps the two handler delegates.
 * TunnelUpDownHandler swaps the stored pair under a lock, reports the previous pair as down and
 * the new pair as up. On dispose it clears the pair, so a live tunnel is reported down.
 */
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SSLVPNService.Infrastructure;
using SSLVPNService.Services;
using System;
using System.Runtime.CompilerServices;

namespace SSLVPNService.Services.VPN
{
    internal sealed class OpenVpnTunnelHandlerEvents
    {
        public event OpenVpnTunnelHandler OpenvpnTunnelUpHandler;
        public event OpenVpnTunnelHandler OpenvpnTunnelDownHandler;

        /// <summary>
        /// Null handlers leave the event empty, and the raise methods then do nothing.
        /// </summary>
        public OpenVpnTunnelHandlerEvents(OpenVpnTunnelHandler upHandler, OpenVpnTunnelHandler downHandler)
        {
            OpenvpnTunnelUpHandler += upHandler;
            OpenvpnTunnelDownHandler += downHandler;
        }

        public void TunnelUp(string sessionUser, string login, string address)
        {
            OpenvpnTunnelUpHandler?.Invoke(sessionUser, login, address);
        }

        public void TunnelDown(string sessionUser, string login, string address)
        {
            OpenvpnTunnelDownHandler?.Invoke(sessionUser, login, address);
        }
    }

    internal sealed class TunnelUpDownHandler : IDisposable
    {
        private readonly ILog _logger;
        private readonly string _sessionUser;
        private string _login;
        private string _localIp;
        private readonly OpenVpnTunnelHandlerEvents _events;
        private readonly object _syncRoot = new();
        private bool _disposedValue;

        internal TunnelUpDownHandler(INamedLoggerProvider loggerProvider, string sessionUser, OpenVpnTunnelHandlerEvents events)
        {
            _logger = loggerProvider.GetLogger("TunnelUpDownHandler");
            _sessionUser = sessionUser;

            _events = events;
            _logger.LogDebugDump("Created.");
        }

        /// <summary>
        /// The pair is swapped under the lock, but events are raised after the lock is released, so
        /// handlers run without holding it and calls from different threads may interleave their
        /// events.
        /// </summary>
        private void SetLocalIpInternal(string login, string localIp)
        {
            string login2Inform = null;
            string localIp2Inform = null;

            // Can receive multiple set calls on network change
            lock (_syncRoot)
            {
                login2Inform = _login;
                localIp2Inform = _localIp;

                _login = login;
                _localIp = localIp;
            }

            if (login2Inform != null && localIp2Inform != null)
            {
                _events.TunnelDown(_sessionUser, login2Inform, localIp2Inform);
            }

            // Down is raised only for a fully set previous pair, and up only when both new values
            // are non-null.
            if (login != null && localIp != null)
            {
                _events.TunnelUp(_sessionUser, login, localIp);
            }
        }

        internal void SetLocalIp(string login, string localIp)
        {
            SetLocalIpInternal(login, localIp);
        }

        private void Dispose(bool disposing)
        {
            _logger.Log(ELogSeverity.Info, "Closing handler, call tunnel down handler if any.");

            // Only the first call clears the pair; later calls just log.
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Clearing to nulls raises down for any active pair and no up.
                    SetLocalIpInternal(null, null);   
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
