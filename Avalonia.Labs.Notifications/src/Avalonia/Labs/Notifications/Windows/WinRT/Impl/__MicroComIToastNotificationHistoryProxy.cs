/*
 * Maps IToastNotificationHistory to its GUID and to this proxy in the MicroCom runtime. Native
 * pointers of that interface then come back as managed objects built on the IInspectable proxy.
 */
using Avalonia.Labs.Notifications.Windows.WinRT;
using Avalonia.MicroCom;
using System;

namespace Avalonia.Labs.Notifications.Windows.WinRT.Impl
{
    internal class __MicroComIToastNotificationHistoryProxy :
    __MicroComIInspectableProxy, IToastNotificationHistory
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
		internal static void __MicroComModuleInit()
		{
			// Registration runs once per module load through the module initializer, ahead of
			// other code in the module.
			global::MicroCom.Runtime.MicroComRuntime.Register(
				typeof(IToastNotificationHistory),
				new global::System.Guid("{5CADDC63-01D3-4C97-986F-0533483FEE14}"),
				(IntPtr ptr, bool owns) => new __MicroComIToastNotificationHistoryProxy(ptr, owns)
			);
		}

		protected __MicroComIToastNotificationHistoryProxy(IntPtr nativePointer, bool ownsHandle) : base(
			nativePointer,
			ownsHandle)
		{
		}
		/// <summary>
		/// Seven slots follow the base ones.
		/// </summary>
		protected override int VTableSize => base.VTableSize + 7;
    }
}
