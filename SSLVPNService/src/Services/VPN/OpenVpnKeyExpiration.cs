/*
 * Reads a key lifetime in seconds from config.ini in the OpenVPN working directory and arms a
 * one-shot timer that calls back before the keys expire. ResetTimer parses the file, derives an
 * earlier callback delay, stores the absolute UTC expiration time and the handler, then arms the
 * timer. When the timer fires, the callback disarms it and passes the stored expiration time to
 * the handler. The handler and expiration fields are shared between ResetTimer and the timer
 * thread, and Dispose releases the timer and drops the handler.
 */
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SSLVPNService.Configuration;
using SSLVPNService.Services;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace SSLVPNService.Services.VPN
{
    internal sealed class OpenVpnKeyExpiration : IDisposable
    {
        private readonly ILog _logger;
        private readonly Timer _keyExpirationTimer;
        /// <summary>
        /// UTC instant the keys expire, passed to the handler when the timer fires; replaced by
        /// each ResetTimer that finds a timeout.
        /// </summary>
        private DateTime _keysExpirationTime = DateTime.UtcNow;
        private VpnKeyExpirationHandler _callback;
        private bool _disposedValue;

        private const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        internal OpenVpnKeyExpiration(INamedLoggerProvider loggerProvider)
        {
            _logger = loggerProvider.GetLogger("OpenVpnKeyExpiration");
            // Created with no due time, so nothing fires until ResetTimer arms it.
            _keyExpirationTimer = new(KeyExpirationTimer_Callback);
            _logger.LogDebugDump("Created.");
        }

        private void KeyExpirationTimer_Callback(object state)
        {
            // Disarms the timer so one firing yields one notification until ResetTimer arms it
            // again.
            _ = _keyExpirationTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _logger.LogDebugDump("Keys are about to expired");
            // The handler is null after a failed reset or Dispose, and then nothing is notified.
            _callback?.Invoke(_keysExpirationTime);
        }

        internal void ResetTimer(VpnKeyExpirationHandler callback)
        {
            try
            {
                TimeSpan? keysExpirationTimeout = GetKeysExpirationTimeout();
                // With no file or no parseable timeout entry, this returns and leaves any earlier
                // timer and handler armed.
                if (keysExpirationTimeout == null)
                {
                    return;
                }

                TimeSpan callbackTimeout = keysExpirationTimeout.Value;
                // Timeouts over 15 minutes fire 5 minutes early, so 3600 s fires at 3300 s;
                // between 30 s and 15 minutes only the part above 30 s is scaled by the constant;
                // 30 s or less fires at expiry itself.
                if (keysExpirationTimeout > TimeSpan.FromMinutes(15))
                {
                    callbackTimeout = keysExpirationTimeout.Value.Subtract(TimeSpan.FromMinutes(5));
                }
                else if (keysExpirationTimeout > TimeSpan.FromSeconds(30))
                {
                    callbackTimeout = TimeSpan.FromSeconds(30) + (keysExpirationTimeout.Value.Subtract(TimeSpan.FromSeconds(30)) * 0.6551724137931034);
                }

                // Expiration is counted from the moment of this call.
                DateTime keysExpirationTime = DateTime.UtcNow.Add(keysExpirationTimeout.Value);
                _keysExpirationTime = keysExpirationTime;
                _logger.LogDebugDump("Reset key expiration.",
                    "ExpirationTime", keysExpirationTime.ToLocalTime().ToString(DateTimeFormat, CultureInfo.InvariantCulture),
                    "RenewalInvitationTime", DateTime.UtcNow.Add(callbackTimeout).ToLocalTime());

                _callback = callback;
                // A negative timeout gives a negative delay, which Change rejects with an
                // exception handled below.
                _ = _keyExpirationTimer.Change(callbackTimeout, Timeout.InfiniteTimeSpan);
            }
            catch (Exception ex)
            {
                // Any parse or timer error disarms the timer and drops the handler, so no stale
                // callback fires.
                _logger.Log(ELogSeverity.Info, ex, "Cannot reset expiration key timer");
                _callback = null;
                _ = _keyExpirationTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
        }

        private TimeSpan? GetKeysExpirationTimeout()
        {
            System.Collections.Generic.Dictionary<string, string> dict = GetConfigIniFileContent();

            // The key lookup is case-sensitive, and the value must be a whole number of seconds.
            if (dict.TryGetValue("timeout", out string timeoutStr)
                && int.TryParse(timeoutStr, out int timeout))
            {
                return TimeSpan.FromSeconds(timeout);
            }

            return null;
        }

        private static System.Collections.Generic.Dictionary<string, string> GetConfigIniFileContent()
        {
            string workingDir = OpenvpnSettings.WorkingDirPath();
            string defConfigIniPath = Path.Combine(workingDir, "config.ini");
            if (File.Exists(defConfigIniPath))
            {
                // Each line is split on every '=' and only the first two pieces are kept; a line
                // without '=' throws on parameters[1] and a repeated key throws in ToDictionary,
                // both caught in ResetTimer.
                return File.ReadLines(defConfigIniPath)
                    .Select(line => line.Split('='))
                    .ToDictionary(parameters => parameters[0], parameters => parameters[1]);
            }

            return [];
        }

        private void Dispose(bool disposing)
        {
            _logger.Log(ELogSeverity.Info, "Closing service, stopping VPN connection if any.");

            // Only the first call disposes, though every call logs.
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _keyExpirationTimer.Dispose();
                    _callback = null;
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
