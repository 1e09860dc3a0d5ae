namespace SharedUi.Utils.Helpers;

/// <summary>
/// A local file chosen by the user: its path, name and size.
/// </summary>
public class StorageFileDecorator : IStorageFileWrapper
{
    public string Name => Path.GetFileName(FileLocalPath);

    public string FileLocalPath { get; init; } = string.Empty;

    public long FileSize { get; init; }

    public void Dispose()
    {
    }
}
