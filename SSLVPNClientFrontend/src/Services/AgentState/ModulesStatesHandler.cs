using ModuleApi;

namespace SSLVPNClientFrontend.Services.AgentState;

/// <summary>
/// The global state is the most serious module state: Error, then Warning, Processing and
/// UpAndRunning; an Idle module is inactive and leaves the dictionary.
/// </summary>
internal sealed class ModulesStatesHandler : IModulesStatesHandler
{
    private static readonly EModuleState[] Severity = [EModuleState.Error, EModuleState.Warning, EModuleState.Processing, EModuleState.UpAndRunning];
    private readonly Dictionary<string, EModuleState> _states = [];

    public EModuleState AggregateModulesStatesToGlobalAgentState(string moduleKey, EModuleState moduleState)
    {
        lock (_states)
        {
            if (moduleState == EModuleState.Idle)
            {
                _states.Remove(moduleKey);
            }
            else
            {
                _states[moduleKey] = moduleState;
            }
            return Severity.FirstOrDefault(s => _states.ContainsValue(s), EModuleState.Idle);
        }
    }

    public EModuleState? GetModuleState(string moduleKey)
    {
        lock (_states)
        {
            return _states.TryGetValue(moduleKey, out var state) ? state : null;
        }
    }
}
