/*
 * Describes the user and process on the other end of an IPC connection.
 */
namespace SSLVPNService.Models.IPCPeer
{
	public sealed class PeerData
	{
		public required string UserName { get; init; }

		public bool UserCanBeAdministrator { get; init; }

		public int? ProcessId { get; init; }

		public string ProcessPath { get; init; }
	}
}
