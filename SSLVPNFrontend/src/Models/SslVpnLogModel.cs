/*
 * Log entry for a connection event, with a constructor that fills its fields from nullable
 * connection details.
 */
using SSLVPNCommon.Extensions.Exceptions;
using System;
using System.Text.Json.Serialization;

namespace SSLVPNFrontend.Models
{
    public class SslVpnLogModel
    {
        public SslVpnLogType Type { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public DateTime Date { get; set; } = DateTime.Now;
        public string FirewallAddress { get; set; } = string.Empty;
        public string Id { get; set; } = string.Empty;
        public string FirewallDescription { get; set; } = string.Empty;

        /// <summary>
        /// Serializes the error code by its enum member name, not by its number.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public Error? ConnectionErrorCode { get; set; }

        public SslVpnLogModel()
        {
        }

        public SslVpnLogModel(string? cnName, string? cnAddress, string? cnLogin, Error? cnError, string? description, SslVpnLogType type) : this()
        {
            // Name falls back to the address, then to empty; for example, a null cnName with
            // cnAddress "gw1" gives Name "gw1".
            Name = cnName ?? cnAddress ?? string.Empty;
            Description = description ?? string.Empty;
            Type = type;
            // Sets the local time again, after the property initializer has already set it.
            Date = DateTime.Now;
            FirewallAddress = cnAddress ?? string.Empty;
            FirewallDescription = "";
            // Id stores the login, not a generated identifier.
            Id = cnLogin ?? string.Empty;
            ConnectionErrorCode = cnError;
        }
    }
}
