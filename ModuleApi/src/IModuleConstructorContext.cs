using SharedLogging.Abstractions;
namespace ModuleApi
{
    /// <summary>
    /// Modules won't have direct access to main, so this is the way for them to interact with it.
    /// </summary>
    public interface IModuleConstructorContext
    {
        /// <summary>
        /// Receiving and sending go through separate services.
        /// </summary>
        Messaging.IMessageSubscriber MessageSubscriber { get; }
        Messaging.IMessagePublisher MessagePublisher { get; }
        
        /// <summary>
        /// A way for modules to execute synchronization tasks on the main app's core.
        /// By default, the main app runs MUM without the Talnerel module, thus the stuff Talnerel requires to do
        /// might need to be synchronized by other modules at specific points in time.
        /// </summary>
        IModuleSynchronizationService SyncService { get; }
        INamedLoggerProvider LoggerProvider { get; }
        /// <summary>
        /// Typed as IPopupManagerConfig rather than IPopupManager so modules can Map their own
        /// views, as MapPopupsAutomatically does.
        /// </summary>
        IPopupManagerConfig PopupManager { get; }
    }
}
