/*
 * Possible module states, carried by ModuleStateMessage to report a module's condition.
 */
namespace ModuleApi;

public enum EModuleState
{
    Idle,
    UpAndRunning,
    Processing,
    Warning,
    Error,
}
