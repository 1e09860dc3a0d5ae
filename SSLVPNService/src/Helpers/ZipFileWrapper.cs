/*
 * Extracts one named entry of a zip archive to a file, overwriting any file already there; if the
 * archive has no such entry, nothing is written and no error is raised.
 */
using System.IO.Compression;
using SSLVPNService.Helpers.Interfaces;

namespace SSLVPNService.Helpers;

public class ZipFileWrapper : IZipFileWrapper
{
    public void ExtractFileToDirectory(string zipFilePath, string entryName, string destinationFilePath)
    {
        using var archive = ZipFile.OpenRead(zipFilePath);
        archive.GetEntry(entryName)?.ExtractToFile(destinationFilePath, overwrite: true);
    }
}
