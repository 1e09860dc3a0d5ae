/*
 * Wraps native IToastNotification pointers for managed use. A module initializer registers the
 * type, GUID and a factory with MicroCom, and the proxy declares nine vtable slots beyond its
 * IInspectable base.
 */
using Avalonia.Labs.Notifications.Windows.WinRT;
using Avalonia.MicroCom;
using System;

namespace Avalonia.Labs.Notifications.Windows.WinRT.Impl
{
    internal class __MicroComIToastNotificationProxy :
    __MicroComIInspectableProxy, IToastNotification
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
		internal static void __MicroComModuleInit()
		{
			// The factory lambda passes the ownership flag straight through to the base
			// constructor.
			global::MicroCom.Runtime.MicroComRuntime.Register(
				typeof(IToastNotification),
				new global::System.Guid("{997E2675-059E-4E60-8B06-1760917C8B80}"),
				(IntPtr ptr, bool owns) => new __MicroComIToastNotificationProxy(ptr, owns)
			);
		}

		protected __MicroComIToastNotificationProxy(IntPtr nativePointer, bool ownsHandle) : base(
			nativePointer,
			ownsHandle)
		{
		}
		protected override int VTableSize => base.VTableSize + 9;
    }
}
