/*
 * Prompts, reply prefixes and command strings exchanged with the OpenVPN management interface.
 */
namespace SSLVPNService.Services.VPN
{
    internal static class OpenVpnConst
    {
        /// <summary>
        /// Shown when the management interface is password protected; a correct password gets the
        /// answer below.
        /// </summary>
        internal const string MANAGEMENT_PASSWORD_PROMPT = "ENTER PASSWORD:";
        internal const string CORRECT_MANAGEMENT_PASSWORD_ANSWER = "password is correct";

        /// <summary>
        /// Text of the password request OpenVPN sends when it needs the user's login.
        /// </summary>
        internal const string NEED_AUTH_USERNAME_PASSWORD = "Need 'Auth' username/password";

        internal const string USER_PASSWORD_PROMPT = "PASSWORD:";


        /// <summary>
        /// Single-line command replies start with these prefixes, while multi-line replies end with
        /// END.
        /// </summary>
        internal const string SUCCESS_COMMAND_ANSWER = "SUCCESS: ";
        internal const string ERROR_COMMAND_ANSWER = "ERROR: ";
        internal const string FATAL_ERROR_NOTIFICATION = "FATAL:";
        /// <summary>
        /// Real-time state notifications arrive only after "state on" is sent.
        /// </summary>
        internal const string REALTIME_STATE_NOTIFICATION = "STATE:";
        internal const string END_OF_ANSWER = "END";

        internal const string COMMAND_GET_STATE = "state";
        internal const string COMMAND_ENABLE_REALTIME_STATE = "state on";
        internal const string COMMAND_FORGET_PASSWORDS = "forget-passwords";
        /// <summary>
        /// Per OpenVPN, SIGUSR1 restarts conditionally, SIGHUP restarts fully, and SIGTERM exits.
        /// </summary>
        internal const string COMMAND_SIGNAL_SIGUSR1 = "signal SIGUSR1";
        internal const string COMMAND_SIGNAL_SIGHUP = "signal SIGHUP";
        internal const string COMMAND_SIGNAL_SIGTERM = "signal SIGTERM";
    }
}
