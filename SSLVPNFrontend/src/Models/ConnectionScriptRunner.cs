/*
 * Runs a registered connection-up or connection-down script at most once per registration.
 * `RegisterScriptsPaths` stores both paths, and `RunScript` picks the path for the requested type.
 * It then passes the login and address to the script as environment variables, awaits it, and
 * clears that path. A second `RunScript` call for the same type does nothing until paths are
 * registered again.
 */
using SharedLogging.Abstractions;
using SSLVPNCommon.Utils.Scripts;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SSLVPNFrontend.Models;

public class ConnectionScriptRunner
{
    /// <summary>
    /// Null before registration and after the matching script has run; null or empty both mean
    /// there is nothing to run.
    /// </summary>
    private string _upScriptPath;
    private string _downScriptPath;

    private readonly ILog _logger;

    public ConnectionScriptRunner(INamedLoggerProvider namedLoggerProvider)
    {
        _logger = namedLoggerProvider.GetLogger("VpnScripts");
    }

    /// <summary>
    /// Register scripts paths, so client can run scripts on events
    /// </summary>
    /// <param name="upScriptPath">empty/"" - no need to run</param>
    /// <param name="downScriptPath">empty/""</param>
    internal void RegisterScriptsPaths(string upScriptPath, string downScriptPath)
    {
        _upScriptPath = upScriptPath;
        _downScriptPath = downScriptPath;
    }

    public async Task RunScript(ScriptType scriptType, string envVarLogin, string envVarAddress)
    {
        // An unknown `ScriptType` throws here, before anything is executed.
        var scriptPath = ScriptPathByType(scriptType);

        if (string.IsNullOrEmpty(scriptPath))
            return;

        var envVars = new Dictionary<string, string>
        {
            { VpnScripts.NsUsername, envVarLogin },
            { VpnScripts.NsAddress,  envVarAddress}
        };

        await VpnScripts.ExecuteAsync(_logger, scriptPath, envVars);

        // The path is cleared only after the await completes. If `ExecuteAsync` throws, the path
        // stays set and a later call runs the script again.
        switch (scriptType)
        {
            case ScriptType.ConnectionDownScript:
                _downScriptPath = null;
                break;

            case ScriptType.ConnectionUpScript:
                _upScriptPath = null;
                break;

            default:
                throw new System.NotImplementedException();
        }
    }

    private string ScriptPathByType(ScriptType scriptType) =>
        scriptType switch
        {
            ScriptType.ConnectionDownScript => _downScriptPath,
            ScriptType.ConnectionUpScript => _upScriptPath,
            _ => throw new System.NotImplementedException()
        };
}
