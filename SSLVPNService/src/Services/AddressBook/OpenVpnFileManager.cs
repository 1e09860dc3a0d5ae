/*
 * Packs an .ovpn file into a gzip-compressed Base64 string for storing in an entry, and hands such
 * a string back to the sites configuration to create a per-user site file. The two methods fail
 * differently: compression logs the error and returns null, while site creation throws when no
 * path comes back.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SSLVPNService.Services.AddressBook.Interfaces;
using SSLVPNService.BRIVAVIK.Interfaces;

namespace SSLVPNService.Services.AddressBook
{
	public class OpenVpnFileManager : IOpenVpnFileManager
	{
		private readonly ILog _logger;

		private readonly ISitesConfiguration _sitesConfiguration;

		public OpenVpnFileManager(INamedLoggerProvider loggerProvider, ISitesConfiguration sitesConfiguration)
		{
			_logger = loggerProvider.GetLogger("OpenVpnFileManager");
			_sitesConfiguration = sitesConfiguration;
			_logger.LogDebugDump("Created.");
		}

		/// <summary>
		/// Any failure, such as a missing file or denied access, is logged as fatal and produces
		/// null instead of an exception.
		/// </summary>
		public async Task<string> CompressContentFromFileAsync(string path)
		{
			string content = null;
			try
			{
				using FileStream inputFileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
				using MemoryStream memoryStream = new MemoryStream();
				using GZipStream gzipStream = new GZipStream(memoryStream, CompressionMode.Compress);
				await inputFileStream.CopyToAsync(gzipStream);
				// Closing the gzip stream writes its last block and trailer before the buffer is
				// read; MemoryStream.ToArray still works once it is closed.
				await gzipStream.DisposeAsync();
				content = Convert.ToBase64String(memoryStream.ToArray());
			}
			catch (Exception exception)
			{
				_logger.LogDump(ELogSeverity.Fatal, exception, "Cannot retrieve and compress content from file.", "File", path);
			}

			return content;
		}

		public async Task<string> UncompressFileToSiteAsync(string username, string entryName, string ovpnFileName, string ovpnCompressFileContent)
		{
			// Null, empty or whitespace-only content returns null without calling the sites
			// configuration.
			if (string.IsNullOrWhiteSpace(ovpnCompressFileContent))
			{
				_logger.LogDump(ELogSeverity.Fatal, "Cannot uncompress content, no content.", "Entry", entryName);
				return null;
			}

			// Used when the entry has no original file name.
			string fileName = ovpnFileName ?? "openvpn_client.ovpn";
			_logger.LogDebugDump("Uncompressing ovpn file to site directory.", "PreviousFileName", fileName, "Entry", entryName);
			// The content is passed still compressed; a null result is turned into an
			// ArgumentNullException below.
			string sitePath = await _sitesConfiguration.AddSiteAsync(username, entryName, fileName, ovpnCompressFileContent);
			if (sitePath == null)
			{
				_logger.LogDump(ELogSeverity.Fatal, "Failed to uncompress config file to site directory", "Entry", entryName);
				throw new ArgumentNullException("finalSitePath", "Open vpn file site cannot be created");
			}

			return sitePath;
		}
	}
}
