/*
 * Runs one OpenVPN child process and drives it through its TCP management interface on the
 * loopback address. StartOpenVpnAsync launches the process, connects the socket, and starts a
 * background loop. That loop reads the socket, splits the data into lines and sends each line to
 * one of three paths: the management-password prompt, '>' real-time notifications, or replies to
 * the command in flight. Commands wait in a queue and go out one at a time, guarded by a
 * semaphore, and each reply goes to the handler stored with its command. Lifecycle and OpenVPN
 * status share one object, which also serves as the lock, and every lifecycle move goes through
 * SetInternalStateIf. DisposeAsync sends SIGTERM, stops the loop, waits for the process or kills
 * it, and then releases everything.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SharedFilesLocation;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using Serilog.Events;
using SSLVPNCommon.Models.Vpn;
using SSLVPNService.Configuration;
using SSLVPNService.Helpers;
using SSLVPNService.Infrastructure;
using SSLVPNService.Models.Vpn;

namespace SSLVPNService.Services.VPN;

internal sealed class ManagementInterface : IAsyncDisposable
{
    private readonly ILog _logger;

    private readonly IFilesPermissions _filesPermissions;

    /// <summary>
    /// Always the IPv4 loopback address, which is why the socket below is created with
    /// AddressFamily.InterNetwork.
    /// </summary>
    private readonly string _host;

    private readonly int _port;

    /// <summary>
    /// Configured in the constructor but started only by StartOpenVpnProcessAsync, so the
    /// constructor spawns nothing.
    /// </summary>
    private readonly Process _process;

    /// <summary>
    /// GetHexString writes two hex characters per byte, so 256 / 4 = 64 characters, which is 32
    /// random bytes.
    /// </summary>
    private const int _managementPasswordStrengthInBits = 256;

    /// <summary>
    /// Sent in reply to the interface's "ENTER PASSWORD:" prompt, and logged only as asterisks.
    /// </summary>
    private readonly string _managementPassword;

    /// <summary>
    /// Holds the same password in a file whose path goes on the OpenVPN command line, so both ends
    /// share the secret.
    /// </summary>
    private readonly ManagementInterfacePasswordFile _managementPasswordFile;

    /// <summary>
    /// One connection, used both for writing commands and for reading replies and notifications.
    /// </summary>
    private readonly Socket _socket;

    /// <summary>
    /// Set at most once by StartListeningForMessages, awaited by StopListeningThread and disposed
    /// last.
    /// </summary>
    private Task? _listeningTask;

    /// <summary>
    /// Stops the read loop, and is linked into every SendCommandAndWaitAsync wait so pending waits
    /// end on shutdown.
    /// </summary>
    private readonly CancellationTokenSource _listeningTokenSource;

    private readonly StateChangeHandler _stateChangeHandler;

    private readonly OpenVpnStateChangeHandler _openvpnStateChangeHandler;

    private readonly TunnelUpDownHandler _tunnelUpDownHandler;

    /// <summary>
    /// Commands waiting to be sent. SendNextCommandAsync takes one only when no command is in
    /// flight.
    /// </summary>
    private readonly ConcurrentQueue<ManagementCommand> _commandsToProcess;

    /// <summary>
    /// The command whose reply is being read; null means the next queued command may go out.
    /// </summary>
    private ManagementCommand? _currentCommand;

    /// <summary>
    /// Not reentrant. HandleCommandResponseAsync releases it before calling UnQueueCommandAsync,
    /// which takes it again.
    /// </summary>
    private readonly SemaphoreSlim _currentCommandMutex = new(1, 1);

    /// <summary>
    /// Becomes true only after the management password is accepted. DisconnectManagementInterface
    /// sends SIGTERM only when it is true.
    /// </summary>
    private bool _canSendCommand;

    private delegate void MessageHandler(string message);

    /// <summary>
    /// Also the lock object for InternalState, Status, LastUpdateTimeUtc and LocalIp. Always read
    /// and write these under lock(this field).
    /// </summary>
    private readonly OpenvpnStatusInfo _currentOpenvpnStatusInfo = new();

    /// <summary>
    /// Set by SendPassword and passed to the tunnel handler together with the local IP once the
    /// state is Connected.
    /// </summary>
    private string _currentUsername = string.Empty;

    /// <summary>
    /// Makes DisposeAsync run only once, and stops SetErrorState from raising events after
    /// disposal.
    /// </summary>
    private bool _disposedValue;

    /// <summary>
    /// Starts as OnPassword. OnPassword replaces it after the first credential request, so every
    /// later PASSWORD notification disconnects.
    /// </summary>
    private Func<string, Task> _processOnPassword;

    /// <summary>
    /// Construct a new ManagementInterface instance allows to control an OpenVPN process.
    /// </summary>
    /// <param name="loggerProvider">The logger provider.</param>
    /// <param name="sessionUser">The session user.</param>
    /// <param name="filesPermissions">The files permissions.</param>
    /// <param name="ovpnConfigFilePath">The path to a specific OpenVPN config file to use.</param>
    /// <param name="stateChangeHandler">The state change handler.</param>
    /// <param name="openvpnStateChangeHandler">The openvpn state change handler.</param>
    /// <param name="tunnelUpDownEvents">The openvpn up and down status change handler.</param>
    /// <param name="logLevel">The log level of OpenVPN process</param>
    internal ManagementInterface(
        INamedLoggerProvider loggerProvider,
        string sessionUser,
        IFilesPermissions filesPermissions,
        string ovpnConfigFilePath,
        StateChangeHandler stateChangeHandler,
        OpenVpnStateChangeHandler openvpnStateChangeHandler,
        OpenVpnTunnelHandlerEvents tunnelUpDownEvents,
        LogEventLevel logLevel = LogEventLevel.Information)
    {
        _logger = loggerProvider.GetLogger(nameof(ManagementInterface));
        _filesPermissions = filesPermissions;

        _stateChangeHandler = stateChangeHandler;
        _openvpnStateChangeHandler = openvpnStateChangeHandler;
        _processOnPassword = OnPassword;
        _tunnelUpDownHandler = new TunnelUpDownHandler(loggerProvider, sessionUser, tunnelUpDownEvents);

        _host = "127.0.0.1";
        // The port is chosen here, before the process exists. The same value goes into the OpenVPN
        // arguments and into ConnectAsync later.
        _port = ManagementInterfaceHelper.FindAvailablePort(_logger);

        // Starting credentials.
        _managementPassword = RandomNumberGenerator.GetHexString(_managementPasswordStrengthInBits / 4);
        // Must be created before the start info, because its FilePath is part of the argument
        // string built below.
        _managementPasswordFile = new ManagementInterfacePasswordFile(loggerProvider, filesPermissions, _managementPassword);

        // Program start info.
        _process = new Process
        {
            EnableRaisingEvents = true,
            StartInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                Arguments = ManagementInterfaceHelper.BuildOpenvpnArguments(
                    _host,
                    _port,
                    _managementPasswordFile.FilePath,
                    ovpnConfigFilePath,
                    logLevel,
                    _filesPermissions),
                FileName = OpenvpnSettings.OvpnExecutablePath(),
                WorkingDirectory = OpenvpnSettings.WorkingDirPath()
            }
        };
        // Created unconnected. StartOpenVpnProcessAsync connects it once the child process is
        // listening.
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        _listeningTokenSource = new CancellationTokenSource();

        _commandsToProcess = new ConcurrentQueue<ManagementCommand>();
        _logger.LogDebugDump("Created.");
    }

    /// <summary>
    /// Reads under the shared lock so the value is consistent with SetInternalStateIf, which runs
    /// on other threads.
    /// </summary>
    private ManagementInterfaceState GetInternalState()
    {
        lock (_currentOpenvpnStatusInfo)
        {
            return _currentOpenvpnStatusInfo.InternalState;
        }
    }

    /// <summary>
    /// Compare-and-set on the lifecycle state. A null accepted list means the move is
    /// unconditional. The return value is the state before the call, so callers compare it with
    /// what they expected to learn whether the move happened. Example: with state Idle and accepted
    /// {Idle}, asking for Starting sets Starting and returns Idle. If the state is Running, nothing
    /// changes and Running is returned.
    /// </summary>
    private async Task<ManagementInterfaceState> SetInternalStateIf(
        ManagementInterfaceState wantedNewState,
        ManagementInterfaceState[]? acceptedPreviousState)
    {
        ManagementInterfaceState state;
        ManagementInterfaceState newState;

        lock (_currentOpenvpnStatusInfo)
        {
            state = _currentOpenvpnStatusInfo.InternalState;

            // The check and the write share one lock, so two callers can never both see the same
            // old state and both win.
            if (acceptedPreviousState == null || acceptedPreviousState.Contains(state))
            {
                _currentOpenvpnStatusInfo.InternalState = wantedNewState;
            }

            newState = _currentOpenvpnStatusInfo.InternalState;
        }

        // The state-change callback runs outside the lock and only when the value really changed.
        // A rejected move or a repeated move to the same state raises no event.
        if (state != newState)
        {
            _logger.LogDebugDump(
                "Updating state",
                ("OldState", state),
                ("NewState", newState),
                ("wantedNewState", wantedNewState));

            await _stateChangeHandler(newState);
        }

        return state;
    }

    /// <summary>
    /// Called only after StartOpenVpnAsync has moved the state to Starting. On failure it throws
    /// ArgumentException. If the socket cannot connect it first kills the process.
    /// </summary>
    private async Task StartOpenVpnProcessAsync()
    {
        _logger.LogDebugDump("Starting OpenVPN process.", ("Arguments", _process.StartInfo.Arguments));

        _process.Start();

        _logger.LogDebugDump("OpenVPN process started.", ("ProcessId", _process.Id));

        ProcessTracker.Add(_process);

        // Catches an immediate crash right after Start. A clean exit code of zero falls through,
        // and the connect loop then ends on HasExited.
        if (_process.HasExited && _process.ExitCode != default)
        {
            throw new ArgumentException(LogHelpers.DumpKeyAndValuesToString("OpenVPN failed to start properly.", ("Exit code", _process.ExitCode)));
        }

        _logger.LogDebugDump("OpenVPN process started");

        // Wait up to 5 seconds for the management interface to start and allow connections
        TimeSpan maxRetryTime = TimeSpan.FromSeconds(5);
        Stopwatch retryStopwatch = Stopwatch.StartNew();

        // Retries for up to five seconds. The loop also stops as soon as the process exits or the
        // socket connects.
        while (!_process.HasExited && !_socket.Connected && retryStopwatch.Elapsed < maxRetryTime)
        {
            try
            {
                await _socket.ConnectAsync(_host, _port);
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionRefused && retryStopwatch.Elapsed < maxRetryTime)
            {
                _logger.LogDebugDump("The socket cannot be connected yet.");
                // Used as a 100 ms pause between connect attempts that also returns early if
                // OpenVPN exits.
                _process.WaitForExit(100);
            }
            catch (Exception e)
            {
                _logger.LogDump(ELogSeverity.Error, e, "Exception while attempting first connection on socket, killing process");
                KillOpenVpnProcess();
                throw new ArgumentException("OpenVPN failed to start properly (Management interface not present)");
            }
        }

        // Check for errors.
        if (!_socket.Connected)
        {
            // Reached on timeout or when the process exits before listening. The process is killed
            // so no orphan is left.
            _logger.LogDump(ELogSeverity.Error, "Failed to connect to the management interface socket, killing process");
            KillOpenVpnProcess();
            throw new ArgumentException("Failed to connect to the management interface socket");
        }
        // The process may have started listening and then exited. A nonzero code still counts as a
        // failed start.
        if (_process.HasExited && _process.ExitCode != 0)
        {
            throw new ArgumentException($"OpenVPN failed to start properly (exit code {_process.ExitCode})");
        }

        _logger.LogDebugDump("Successfully connected on Management Interface.",
            ("Host", _host),
            ("Port", _port));

        _logger.LogDebugDump("Start listening for messages from OpenVPN Management Interface");
        // Only a Starting state may become Running. Anything else means a concurrent state change,
        // such as a disconnect, happened during startup.
        ManagementInterfaceState previousState = await SetInternalStateIf(
            ManagementInterfaceState.Running,
            new[] { ManagementInterfaceState.Starting });

        if (previousState != ManagementInterfaceState.Starting)
        {
            _logger.LogDump(ELogSeverity.Error, "InternalState was not the expected one",
                ("ExpectedState", ManagementInterfaceState.Starting),
                ("PreviousState", previousState));
            throw new InvalidOperationException("Unexpected state");
        }

        // The read loop starts only after the state is Running, because it exits at once on Closed
        // or ManagementAuthFailed.
        StartListeningForMessages();
    }

    /// <summary>
    /// Public entry point. Only an Idle instance starts a process; every other state throws
    /// InvalidOperationException and leaves the state as it was.
    /// </summary>
    internal async Task StartOpenVpnAsync()
    {
        _logger.LogDebugDump("Starting OpenVPN");

        ManagementInterfaceState previousState = await SetInternalStateIf(
            ManagementInterfaceState.Starting,
            new[] { ManagementInterfaceState.Idle });

        // previousState is the state before the attempted move. Only Idle means this call won the
        // move to Starting.
        switch (previousState)
        {
            case ManagementInterfaceState.Idle:
            {
                await StartOpenVpnProcessAsync();
                break;
            }
            case ManagementInterfaceState.Starting:
            {
                _logger.LogDebugDump("InternalState was not expected to be starting");
                throw new InvalidOperationException("OpenVPN instance is already starting");
            }
            case ManagementInterfaceState.Closing:
            {
                _logger.LogDebugDump("InternalState was not expected to be closing");
                throw new InvalidOperationException("OpenVPN instance is stopping");
            }
            case ManagementInterfaceState.Running:
            {
                _logger.LogDebugDump("InternalState was not expected to be running");
                throw new InvalidOperationException("OpenVPN instance is running");
            }
            case ManagementInterfaceState.WaitingCredential:
            {
                _logger.LogDebugDump("InternalState was not expected to be waiting for credential");
                throw new InvalidOperationException("OpenVPN instance is waiting for credential");
            }
            // Covers states with no case of their own, such as Closed and ManagementAuthFailed.
            default:
            {
                _logger.LogDebugDump("Unexpected InternalState while starting openvpn",
                    ("PreviousState", previousState));
                throw new InvalidOperationException("OpenVPN instance is stopping");
            }
        }
    }

    /// <summary>
    /// Valid only after OnPassword has moved the state to WaitingCredential. The state goes back to
    /// Running before the username and password are written.
    /// </summary>
    internal async Task SendCredentialsToOpenVpnAsync(OpenVpnCredentials credentials)
    {
        _logger.LogDebugDump("OpenVPN is already waiting for Credentials, simply send credentials");

        ManagementInterfaceState previousState = await SetInternalStateIf(
            ManagementInterfaceState.Running,
            new[] { ManagementInterfaceState.WaitingCredential });

        // Each case other than WaitingCredential throws, and the state stays as it was.
        switch (previousState)
        {
            case ManagementInterfaceState.Idle:
            {
                _logger.LogDebugDump("InternalState was not expected to be Idle");
                throw new InvalidOperationException("OpenVPN instance is idle");
            }
            case ManagementInterfaceState.Starting:
            {
                _logger.LogDebugDump("InternalState was not expected to be starting");
                throw new InvalidOperationException("OpenVPN instance is already starting");
            }
            case ManagementInterfaceState.Closing:
            {
                _logger.LogDebugDump("InternalState was not expected to be closing");
                throw new InvalidOperationException("OpenVPN instance is stopping");
            }
            case ManagementInterfaceState.Running:
            {
                _logger.LogDebugDump("InternalState was not expected to be running");
                throw new InvalidOperationException("OpenVPN instance is running");
            }
            case ManagementInterfaceState.WaitingCredential:
            {
                await SendPassword(credentials.Username, credentials.Password);
                break;
            }
            default:
            {
                _logger.LogDebugDump("Unexpected InternalState while starting openvpn",
                    ("PreviousState", previousState));
                throw new InvalidOperationException("OpenVPN instance is stopping");
            }
        }
    }

    /// <summary>
    /// Guards against starting a second read loop on the same socket.
    /// </summary>
    private void StartListeningForMessages()
    {
        if (_listeningTask == null)
        {
            _listeningTask = Task.Run(ListenForMessages);
        }
    }

    /// <summary>
    /// Runs on a thread-pool task. It keeps reading until cancellation, a fatal OpenVPN status, a
    /// failed management login, or Closed.
    /// </summary>
    private async Task ListenForMessages()
    {
        _logger.LogDebugDump("Listening thread loop started.");
        try
        {
            // The exit conditions are checked again after each read, so a SIGTERM reply that sets
            // Closed ends the loop on the next pass.
            while (!_listeningTokenSource.IsCancellationRequested &&
                   !GetOpenvpnState().IsFatalError() &&
                   GetInternalState() is not (ManagementInterfaceState.ManagementAuthFailed or
                       ManagementInterfaceState.Closed))
            {
                await ReadFromSocketAsync(_listeningTokenSource.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // Harmless. Listening was canceled.
            _logger.LogDump(ELogSeverity.Info, "Listening canceled.");
        }
        catch (SocketException e)
        {
            _logger.LogDump(ELogSeverity.Error, e, "Socket exception while waiting for message, the management interface might have been disconnected.", ("Code", e.ErrorCode));
            // A lost socket is reported as an OpenVPN error status unless shutdown is already in
            // progress (see SetErrorState).
            await SetErrorState(OpenvpnState.Error);
        }
        catch (Exception e)
        {
            _logger.Log(ELogSeverity.Error, e, "Exception while waiting for message.");
        }

        _logger.LogDebugDump("Listening thread loop exited.");
    }

    /// <summary>
    /// Sends "state" and parses each reply line. It returns Undefined if no line parses or the wait
    /// times out.
    /// </summary>
    private async Task<OpenvpnState> PollStateAsync()
    {
        OpenvpnState status = OpenvpnState.Undefined;
        await SendCommandAndWaitAsync("state", data =>
        {
            OpenvpnStatusInfo? info = ManagementInterfaceHelper.ParseOpenvpnState(data, _logger);
            if (info != null)
            {
                status = info.Status;
            }
        });
        // status was set inside the handler, so it holds the last line that parsed before END or
        // the timeout.
        return status;
    }

    /// <summary>
    /// Both commands use the fixed "Auth" realm and values escaped for OpenVPN quoting. Each waits
    /// for its reply before the next step.
    /// </summary>
    private async Task<OpenvpnState> SendPassword(string username, string? password)
    {
        string escapedUsername = ManagementInterfaceHelper.EscapeForOpenVpn(username);
        // The username goes first; the password command below completes the pair.
        await SendCommandAndWaitAsync($"username \"Auth\" \"{escapedUsername}\"", null);
        // Stored only after the username command finishes, so OnRealtimeState can link the tunnel
        // IP to this user.
        _currentUsername = username;
        if (password != null)
        {
            string escapedPassword = ManagementInterfaceHelper.EscapeForOpenVpn(password);
            // We don't want to log the actual password, so just hide it with asterisks
            await SendCommandAndWaitAsync($"password \"Auth\" \"{escapedPassword}\"", "password \"Auth\" \"********\"", null);
        }
        else
        {
            _logger.Log(ELogSeverity.Warn, "User/password needed for auth but no password specified, sending empty password.");
            await SendCommandAndWaitAsync("password \"Auth\" \"\"", null);
        }

        _logger.LogDebugDump("Let chance to openvpn to update state to RECONNECTING: ping-restart");
        // Gives OpenVPN time to report a restart caused by bad credentials before the state is
        // polled.
        await Task.Delay(ServiceConfig.ReconnectChanceDelay);

        _logger.LogDebugDump("Get state (in case of state changed to RECONNECTING)");
        // Polls the state directly instead of waiting for a real-time notification.
        OpenvpnState status = await PollStateAsync();

        return status;
    }

    /// <summary>
    /// The initial _processOnPassword handler. It acts only on a request for 'Auth' credentials and
    /// moves Running to WaitingCredential.
    /// </summary>
    private async Task OnPassword(string data)
    {
        _logger.LogDebugDump("Password notification received.", ("Data", data));

        // Checked before the request text, so a verification failure is only logged and the state
        // does not change.
        if (data.Contains("Verification Failed"))
        {
            _logger.Log(ELogSeverity.Error, "User authentication failed");
            return;
        }

        // Ignores any other PASSWORD notification, for example a request for a different
        // credential type.
        if (!data.Contains("Need 'Auth' username/password"))
        {
            return;
        }

        // A move that fails here is logged but does not stop the handler from being swapped below.
        ManagementInterfaceState previousState = await SetInternalStateIf(
            ManagementInterfaceState.WaitingCredential,
            new[] { ManagementInterfaceState.Running });

        if (previousState != ManagementInterfaceState.Running)
        {
            _logger.LogDebugDump("InternalState was not the expected one",
                ("ExpectedState", ManagementInterfaceState.Running),
                ("PreviousState", previousState));
        }

        // After the first credential request, every later PASSWORD notification goes to this
        // lambda and shuts the interface down. Credentials are therefore supplied at most once per
        // instance.
        _processOnPassword = (_) =>
        {
            _logger.LogDebugDump("New password notification received. Disconnect openvpn", ("Data", data));
            return DisconnectManagementInterface();
        };
    }

    /// <summary>
    /// Waits for readability with a zero-length receive, then reads exactly what Socket.Available
    /// reports. A zero count means the peer closed or nothing is buffered; that is expected while
    /// Closing, and in other states a closed peer ends the listening as a lost socket. A message split across two reads is handled
    /// per chunk, so a line cut at the chunk boundary reaches ProcessLineAsync as two fragments.
    /// </summary>
    private async Task ReadFromSocketAsync(CancellationToken cancellationToken)
    {
        // Block until a message is available.
        await _socket.ReceiveAsync(Memory<byte>.Empty, SocketFlags.None, _listeningTokenSource.Token);
        // The zero-length receive above only signals readability, and Available tells how many
        // bytes can be read without blocking.
        int bytesAvailable = _socket.Available;
        if (bytesAvailable <= 0)
        {
            if (GetInternalState() != ManagementInterfaceState.Closing)
            {
                _logger.LogDebugDump("Invalid bytesAvailable.", ("BytesAvailable", bytesAvailable));
                // Readable with nothing to read: the peer has closed.
                if (_socket.Poll(0, SelectMode.SelectRead) && _socket.Available == 0)
                    throw new SocketException((int)SocketError.ConnectionReset);
            }

            // While Closing, an empty read is expected and the loop goes on until it is cancelled
            // or the state becomes Closed.
            return;
        }

        byte[] responseData = new byte[bytesAvailable];
        int receivedBytes = await _socket.ReceiveAsync(responseData, SocketFlags.None, cancellationToken);
        // A short read drops the whole chunk instead of parsing a partial buffer.
        if (receivedBytes != bytesAvailable)
        {
            _logger.LogDebugDump("Invalid receivedBytes.", ("ReceivedBytes", receivedBytes));
            return;
        }

        // NUL characters are removed and lines are split on CRLF. Empty entries are dropped, so
        // consecutive separators create no blank lines.
        string receivedString = Encoding.UTF8.GetString(responseData).Replace("\0", "");
        string[] splittedData = receivedString.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        foreach (string item in splittedData)
        {
            await ProcessLineAsync(item);
        }
    }

    /// <summary>
    /// Routes one line. The password prompt is checked before the '&gt;' test because the prompt
    /// has no prefix.
    /// </summary>
    private async Task ProcessLineAsync(string line)
    {
        // The interface asks for its own password when the connection opens, before it accepts any
        // command.
        if (line.StartsWith("ENTER PASSWORD:"))
        {
            // This will avoid tools to guess the management password. (more secure)
            _logger.LogDebugDump("Management password is required");
            await HandleManagementPasswordPromptAsync();
        }
        else if (!string.IsNullOrWhiteSpace(line))
        {
            // '>' marks an unsolicited real-time notification. The prefix is removed before
            // dispatch.
            if (line.StartsWith('>'))
            {
                await HandleRealTimeNotification(line[1..]);
            }
            else
            {
                await HandleCommandResponseAsync(line);
            }
        }
    }

    /// <summary>
    /// Queues the management password as a normal command. The interface answers with a SUCCESS
    /// line, which reaches this handler as "password is correct".
    /// </summary>
    private async Task HandleManagementPasswordPromptAsync()
    {
        _logger.Log(ELogSeverity.Info, "Sending management password");
        await SendCommandAsync(_managementPassword, "********", async data =>
        {
            // Any other reply, including an ERROR text, counts as rejection.
            if (data == "password is correct")
            {
                // Turns on real-time STATE notifications, which OnRealtimeState depends on.
                await SendCommandAsync("state on", null);
                // From here on DisconnectManagementInterface may send SIGTERM over the socket.
                _canSendCommand = true;
            }
            else
            {
                _logger.Log(ELogSeverity.Error, "Management password was not accepted");
                // Unconditional move. The read loop treats this state as a reason to exit.
                await SetInternalStateIf(ManagementInterfaceState.ManagementAuthFailed, null);
            }
        });
    }

    /// <summary>
    /// Asks OpenVPN to drop the credentials it keeps in memory, once the tunnel is up.
    /// </summary>
    private async Task ForgetPassword()
    {
        await SendCommandAsync("forget-passwords", data =>
        {
            _logger.LogDebugDump("Ephemeral passwords have been forgotten", ("Data", data));
        });
    }

    /// <summary>
    /// Applies a STATE notification. Once the status is fatal, only the very first update
    /// (LastUpdateTimeUtc still default) can replace it. Otherwise an update is applied only when
    /// its timestamp is not older than the stored one. Example: with a stored time of 10:00:05, an
    /// update stamped 10:00:03 is skipped and one stamped 10:00:05 is applied.
    /// </summary>
    private async Task OnRealtimeState(string state)
    {
        OpenvpnStatusInfo? openvpnStatusInfo = ManagementInterfaceHelper.ParseOpenvpnState(state, _logger);
        if (openvpnStatusInfo == null)
        {
            return;
        }

        OpenvpnState? newStatus = null;
        lock (_currentOpenvpnStatusInfo)
        {
            // The default timestamp means nothing has been stored yet, so the first notification
            // is always accepted.
            if (_currentOpenvpnStatusInfo.LastUpdateTimeUtc == default ||
                (!_currentOpenvpnStatusInfo.Status.IsFatalError() &&
                _currentOpenvpnStatusInfo.LastUpdateTimeUtc <= openvpnStatusInfo.LastUpdateTimeUtc))
            {
                _logger.LogDebugDump("Received real time state", ("State", state));
                _currentOpenvpnStatusInfo.LastUpdateTimeUtc = openvpnStatusInfo.LastUpdateTimeUtc;
                _currentOpenvpnStatusInfo.Status = openvpnStatusInfo.Status;
                // The local IP is kept only for a Connected state with a non-empty address, so
                // other states never clear it.
                if (openvpnStatusInfo.Status == OpenvpnState.Connected
                   && !string.IsNullOrEmpty(openvpnStatusInfo.LocalIp))
                {
                    _currentOpenvpnStatusInfo.LocalIp = openvpnStatusInfo.LocalIp;
                }
                newStatus = openvpnStatusInfo.Status;
            }
            else
            {
                _logger.LogDebugDump("Skipped real time state", ("State", state));
            }
        }

        // The callbacks run outside the lock so a slow handler cannot block readers of the shared
        // status.
        if (newStatus.HasValue)
        {
            await _openvpnStateChangeHandler(newStatus.Value);
        }
        // newStatus is only set when the update was applied, so a skipped Connected notification
        // does not update the tunnel handler.
        if (newStatus is OpenvpnState.Connected && openvpnStatusInfo.LocalIp != null)
        {
            _tunnelUpDownHandler.SetLocalIp(_currentUsername, openvpnStatusInfo.LocalIp);
        }

        // Forget password when connected.
        if (openvpnStatusInfo.Status == OpenvpnState.Connected)
        {
            // This test uses the parsed status rather than newStatus, so a Connected notification
            // triggers forget-passwords even when it was skipped as stale.
            await ForgetPassword();
        }
    }

    /// <summary>
    /// Read under the shared lock, mirroring GetInternalState.
    /// </summary>
    private OpenvpnState GetOpenvpnState()
    {
        lock (_currentOpenvpnStatusInfo)
        {
            return _currentOpenvpnStatusInfo.Status;
        }
    }

    /// <summary>
    /// Records a locally detected error status. It does nothing during Closing or Closed, because
    /// those failures are part of normal shutdown. It also does nothing if a fatal status is
    /// already stored, so the first fatal cause is kept.
    /// </summary>
    private Task SetErrorState(OpenvpnState errorState)
    {
        OpenvpnState? newStatus = null;
        lock (_currentOpenvpnStatusInfo)
        {
            if (_currentOpenvpnStatusInfo.InternalState is ManagementInterfaceState.Closing or
                ManagementInterfaceState.Closed)
            {
                // Will be handled normally
                return Task.CompletedTask;
            }

            if (_currentOpenvpnStatusInfo.Status.IsFatalError())
            {
                // Already is in a fatal state
                return Task.CompletedTask;
            }

            newStatus = errorState;
            _currentOpenvpnStatusInfo.Status = errorState;
            // The current time is stamped so that real-time states older than the error lose the
            // timestamp comparison in OnRealtimeState.
            _currentOpenvpnStatusInfo.LastUpdateTimeUtc = DateTime.UtcNow;
        }

        // newStatus is non-null only when the status was changed above, and no event is raised
        // after DisposeAsync has started.
        if (!_disposedValue && newStatus is OpenvpnState status)
        {
            return _openvpnStateChangeHandler(status);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Turns a FATAL notification into a status. A message that cannot be parsed is logged and
    /// treated as no specific description.
    /// </summary>
    private Task OnFatalError(string message)
    {
        _logger.LogDump(ELogSeverity.Error, "Fatal error occurred with openvpn", ("Message", message));

        // Check type of error
        OpenvpnFatalErrorDescription errorDescription = OpenvpnFatalErrorDescription.None;
        try
        {
            // The extension throws ArgumentOutOfRangeException for messages it does not know. That
            // exception is caught below so a fatal error is never lost.
            errorDescription = message.ToFatalErrorDescriptionEnum();
        }
        catch (ArgumentOutOfRangeException e)
        {
            _logger.LogDump(ELogSeverity.Warn, e, "Could not parse OpenVPN fatal error message", ("Message", message));
        }

        // Special case for missing TAP adapter
        OpenvpnState errorState = errorDescription == OpenvpnFatalErrorDescription.NoAvailableTapAdapter
            ? OpenvpnState.NoTapAdaptor
            : OpenvpnState.Undefined;

        return SetErrorState(errorState);
    }

    /// <summary>
    /// Dispatches on the notification prefix and passes only the text after it. Prefixes not listed
    /// here are logged and ignored.
    /// </summary>
    private Task HandleRealTimeNotification(string notification)
    {
        if (notification.StartsWith("PASSWORD:"))
        {
            return _processOnPassword(notification.Remove(0, "PASSWORD:".Length));
        }

        if (notification.StartsWith("FATAL:"))
        {
            return OnFatalError(notification.Remove(0, "FATAL:".Length));
        }

        if (notification.StartsWith("STATE:"))
        {
            return OnRealtimeState(notification.Remove(0, "STATE:".Length));
        }

        _logger.LogDebugDump("Unhandled realtime notification", ("Data", notification));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Feeds a reply line to the command in flight. A SUCCESS or ERROR line, an END line, or a line
    /// with no command in flight releases the slot for the next queued command. Any other line is
    /// passed to the handler as one line of a multi-line reply.
    /// </summary>
    private async Task HandleCommandResponseAsync(string line)
    {
        bool dequeueNextCommand = false;
        await _currentCommandMutex.WaitAsync();
        try
        {
            // A stray line with no command in flight still triggers a dequeue, so queued commands
            // are not left waiting.
            if (_currentCommand == null)
            {
                dequeueNextCommand = true;
            }
            else if (line.StartsWith("SUCCESS: "))
            {
                // The handler receives the text after "SUCCESS: ".
                _currentCommand?.Handler?.Invoke(line.Remove(0, "SUCCESS: ".Length));
                dequeueNextCommand = true;
            }
            else if (line.StartsWith("ERROR: "))
            {
                string error = line.Remove(0, "ERROR: ".Length);
                _logger.LogDump(ELogSeverity.Error, "Command failed.", ("Error", error));
                _currentCommand?.Handler?.Invoke(error);
                dequeueNextCommand = true;
            }
            else if (line == "END")
            {
                // This is the end of the response. Send the next command if there is any.
                dequeueNextCommand = true;
            }
            else
            {
                // A line of a multi-line reply, such as those from "state". The handler runs once
                // per line until END.
                _currentCommand?.Handler?.Invoke(line);
            }
        }
        finally
        {
            _currentCommandMutex.Release();
        }

        // Called after the semaphore is released, because UnQueueCommandAsync takes the same
        // non-reentrant semaphore.
        if (dequeueNextCommand)
        {
            await UnQueueCommandAsync();
        }
    }

    /// <summary>
    /// Sends the head of the queue only when no command is in flight. The semaphore is held across
    /// the send, so the reply handler cannot clear _currentCommand until the write returns.
    /// </summary>
    private async Task SendNextCommandAsync()
    {
        // When the socket is not connected, queued commands stay in the queue.
        if (!IsConnected())
        {
            _logger.Log(ELogSeverity.Error, "Socket not connected, cannot send command.");
            return;
        }

        await _currentCommandMutex.WaitAsync();
        try
        {
            // The current command is cleared by UnQueueCommandAsync when its reply ends, and that
            // call triggers the next send.
            if (_currentCommand != null)
            {
                // Another command has been sent.
                return;
            }

            ManagementCommand nextCommand;
            if (_commandsToProcess.TryDequeue(out nextCommand))
            {
                _currentCommand = nextCommand;
            }
            else
            {
                // No other command to send.
                return;
            }

            try
            {
                // The interface reads one command per newline-terminated line.
                int responseData = await _socket.SendAsync(Encoding.UTF8.GetBytes($"{_currentCommand?.Command}\n"));
                _logger.LogDebugDump("Successfully sent a command.",
                    ("Command", nextCommand.PrintableCommand ?? nextCommand.Command),
                    ("Remaining commands", _commandsToProcess.Count));
            }
            catch (Exception ex)
            {
                if (GetOpenvpnState().IsFatalError())
                {
                    _logger.LogDump(ELogSeverity.Error, "Exception occurred while sending command but the openvpn state is already in error",
                        ("Command", _currentCommand?.PrintableCommand ?? _currentCommand?.Command));
                }
                else
                {
                    _logger.LogDump(ELogSeverity.Error, ex, "Exception while sending command",
                        ("Command", _currentCommand?.PrintableCommand ?? _currentCommand?.Command));
                }

                // Only socket failures mark the status as an error. Other exceptions are just
                // logged.
                if (ex is SocketException)
                {
                    await SetErrorState(OpenvpnState.Error);
                }
            }
        }
        finally
        {
            _currentCommandMutex.Release();
        }
    }

    /// <summary>
    /// Queues a command and waits until its handler has run once, the ManagementStatusTimeout
    /// expires, or listening is cancelled. A timeout is logged, not thrown, so callers go on with
    /// whatever the handler has set.
    /// </summary>
    private async Task SendCommandAndWaitAsync(string command, string? printableCommand, MessageHandler? handler)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            _logger.LogDump(ELogSeverity.Warn, "Trying to send an empty command", ("HasHandler", handler != null));
            return;
        }

        // Synchronous wait model allowing to wait that the command is finished to handle multiple socket
        // operations. If no use case applies, this might be problematic to prevent openvpn process to be closed
        // by the dispose function.
        // This is not an async non blocking call.
        TaskCompletionSource completeSource = new();
        // The command may go out at once or wait behind earlier commands. The wait below starts
        // either way.
        await SendCommandAsync(command, printableCommand, data =>
        {
            handler?.Invoke(data);
            completeSource.SetResult();
        });

        // timeout allow to cancel the wait for the command to be finished.
        using var cancelWaitSource = new CancellationTokenSource(ServiceConfig.ManagementStatusTimeout);

        using CancellationTokenSource linkedTokenSource = CancellationTokenSource
            .CreateLinkedTokenSource(cancelWaitSource.Token, _listeningTokenSource.Token);
        // The linked token makes StopListeningThread end this wait at once during shutdown,
        // instead of letting it run until the timeout.
        try
        {
            await completeSource.Task
                .WaitAsync(linkedTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
            // The same message is logged for a timeout and for cancellation by the listening
            // token.
            _logger.LogDump(ELogSeverity.Error, "Timeout while waiting answer from OpenVPN.", ("Command", printableCommand ?? command));
        }
    }

    /// <summary>
    /// Overload without a masked form, for commands that carry no secret.
    /// </summary>
    private async Task SendCommandAndWaitAsync(string command, MessageHandler? handler)
    {
        await SendCommandAndWaitAsync(command, null, handler);
    }

    /// <summary>
    /// Enqueue and try to send without waiting for the reply. Blank commands are rejected before
    /// reaching the queue.
    /// </summary>
    private async Task SendCommandAsync(string command, string? printableCommand, MessageHandler? handler)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            _logger.LogDump(ELogSeverity.Warn, "Trying to send an empty command", ("HasHandler", handler != null));
            return;
        }

        ManagementCommand nextCommand = new()
        {
            Command = command,
            PrintableCommand = printableCommand,
            Handler = handler
        };
        // Enqueue comes before the send attempt so queue order is kept even when another command
        // is in flight.
        _commandsToProcess.Enqueue(nextCommand);
        await SendNextCommandAsync();
    }

    private async Task SendCommandAsync(string command, MessageHandler? handler)
    {
        await SendCommandAsync(command, null, handler);
    }

    /// <summary>
    /// Frees the in-flight slot under the semaphore, then sends the next queued command, if any.
    /// </summary>
    private async Task UnQueueCommandAsync()
    {
        await _currentCommandMutex.WaitAsync();
        try
        {
            _currentCommand = null;
        }
        finally
        {
            _currentCommandMutex.Release();
        }
        await SendNextCommandAsync();
    }

    /// <summary>
    /// Reports only the socket's last known connection state.
    /// </summary>
    public bool IsConnected()
    {
        return _socket?.Connected == true;
    }

    /// <summary>
    /// Marks the instance as Closing in every case. SIGTERM is sent only on the first call, while
    /// connected and after the management login. The method returns without waiting for the reply.
    /// </summary>
    private async Task DisconnectManagementInterface()
    {
        _logger.Log(ELogSeverity.Info, "Disconnecting ManagementInterface.");

        // Unconditional move. The old state shows whether an earlier call already started the
        // shutdown.
        ManagementInterfaceState previousState = await SetInternalStateIf(
            ManagementInterfaceState.Closing,
            null);

        // Ask openvpn to terminate
        if (previousState != ManagementInterfaceState.Closing && IsConnected() && _canSendCommand)
        {
            _logger.Log(ELogSeverity.Info, "Sending disconnect signals.");
            // The SIGTERM reply moves the state to Closed, which ends the read loop.
            await SendCommandAsync(
                command: "signal SIGTERM",
                handler: async (_) =>
                {
                    // Runs from the reply path, so the read loop exits on its next check.
                    await SetInternalStateIf(
                        ManagementInterfaceState.Closed,
                        null);
                });
        }
    }

    /// <summary>
    /// Waits up to OpenvpnShutdownTimeout for a clean exit, then kills the process and waits one
    /// more second.
    /// </summary>
    private async Task WaitOrTerminateOpenVPNProcess()
    {
        if (_process.HasExited)
        {
            _logger.Log(ELogSeverity.Info, "OpenVPN process is already stopped.");
            return;
        }

        _logger.Log(ELogSeverity.Info, "Terminating OpenVPN process.");

        // In case the process is not terminating
        using (var sourceFirstAttempt = new CancellationTokenSource(OpenvpnSettings.OpenvpnShutdownTimeout))
        {
            try
            {
                // The catch filter accepts only this timeout. Any other cancellation still
                // propagates to the caller.
                await _process.WaitForExitAsync(sourceFirstAttempt.Token);
            }
            catch (OperationCanceledException e) when (e.CancellationToken == sourceFirstAttempt.Token)
            {
                // do nothing
            }

            // Reached after a clean exit or after the timeout. Only the timeout case needs a kill.
            if (!_process.HasExited)
            {
                _logger.Log(ELogSeverity.Info, "OpenVPN process did not exit by itself. Terminate it");
                try
                {
                    // Kill can fail if the process exits at the same moment, so the error is
                    // logged and the wait below still runs.
                    _process.Kill();
                }
                catch (Exception ex)
                {
                    _logger.Log(ELogSeverity.Info, ex, "Exception occurred while terminating OpenVPN process");
                }

                using (var sourceSecondAttempt = new CancellationTokenSource(TimeSpan.FromSeconds(1)))
                {
                    try
                    {
                        await _process.WaitForExitAsync(sourceSecondAttempt.Token);
                    }
                    catch (OperationCanceledException e) when (e.CancellationToken == sourceSecondAttempt.Token)
                    {
                        // Gives up without a final confirmation. The caller goes on disposing
                        // resources anyway.
                        _logger.Log(ELogSeverity.Error, "OpenVPN process did not terminate after 1 second.");
                        return;
                    }
                }
            }

            _logger.Log(ELogSeverity.Info, "OpenVPN process is stopped.");
        }
    }

    /// <summary>
    /// Cancels the read loop and awaits it so no read is pending on the socket when it is disposed.
    /// </summary>
    private async Task StopListeningThread()
    {
        // Terminate listening thread.
        _logger.Log(ELogSeverity.Info, "Canceling listening thread.");
        // The same token stops the pending receive and any SendCommandAndWaitAsync waiting on a
        // reply.
        _listeningTokenSource.Cancel();
        try
        {
            if (_listeningTask != null)
            {
                await _listeningTask;
            }
        }
        catch (Exception ex)
        {
            _logger.Log(ELogSeverity.Error, ex, "Exception occurred while joining listening thread.");
        }

        _logger.Log(ELogSeverity.Info, "Listening thread canceled.");
    }

    /// <summary>
    /// Used on startup failure. It does not wait for the process to exit.
    /// </summary>
    private void KillOpenVpnProcess()
    {
        if (!_process.HasExited)
        {
            try
            {
                _process.Kill();
            }
            catch (Exception ex)
            {
                _logger.Log(ELogSeverity.Info, ex, "Exception occurred while terminating OpenVPN process");
            }
        }
    }

    /// <summary>
    /// Shutdown order: SIGTERM while the socket is still open, stop the read loop, then wait for or
    /// kill the process. The socket is disposed in finally even if a step throws. The other
    /// resources are disposed afterwards.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Set before any await, so a second concurrent call returns at once.
        if (_disposedValue)
        {
            return;
        }
        _disposedValue = true;

        _logger.LogDebugDump("Disposing");
        try
        {
            // Also moves the state to Closing, which makes SetErrorState ignore socket errors that
            // shutdown produces.
            await DisconnectManagementInterface();
            await StopListeningThread();
            // The process is handled after the read loop has stopped, so its exit is not reported
            // as a lost socket.
            await WaitOrTerminateOpenVPNProcess();
        }
        catch (Exception e)
        {
            _logger.Log(ELogSeverity.Info, e, "An exception occurred.");
        }
        finally
        {
            _logger.Log(ELogSeverity.Info, "Disposing socket.");
            // Disposed only after the read loop has been awaited, so no receive is using it.
            _socket.Dispose();
        }

        // Release management files.
        _logger.Log(ELogSeverity.Info, "Disposing process.");
        // Runs after the process has been stopped or killed, because OpenVPN was given this file's
        // path.
        _managementPasswordFile.Dispose();
        _tunnelUpDownHandler.Dispose();

        _process.Dispose();
        _listeningTokenSource.Dispose();
        _currentCommandMutex.Dispose();

        _listeningTask?.Dispose();
        _listeningTask = null;
    }

    /// <summary>
    /// A queued management command. Handler is called with each reply line (SUCCESS and ERROR lines
    /// without their prefix).
    /// </summary>
    private struct ManagementCommand
    {
        public string Command;
        /// <summary>
        /// Used in logs instead of Command when set, so passwords appear only as asterisks.
        /// </summary>
        public string? PrintableCommand;
        /// <summary>
        /// May be null for fire-and-forget commands. The reply still ends the command and frees the
        /// queue.
        /// </summary>
        public MessageHandler? Handler;
    }
}
