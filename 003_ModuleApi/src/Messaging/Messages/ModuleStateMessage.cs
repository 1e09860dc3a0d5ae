using ModuleApi;
using ModuleApi.Messaging;

namespace ModuleApi.Messaging.Messages;

/// <summary>
/// Reports one module's state to the host; ModuleKey is expected to be one of the ModulesKeys
/// values.
/// </summary>
public class ModuleStateMessage : Message
{
    public ModuleStateMessage(string moduleKey, EModuleState moduleState)
    {
        ModuleKey = moduleKey;
        ModuleState = moduleState;
    }

    public string ModuleKey { get; }
    public EModuleState ModuleState { get; }
}
