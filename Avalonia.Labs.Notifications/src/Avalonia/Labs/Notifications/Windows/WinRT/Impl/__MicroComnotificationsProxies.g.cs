#pragma warning disable CS0169, CS0414, CS0649

using System;
using System.Runtime.InteropServices;
using MicroCom.Runtime;
using __MicroComnotifications_ABI = Avalonia.Labs.Notifications.Windows.WinRT.Impl;

namespace Avalonia.Labs.Notifications.Windows.WinRT.Impl
{
    internal unsafe class __MicroComIUserNotificationProxy : __MicroComIInspectableProxy, IUserNotification
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void __MicroComModuleInit()
        {
            MicroComRuntime.Register(typeof(IUserNotification),
                new System.Guid("ADF7E52F-4E53-42D5-9C33-EB5EA515B23E"),
                (p, owns) => new __MicroComIUserNotificationProxy(p, owns));
        }

        protected __MicroComIUserNotificationProxy(nint nativePointer, bool ownsHandle) : base(nativePointer, ownsHandle)
        {
        }

        protected override int VTableSize => base.VTableSize + 4;
    }

    internal unsafe class __MicroComIUserNotificationChangedEventArgsProxy : __MicroComIInspectableProxy, IUserNotificationChangedEventArgs
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void __MicroComModuleInit()
        {
            MicroComRuntime.Register(typeof(IUserNotificationChangedEventArgs),
                new System.Guid("B6BD6839-79CF-4B25-82C0-0CE1EEF81F8C"),
                (p, owns) => new __MicroComIUserNotificationChangedEventArgsProxy(p, owns));
        }

        protected __MicroComIUserNotificationChangedEventArgsProxy(nint nativePointer, bool ownsHandle) : base(nativePointer, ownsHandle)
        {
        }

        protected override int VTableSize => base.VTableSize + 2;
    }
}
