/*
 * Wraps another logger provider so that every logger name it hands out carries a prefix; with
 * prefix "vpn" and name "Main", the parent provider receives "vpn.Main".
 */
using SharedLogging.Abstractions;

namespace SSLVPNClientFrontend.Modules
{
	internal class PrefixedLoggerProvider(string Prefix, INamedLoggerProvider ParentProvider): INamedLoggerProvider
	{
		private string _prefix = Prefix;
		private INamedLoggerProvider _parentProvider = ParentProvider;

		public ILog GetLogger(string name)
		{
			return _parentProvider.GetLogger($"{_prefix}.{name}");
		}
	}
}
