/*
 * Describes a Linux host by its service version and renders that one value both as a multi-line
 * debug text and as query arguments tagged with the Linux OS type.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SSLVPNService.BRIVAVIK.Interfaces
{
    public struct LinuxBrivavikInfos : IHostBrivavikInfos
    {
        /// <summary>
        /// The SSLVPN Linux Client Service Version number
        /// </summary>
        public string SSLVPNVersion { get; set; }

        /// <inheritdoc />
        public override readonly string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("struct LinuxBrivavikInfos {").AppendLine();
            sb.Append("  SSLVPNVersion: ").Append(SSLVPNVersion).AppendLine();
            sb.Append('}').AppendLine();
            return sb.ToString();
        }

        /// <inheritdoc />
        public Dictionary<string, string> ToUrlQueryArguments()
        {
            // The OS type is fixed here, and only the version varies; a default struct leaves
            // SSLVPNVersion null, and the dictionary stores that null value as it is.
            return new Dictionary<string, string>
            {
                { "os_type", "Linux" },
                { "sslvpn_version", SSLVPNVersion }
            };
        }
    }
}
