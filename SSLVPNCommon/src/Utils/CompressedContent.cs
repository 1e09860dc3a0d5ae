/*
 * Converts a stream to Base64 text of its gzip-compressed bytes and back, so binary content can be
 * kept as a string.
 */
using System.IO.Compression;

namespace SSLVPNCommon.Utils;

public static class CompressedContent
{
    public static async Task<string> Compress(Stream content)
    {
        using (var memoryStream = new MemoryStream())
        {
            await using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Compress))
            {
                await content.CopyToAsync(gzipStream);

                await gzipStream.FlushAsync();
            }
            // Runs after the gzip stream is disposed, so the gzip footer is already written;
            // ToArray still works on the closed memory stream.
            return Convert.ToBase64String(memoryStream.ToArray());
        }
    }

    public static async Task Decompress(string content, Stream destination)
    {
        // Invalid Base64 throws FormatException here.
        var bytes = Convert.FromBase64String(content);
        using (var memoryStream = new MemoryStream(bytes))
        {
            await using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
            {
                await gzipStream.CopyToAsync(destination);

                await gzipStream.FlushAsync();
                return;
            }
        }
    }
}
