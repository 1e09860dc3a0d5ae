/*
 * Registers INotification with the MicroCom runtime when the module loads. A native pointer tied
 * to that GUID can then be wrapped in this proxy, which extends the IInspectable proxy.
 */
using Avalonia.Labs.Notifications.Windows.WinRT;
using Avalonia.MicroCom;
using System;

namespace Avalonia.Labs.Notifications.Windows.WinRT.Impl
{
    internal class __MicroComINotificationProxy :
    __MicroComIInspectableProxy, INotification
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
		internal static void __MicroComModuleInit()
		{
			global::MicroCom.Runtime.MicroComRuntime.Register(
				typeof(INotification),
				new global::System.Guid("{108037FE-EB76-4F82-97BC-DA07530A2E20}"),
				(IntPtr ptr, bool owns) => new __MicroComINotificationProxy(ptr, owns)
			);
		}

		protected __MicroComINotificationProxy(IntPtr nativePointer, bool ownsHandle) : base(
			nativePointer,
			ownsHandle)
		{
		}
		/// <summary>
		/// Adds four method slots after the base proxy's own count.
		/// </summary>
		protected override int VTableSize => base.VTableSize + 4;
    }
}
