/*
 * Source of ActiveUserChanged events for services that track the active user.
 */
using System;

namespace SSLVPNService.Services.SessionMonitor;

public interface ISessionMonitor
{
	event EventHandler<ActiveUserChangedEventArgs> ActiveUserChanged;
}
