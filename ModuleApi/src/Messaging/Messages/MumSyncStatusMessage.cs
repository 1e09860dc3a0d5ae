/*
 * Message reporting whether a sync succeeded and when it last updated.
 */
using System;

namespace ModuleApi.Messaging.Messages
{
    public record MumSyncStatusMessage : Message
    {
        public required bool IsSuccess { get; init; }
        public required DateTimeOffset LastUpdate { get; init; }
    }
}
