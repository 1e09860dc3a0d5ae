/*
 * Makes INotificationVisual usable through MicroCom. On module load, the interface type and GUID
 * are registered with a factory that builds this proxy around a pointer and its ownership flag.
 */
using Avalonia.Labs.Notifications.Windows.WinRT;
using Avalonia.MicroCom;
using System;

namespace Avalonia.Labs.Notifications.Windows.WinRT.Impl
{
    internal class __MicroComINotificationVisualProxy :
    __MicroComIInspectableProxy, INotificationVisual
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
		internal static void __MicroComModuleInit()
		{
			global::MicroCom.Runtime.MicroComRuntime.Register(
				typeof(INotificationVisual),
				new global::System.Guid("{68835B8E-AA56-4E11-86D3-5F9A6957BC5B}"),
				(IntPtr ptr, bool owns) => new __MicroComINotificationVisualProxy(ptr, owns)
			);
		}

		protected __MicroComINotificationVisualProxy(IntPtr nativePointer, bool ownsHandle) : base(
			nativePointer,
			ownsHandle)
		{
		}
		/// <summary>
		/// Counts four slots beyond the base, so the table covers both inherited and own methods.
		/// </summary>
		protected override int VTableSize => base.VTableSize + 4;
    }
}
