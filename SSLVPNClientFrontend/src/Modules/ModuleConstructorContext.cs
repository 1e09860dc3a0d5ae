/*
 * Bundles the messaging, synchronization, logging and popup services handed to a module at
 * construction into one record with init-only properties.
 */
using ModuleApi;
using ModuleApi.Messaging;
using SharedLogging.Abstractions;

namespace SSLVPNClientFrontend.Modules;

internal record ModuleConstructorContext : IModuleConstructorContext {
    /// <summary>
    /// Because every property is required, any object initializer that omits one of these five
    /// services fails to compile.
    /// </summary>
    public required IMessageSubscriber MessageSubscriber { get; init; }
    public required IMessagePublisher MessagePublisher { get; init; }
    public required IModuleSynchronizationService SyncService { get; init; }
    public required INamedLoggerProvider LoggerProvider { get; init; }
    public required IPopupManagerConfig PopupManager { get; init; }
}
