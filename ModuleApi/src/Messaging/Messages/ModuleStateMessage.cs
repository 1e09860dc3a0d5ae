/*
 * Message reporting a module's state by its key; object initializers must set both properties.
 */
using ModuleApi;
using ModuleApi.Messaging;

namespace ModuleApi.Messaging.Messages;

public record ModuleStateMessage : Message
{
    public required string ModuleKey { get; init; }
    public required EModuleState ModuleState { get; init; }
}
