namespace SSLVPNService.Helpers.Interfaces;

public interface IZipFileWrapper
{
    /// <summary>
    /// Writes the archive's entry named entryName to destinationFilePath, replacing that file.
    /// </summary>
    void ExtractFileToDirectory(string zipFilePath, string entryName, string destinationFilePath);
}
