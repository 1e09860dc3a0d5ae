/*
 * Opens the platform's open-file dialog from a window's StorageProvider. The dialog allows a
 * single selection and is filtered to the given patterns under one description. It returns the
 * chosen item, or null when nothing is picked.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace SharedUi.Utils.Helpers;

/// <summary>
/// Opens the system's file dialog of a window to choose one file.
/// </summary>
public class FilePicker : IFilePicker
{
    private readonly TopLevel _topLevel;

    public FilePicker(TopLevel topLevel)
    {
        _topLevel = topLevel;
    }

    public async Task<IStorageItem?> OpenFilePickerAsync(string title, string fileTypeDescription, List<string> patterns)
    {
        var files = await _topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(fileTypeDescription) { Patterns = patterns }],
        });
        // Cancelling gives an empty list, and FirstOrDefault turns that into null.
        return files.FirstOrDefault();
    }
}
