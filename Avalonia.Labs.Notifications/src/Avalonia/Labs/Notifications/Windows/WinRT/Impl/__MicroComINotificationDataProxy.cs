/*
 * Lets the MicroCom runtime wrap a native pointer for the INotificationData interface. A module
 * initializer registers the interface, its GUID and a factory, and the proxy sizes its vtable from
 * its base.
 */
using Avalonia.Labs.Notifications.Windows.WinRT;
using Avalonia.MicroCom;
using System;

namespace Avalonia.Labs.Notifications.Windows.WinRT.Impl
{
    internal class __MicroComINotificationDataProxy :
    __MicroComIInspectableProxy, INotificationData
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
		internal static void __MicroComModuleInit()
		{
			global::MicroCom.Runtime.MicroComRuntime.Register(
				typeof(INotificationData),
				new global::System.Guid("{9FFD2312-9D6A-4AAF-B6AC-FF17F0C1F280}"),
				(IntPtr ptr, bool owns) => new __MicroComINotificationDataProxy(ptr, owns)
			);
		}

		protected __MicroComINotificationDataProxy(IntPtr nativePointer, bool ownsHandle) : base(
			nativePointer,
			ownsHandle)
		{
		}
		/// <summary>
		/// Three method slots follow those counted by the base proxy.
		/// </summary>
		protected override int VTableSize => base.VTableSize + 3;
    }
}
