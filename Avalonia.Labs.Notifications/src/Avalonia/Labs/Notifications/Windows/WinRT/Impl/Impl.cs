/*
 * Ties six WinRT notification and XML interfaces to proxy classes for the MicroCom runtime. Each
 * proxy registers itself when the module loads, giving the runtime the interface type, its GUID
 * and a factory lambda. The runtime can then wrap a native pointer in the matching proxy. Each
 * proxy also reports how many vtable slots its interface adds on top of the inspectable base it
 * derives from.
 */
using System;
using System.Runtime.CompilerServices;
using MicroCom.Runtime;

namespace Avalonia.Labs.Notifications.Windows.WinRT.Impl
{
    /// <summary>
    /// Proxy for IScheduledToastNotification; it carries no behaviour of its own beyond
    /// registration and its vtable size.
    /// </summary>
    internal class __MicroComIScheduledToastNotificationProxy : __MicroComIInspectableProxy, IScheduledToastNotification 
    {
        /// <summary>
        /// A module initializer runs before any other code in this module reads a static field or
        /// calls a method, so the mapping is in place before any lookup.
        /// </summary>
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void __MicroComModuleInit() 
        { 
            // The lambda passes the ownership flag through unchanged, so the runtime decides
            // whether the new proxy owns the native reference.
            global::MicroCom.Runtime.MicroComRuntime.Register(typeof(global::Avalonia.Labs.Notifications.Windows.WinRT.IScheduledToastNotification), new System.Guid("79F577F8-0DE7-48CD-9740-9B370490C838"), (p, owns) => new __MicroComIScheduledToastNotificationProxy(p, owns));
        }
        
        /// <summary>
        /// The constructor is protected, so instances come from the registered factory lambda or a
        /// subclass rather than direct construction.
        /// </summary>
        protected __MicroComIScheduledToastNotificationProxy(System.IntPtr nativePointer, bool ownsHandle) : base(nativePointer, ownsHandle)
        {
        }
        
        /// <summary>
        /// Six slots follow the inherited ones. If the base reports N slots, this proxy reports N +
        /// 6.
        /// </summary>
        protected override int VTableSize => base.VTableSize + 6;
    }
    /// <summary>
    /// Proxy for IXmlDocument, registered the same way under its own GUID.
    /// </summary>
    internal class __MicroComIXmlDocumentProxy : __MicroComIInspectableProxy, IXmlDocument 
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void __MicroComModuleInit() 
        { 
            global::MicroCom.Runtime.MicroComRuntime.Register(typeof(global::Avalonia.Labs.Notifications.Windows.WinRT.IXmlDocument), new System.Guid("F7F3A506-1E87-42D6-BCFB-B8C809FA5494"), (p, owns) => new __MicroComIXmlDocumentProxy(p, owns));
        }
        
        protected __MicroComIXmlDocumentProxy(System.IntPtr nativePointer, bool ownsHandle) : base(nativePointer, ownsHandle)
        {
        }
        
        /// <summary>
        /// No slots are added here, so the size equals the base size.
        /// </summary>
        protected override int VTableSize => base.VTableSize;
    }
    internal class __MicroComIToastNotificationManagerStaticsProxy : __MicroComIInspectableProxy, IToastNotificationManagerStatics 
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void __MicroComModuleInit() 
        { 
            // The proxy is created only for the type and GUID given here; a different GUID would
            // not resolve to this class.
            global::MicroCom.Runtime.MicroComRuntime.Register(typeof(global::Avalonia.Labs.Notifications.Windows.WinRT.IToastNotificationManagerStatics), new System.Guid("50AC103F-D235-4598-BBEF-98FE4D1A3AD4"), (p, owns) => new __MicroComIToastNotificationManagerStaticsProxy(p, owns));
        }
        
        protected __MicroComIToastNotificationManagerStaticsProxy(System.IntPtr nativePointer, bool ownsHandle) : base(nativePointer, ownsHandle)
        {
        }
        
        /// <summary>
        /// Two slots are added beyond the base.
        /// </summary>
        protected override int VTableSize => base.VTableSize + 2;
    }
    internal class __MicroComIToastNotification2Proxy : __MicroComIInspectableProxy, IToastNotification2 
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void __MicroComModuleInit() 
        { 
            global::MicroCom.Runtime.MicroComRuntime.Register(typeof(global::Avalonia.Labs.Notifications.Windows.WinRT.IToastNotification2), new System.Guid("9DFB9FD1-143A-490E-90BF-B9FBA7132DE7"), (p, owns) => new __MicroComIToastNotification2Proxy(p, owns));
        }
        
        protected __MicroComIToastNotification2Proxy(System.IntPtr nativePointer, bool ownsHandle) : base(nativePointer, ownsHandle)
        {
        }
        
        /// <summary>
        /// Like the scheduled notification proxy, this one adds six slots.
        /// </summary>
        protected override int VTableSize => base.VTableSize + 6;
    }
    internal class __MicroComIToastNotificationFactoryProxy : __MicroComIInspectableProxy, IToastNotificationFactory 
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void __MicroComModuleInit() 
        { 
            global::MicroCom.Runtime.MicroComRuntime.Register(typeof(global::Avalonia.Labs.Notifications.Windows.WinRT.IToastNotificationFactory), new System.Guid("04124B20-82C6-4229-B109-FD9ED4662B53"), (p, owns) => new __MicroComIToastNotificationFactoryProxy(p, owns));
        }
        
        protected __MicroComIToastNotificationFactoryProxy(System.IntPtr nativePointer, bool ownsHandle) : base(nativePointer, ownsHandle)
        {
        }
        
        /// <summary>
        /// A single slot is added beyond the base.
        /// </summary>
        protected override int VTableSize => base.VTableSize + 1;
    }
    internal class __MicroComIXmlDocumentIOProxy : __MicroComIInspectableProxy, IXmlDocumentIO 
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void __MicroComModuleInit() 
        { 
            global::MicroCom.Runtime.MicroComRuntime.Register(typeof(global::Avalonia.Labs.Notifications.Windows.WinRT.IXmlDocumentIO), new System.Guid("6CD0E74E-EE65-4489-9EBF-CA43E87BA637"), (p, owns) => new __MicroComIXmlDocumentIOProxy(p, owns));
        }
        
        protected __MicroComIXmlDocumentIOProxy(System.IntPtr nativePointer, bool ownsHandle) : base(nativePointer, ownsHandle)
        {
        }
        
        /// <summary>
        /// A single slot is added, the same count as the factory proxy above.
        /// </summary>
        protected override int VTableSize => base.VTableSize + 1;
    }
}
