/*
 * Carries the fields of a session update request, with data-annotation rules that are checked only
 * when something runs validation on it.
 */
using System.ComponentModel.DataAnnotations;

namespace SSLVPNCommon.ApiServices.Sessions.Requests
{
    public class SessionUpdateRequest
    {
        [Required]
        public required string Login { get; init; }
        [Required]
        public required ushort Port { get; init; }
        /// <summary>
        /// Accepts a dotted IPv4 address with octets up to 255, or a dotted host name; a bare name
        /// with no dot, such as localhost, matches neither branch.
        /// </summary>
        [Required]
        [RegularExpression(@"(^((25[0-5]|2[0-4][0-9]|[0-1]?[0-9]{1,2})[.](25[0-5]|2[0-4][0-9]|[0-1]?[0-9]{1,2})[.](25[0-5]|2[0-4][0-9]|[0-1]?[0-9]{1,2})[.](25[0-5]|2[0-4][0-9]|[0-1]?[0-9]{1,2}))$)|(^([a-zA-Z0-9]([a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?\.)+[a-zA-Z0-9\-]{1,}$)")]
        public required string FirewallAddress { get; init; }
        [Required]
        public required string AuthorizationCode { get; init; }
        [Required]
        public required string CodeVerifier { get; init; }
        public int? EntryId {get; init; } // if not specified, session is a manual session
        public string? CertHash { get; init; }
    }
}
