/*
 * Remembers the last reported availability of the VPN service and raises
 * SslVpnServiceAvailableChanged on the first report and on every later change; repeated equal
 * reports are ignored.
 */
using System;
using ReactiveUI;
using SSLVPNCommon.ApiServices;
using Unit=System.Reactive.Unit;

namespace SSLVPNFrontend
{
	public class VpnServiceStateHandler
	{
		private bool? _isServiceConnected;

		internal event SSLVPNCommon.ApiServices.HttpClientHelper.VpnServiceAvailableChangedEventHandler SslVpnServiceAvailableChanged;

		internal void SignalVpnServiceStateChanged(bool isAvailable, Exception exception)
		{
			// The field starts as null, so the first signal always raises the event, even when it
			// reports the service as unavailable.
			if (!_isServiceConnected.HasValue || isAvailable != IsServiceConnected)
			{
				_isServiceConnected = isAvailable;
				SslVpnServiceAvailableChanged?.Invoke(IsServiceConnected, exception);
			}
		}

		/// <summary>
		/// Reads false before any signal has arrived.
		/// </summary>
		internal bool IsServiceConnected => _isServiceConnected != null && _isServiceConnected.Value;
	}
}
