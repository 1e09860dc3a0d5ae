using ModuleApi;

namespace SSLVPNClientFrontend.Services.AgentState;

/// <summary>
/// Keeps one state per module key; every update returns the recomputed global state, so callers
/// need not query it separately.
/// </summary>
internal interface IModulesStatesHandler
{
    /// <summary>
    /// Add the state inside the dictionary.
    /// If the state in empty, it will get removed.
    /// Compute the global state of the client and return it. 
    /// </summary>
    /// <param name="moduleKey">Module key</param>
    /// <param name="moduleState">Module state</param>
    /// <returns>Global client state</returns>
    EModuleState AggregateModulesStatesToGlobalAgentState(string moduleKey, EModuleState moduleState);

    /// <summary>
    /// Get state of module. If it's inactive, it will return a null safe value.
    /// </summary>
    EModuleState? GetModuleState(string moduleKey);
}
