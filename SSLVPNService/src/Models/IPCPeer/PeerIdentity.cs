using System.IO.Pipes;
using System.Net.Sockets;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Connections.Features;
using Microsoft.AspNetCore.Http;
using Mono.Unix;

namespace SSLVPNService.Models.IPCPeer
{
	/// <summary>
	/// Identifies the local process at the other end of a connection: from the Unix socket's peer
	/// credentials (SO_PEERCRED on Linux, LOCAL_PEERCRED on macOS) or from the named pipe's client
	/// on Windows. The result is kept with the connection for every request it carries.
	/// </summary>
	public static class PeerIdentity
	{
		private const string ItemKey = nameof(PeerData);

		/// <summary>Connection middleware that records the peer of each new connection.</summary>
		public static ConnectionDelegate Record(ConnectionDelegate next) => connection =>
		{
			var peer = connection.Features.Get<IConnectionSocketFeature>()?.Socket is { } socket
				? FromUnixSocket(socket)
				: connection.Features.Get<IConnectionNamedPipeFeature>()?.NamedPipe is { } pipe
					? new PeerData { UserName = pipe.GetImpersonationUserName() }
					: null;
			if (peer is not null)
				connection.Items[ItemKey] = peer;
			return next(connection);
		};

		/// <summary>The peer of the connection that carries this request, if known.</summary>
		public static PeerData? Get(HttpContext context)
		{
			return context.Features.Get<IConnectionItemsFeature>()?.Items.TryGetValue(ItemKey, out var peer) == true ? peer as PeerData : null;
		}

		private static PeerData? FromUnixSocket(Socket socket)
		{
			Span<byte> credentials = stackalloc byte[12];
			int uid, pid = 0;
			if (OperatingSystem.IsLinux())
			{
				// struct ucred { pid_t pid; uid_t uid; gid_t gid; }
				socket.GetRawSocketOption(1 /* SOL_SOCKET */, 17 /* SO_PEERCRED */, credentials);
				pid = BitConverter.ToInt32(credentials[..4]);
				uid = BitConverter.ToInt32(credentials[4..8]);
			}
			else if (OperatingSystem.IsMacOS())
			{
				// struct xucred { u_int cr_version; uid_t cr_uid; ... }
				Span<byte> xucred = stackalloc byte[76];
				socket.GetRawSocketOption(0 /* SOL_LOCAL */, 1 /* LOCAL_PEERCRED */, xucred);
				uid = BitConverter.ToInt32(xucred[4..8]);
			}
			else
			{
				return null;
			}

			var userName = new UnixUserInfo(uid).UserName;
			return new PeerData
			{
				UserName = userName,
				UserCanBeAdministrator = uid == 0 || new[] { "sudo", "wheel", "admin" }.Any(group => IsMember(group, userName)),
				ProcessId = pid == 0 ? null : pid,
				ProcessPath = pid == 0 ? null : File.ResolveLinkTarget($"/proc/{pid}/exe", false)?.FullName,
			};
		}

		private static bool IsMember(string group, string userName)
		{
			try
			{
				return new UnixGroupInfo(group).GetMemberNames().Contains(userName);
			}
			catch (ArgumentException)
			{
				return false; // No such group here.
			}
		}
	}
}
