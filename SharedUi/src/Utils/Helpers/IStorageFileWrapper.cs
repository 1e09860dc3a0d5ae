/*
 * Exposes a file's name, local path and size, and is disposed when finished.
 */
using System;

namespace SharedUi.Utils.Helpers
{
    public interface IStorageFileWrapper : IDisposable
    {
        string Name { get; }
        string FileLocalPath { get; }
        long FileSize { get; }
    }
}
