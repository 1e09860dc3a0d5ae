/*
 * Abstracts showing a file-open picker, with a FilePickerProvider delegate supplying an
 * implementation on demand.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace SharedUi.Utils.Helpers;

public delegate IFilePicker FilePickerProvider();
public interface IFilePicker
{
    /// <summary>
    /// The result is nullable, so callers must handle getting no item.
    /// </summary>
    Task<IStorageItem?> OpenFilePickerAsync(string title, string fileTypeDescription, List<string> patterns);
}
