/*
 * Empty base record, and Messenger only publishes and subscribes types deriving from it.
 */
namespace ModuleApi.Messaging;

public abstract record Message
{
}
