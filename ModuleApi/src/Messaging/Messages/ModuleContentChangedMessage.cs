/*
 * Message naming, by its module key, a module whose content has changed.
 */
namespace ModuleApi.Messaging.Messages
{
    /// <param name="ModuleKey"><see cref="IModuleApi.ModuleKey"/></param>
    public record ModuleContentChangedMessage : Message
    {
        public required string ModuleKey { get; init; }
    }
}
