/*
 * Reads and writes the service's address book in three forms: the current JSON format (optionally
 * encrypted by ICryptographyService under a signature), a JSON metadata file beside it, and an
 * older zipped XML format that is only read. The path-based read, write and metadata-read methods
 * take the shared IFileLockSync first and release it in finally. The stream-based content methods
 * and the old-format reader take no lock. Reads return failures inside a LanguageExt Result, while
 * writes throw InternalException. Entry passwords are encrypted with the book's salt before
 * serialization, and are decrypted after parsing and before the entries are validated.
 */
using LanguageExt.Common;
using Error = SSLVPNCommon.Extensions.Exceptions.Error;
using SharedFilesLocation;
using SharedLogging.Abstractions.Extensions;
using SharedLogging.Abstractions;
using SSLVPNCommon.Exceptions;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.AddressBook.Interfaces;
using SSLVPNService.Extensions.Exceptions;
using SSLVPNService.Helpers.Interfaces;
using SSLVPNService.Helpers;
using SSLVPNService.Models.AddressBook.OldAddressBook;
using SSLVPNService.Services.AddressBook.Interfaces;
using SSLVPNService.Services.Cryptography.Interfaces;
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SSLVPNService.Services.AddressBook
{
    public sealed class AddressBookFileManager : IAddressBookFileManager, IDisposable
    {
        /// <summary>
        /// Passed as the signature both when encrypting and when decrypting the current format; the
        /// old format is decrypted with OldAddressBookSignature instead, so the two formats use
        /// different signatures.
        /// </summary>
        private const string AddressBookSignature = "Address Book File";
        private const string OldAddressBookSignature = "IXDATOR Configuration File\r\n";
        /// <summary>
        /// Upper bound for waiting on the shared file lock; after 10 seconds AcquireAddressBookLock
        /// gives up and the caller reports CannotAcquireAddressBookLock.
        /// </summary>
        private readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(10);
        private readonly ILog _logger;

        private readonly IFileSystem _fileSystem;
        private readonly IFilesPermissions _filesPermission;
        private readonly ICryptographyService _cryptographyService;
        private readonly IZipFileWrapper _zipFileWrapper;
        private readonly IFileLockSync _fileLockSync;
        /// <summary>
        /// Read and set only by Dispose(bool).
        /// </summary>
        private bool _disposedValue;

        public AddressBookFileManager(
            IFileLockSync fileLockSync,
            IFileSystem fileSystem,
            IFilesPermissions filesPermission,
            ICryptographyService cryptographyService,
            IZipFileWrapper zipFileWrapper,
            INamedLoggerProvider loggerProvider)
        {
            _logger = loggerProvider.GetLogger(nameof(AddressBookFileManager));
            _fileSystem = fileSystem;
            _filesPermission = filesPermission;
            _cryptographyService = cryptographyService;
            _zipFileWrapper = zipFileWrapper;
            _fileLockSync = fileLockSync;
            _logger.LogDebugDump("Created.");
        }

        /// <summary>
        /// Returns true only when the wait succeeded; a timeout or an exception from Wait is logged
        /// and yields false. Every caller returns before its try block on false, so Release is only
        /// reached after a successful acquire.
        /// </summary>
        private async Task<bool> AcquireAddressBookLock()
        {
            try
            {
                if (!await _fileLockSync.Wait(LockTimeout))
                {
                    _logger.LogDump(ELogSeverity.Error, "Cannot acquire address book lock (Timeout)");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogDump(ELogSeverity.Error, ex, "Cannot acquire address book lock");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Holds the lock for the whole read, including the parsing and decryption done by
        /// ReadAddressBookContentAsync, so WriteAddressBookAsync on the same lock cannot rewrite
        /// the file during the read.
        /// </summary>
        public async Task<Result<SSLVPNService.Models.AddressBook.AddressBook>> ReadAddressBookAsync(string path, string? password = null)
        {
            if (!await AcquireAddressBookLock())
            {
                return new Result<SSLVPNService.Models.AddressBook.AddressBook>(new InternalException(Error.CannotAcquireAddressBookLock, "Cannot acquire address book lock"));
            }

            try
            {
                // Runs before the existence check, so anything LocalFiles.DeleteIfIsSymbolicLink
                // removes is then reported as AddressBookNotFound.
                SSLVPNService.Storage.LocalFiles.DeleteIfIsSymbolicLink(path, _logger);
                if (!_fileSystem.File.Exists(path))
                {
                    return new Result<SSLVPNService.Models.AddressBook.AddressBook>(new NotFoundException(Error.AddressBookNotFound, "Address book file not found"));
                }

                // The stream is disposed when the try block ends, after the awaited content read
                // has finished with it; the finally block then releases the lock.
                await using FileSystemStream stream = _fileSystem.File.OpenRead(path);
                return await ReadAddressBookContentAsync(stream, password);
            }
            catch (Exception ex)
            {
                _logger.LogDump(ELogSeverity.Error, ex, "Cannot read address book");
                return new Result<SSLVPNService.Models.AddressBook.AddressBook>(new InternalException(Error.AddressBookCannotBeRead, "Address book cannot be read"));
            }
            finally
            {
                _fileLockSync.Release();
            }
        }

        /// <summary>
        /// Takes no lock, and does not dispose the stream. Steps run in order: detect encryption,
        /// decrypt or parse directly, decrypt entry passwords, then validate. Every exception is
        /// logged and returned as an AddressBookCannotBeRead InternalException.
        /// </summary>
        public async Task<Result<SSLVPNService.Models.AddressBook.AddressBook>> ReadAddressBookContentAsync(Stream content, string? password = null)
        {
            try
            {
                SSLVPNService.Models.AddressBook.AddressBook? addressBook;

                if (_cryptographyService.IsEncrypted(content))
                {
                    // A missing password and a wrong one both yield AddressBookIsEncrypted as a
                    // ForbiddenException; only the message differs.
                    if (password == null)
                    {
                        return new Result<SSLVPNService.Models.AddressBook.AddressBook>(new ForbiddenException(Error.AddressBookIsEncrypted, "Address book is encrypted and password is not provided"));
                    }

                    byte[] data = _cryptographyService.DecryptStreamIntoBuffer(content, password, AddressBookSignature);
                    if (data == null)
                    {
                        return new Result<SSLVPNService.Models.AddressBook.AddressBook>(new ForbiddenException(Error.AddressBookIsEncrypted, "Address book is encrypted and password is incorrect"));
                    }

                    await using var dataStream = new MemoryStream(data);
                    // If decryption returns an empty buffer, the new length would be -1, so
                    // SetLength throws and the outer catch turns this into
                    // AddressBookCannotBeRead.
                    dataStream.SetLength(dataStream.Length - 1); // Remove the null byte added here because content is a C# string json serialized
                    addressBook = await SSLVPNService.Models.AddressBook.AddressBook.FromJsonAsync(dataStream);
                }
                else
                {
                    // For a plain file any supplied password is dropped, so entry passwords below
                    // are decrypted with an empty string rather than the caller's password.
                    password = null;
                    addressBook = await SSLVPNService.Models.AddressBook.AddressBook.FromJsonAsync(content);
                }

                // A null from FromJsonAsync is reported as AddressBookNotFound, not as a read
                // error.
                if (addressBook == null)
                {
                    return new Result<SSLVPNService.Models.AddressBook.AddressBook>(new NotFoundException(Error.AddressBookNotFound, "Address book cannot be read"));
                }

                // Entry passwords are decrypted only when the book says they are encrypted and
                // also carries a salt; otherwise they stay as stored.
                if (addressBook?.EncryptedPassword == true && addressBook.EncryptedPasswordSalt.HasValue)
                {
                    foreach (IAddressBookEntryWithCredentials entry in addressBook.Entries.OfType<IAddressBookEntryWithCredentials>().Where(entry => entry.Password != null))
                    {
                        // Only entries implementing IAddressBookEntryWithCredentials with a
                        // non-null Password are changed, and each is overwritten in place on the
                        // parsed book.
                        entry.Password = _cryptographyService.DecryptPassword(entry.Password, password ?? "", addressBook.EncryptedPasswordSalt.Value);
                    }
                }

                AddressBookEntriesValidationResult validationResult = AddressBookEntriesHelper.ValidateEntries(addressBook.Entries);

                // Any one condition rejects the book. For example, two auto-mount entries with
                // valid, distinct names give an empty invalid-name list but an AutoMountEntries
                // array of length 2, so an InvalidAddressBookException is still returned.
                if (validationResult.AutoMountEntries.Length > 1
                 || validationResult.DuplicateNames.Length > 0
                 || validationResult.EntriesResult.Any(e => !e.IsValid))
                {
                    List<string> invalidNames = new List<string>();
                    invalidNames.AddRange(validationResult.EntriesResult.Where(e => !e.IsValid).Select(e => e.Name));
                    return new Result<SSLVPNService.Models.AddressBook.AddressBook>(new InvalidAddressBookException(invalidNames.ToArray(), validationResult.DuplicateNames, validationResult.AutoMountEntries));
                }

                return new Result<SSLVPNService.Models.AddressBook.AddressBook>(addressBook);
            }
            catch (Exception ex)
            {
                _logger.LogDump(ELogSeverity.Error, ex, "Cannot read address book content");
                return new Result<SSLVPNService.Models.AddressBook.AddressBook>(new InternalException(Error.AddressBookCannotBeRead, "Address book cannot be read"));
            }
        }

        /// <summary>
        /// Holds the lock across both the book write and the metadata write, so
        /// WriteAddressBookMetadataAsyncUnsafe runs under it. When writeMetadata is false, only the
        /// book file is written.
        /// </summary>
        public async Task WriteAddressBookAsync(string path, SSLVPNService.Models.AddressBook.AddressBook addressBook, string? password = null, bool writeMetadata = true)
        {
            if (!await AcquireAddressBookLock())
            {
                throw new InternalException(Error.CannotAcquireAddressBookLock, "Cannot acquire address book lock");
            }

            try
            {
                string? folder = Path.GetDirectoryName(path);
                // The metadata always sits next to the book under a fixed name; for path
                // "/data/ab/book.json" it is "/data/ab/AddrBook.metadata.json".
                string metadataPath = folder + "/AddrBook.metadata.json";

                // Only a newly created folder gets admin-only permissions here; an existing folder
                // keeps its permissions.
                if (!_fileSystem.Directory.Exists(folder))
                {
                    _filesPermission.CreateDirectoryWithAdminOnlyPermissions(folder);
                }

                // FileMode.Create creates the file, or truncates an existing one to zero length,
                // before the new content is written.
                await using FileSystemStream fileStream = _fileSystem.File.Open(path, FileMode.Create);
                // The returned book, not the argument, feeds the metadata, so the metadata matches
                // the encrypted passwords and salt that were actually written.
                var writtenAddressBook = await WriteAddressBookContentAsync(fileStream, addressBook, password);
                // make it accessible to admin only
                _filesPermission.SetAdminOnlyPermissionsOnFile(path);

                if (writeMetadata)
                {
                    await WriteAddressBookMetadataAsyncUnsafe(metadataPath, writtenAddressBook, password);
                }
            }
            catch (Exception ex)
            {
                // Every failure, including one from the metadata write, comes out as
                // AddressBookCannotBeWritten with the inner exception text.
                throw new InternalException(Error.AddressBookCannotBeWritten, $"Address book cannot be written, ex: {ex}");
            }
            finally
            {
                _fileLockSync.Release();
            }
        }

        /// <summary>
        /// Takes no lock; WriteAddressBookAsync calls it while holding one. Returns the book as
        /// written, with passwords encrypted, and logs any failure before rethrowing it as an
        /// AddressBookCannotBeWritten InternalException.
        /// </summary>
        public async Task<SSLVPNService.Models.AddressBook.AddressBook> WriteAddressBookContentAsync(Stream content, SSLVPNService.Models.AddressBook.AddressBook addressBook, string? password = null)
        {
            try
            {
                // All changes below are made on the object returned by Clone rather than on the
                // argument.
                SSLVPNService.Models.AddressBook.AddressBook addressBookToWrite = addressBook.Clone();

                // A book already marked EncryptedPassword keeps its existing salt; any other book
                // gets a new salt, so every written book has EncryptedPassword set. If
                // EncryptedPassword is true but no salt is present, reading .Value below throws,
                // and the error is reported as AddressBookCannotBeWritten.
                if (!addressBookToWrite.EncryptedPassword)
                {
                    addressBookToWrite.EncryptedPassword = true;
                    addressBookToWrite.GeneratePasswordSalt();
                }

                foreach (IAddressBookEntryWithCredentials entry in addressBookToWrite.Entries.OfType<IAddressBookEntryWithCredentials>().Where(entry => entry.Password != null))
                {
                    // Entry passwords are encrypted whether or not a file password is given; a
                    // null file password is passed through unchanged.
                    entry.Password = _cryptographyService.EncryptPassword(entry.Password, password, addressBookToWrite.EncryptedPasswordSalt.Value);
                }

                // Without a password the JSON goes straight to the target stream. With one, it is
                // first serialized into memory so the whole buffer can be encrypted under
                // AddressBookSignature.
                if (password == null)
                {
                    await SSLVPNService.Models.AddressBook.AddressBook.ToJsonAsync(addressBookToWrite, content);
                }
                else
                {
                    MemoryStream buffer = new MemoryStream();
                    await SSLVPNService.Models.AddressBook.AddressBook.ToJsonAsync(addressBookToWrite, buffer);
                    _cryptographyService.EncryptBufferIntoStream(buffer.ToArray(), content, password, AddressBookSignature);
                }

                return addressBookToWrite;
            }
            catch (Exception ex)
            {
                _logger.LogDump(ELogSeverity.Error, ex, "Cannot write address book");
                throw new InternalException(Error.AddressBookCannotBeWritten, $"Address book cannot be written, ex: {ex}");
            }
        }

        /// <summary>
        /// Takes no lock. The file at path is opened as an archive, and the entry named after the
        /// file with a .gup extension is extracted next to it. That entry is parsed as XML and then
        /// deleted.
        /// </summary>
        public async Task<Result<Ixdator>> ReadOldAddressBookFormatAsync(string path, string? password = null)
        {
            SSLVPNService.Storage.LocalFiles.DeleteIfIsSymbolicLink(path, _logger);
            if (!_fileSystem.File.Exists(path))
            {
                return new Result<Ixdator>((new NotFoundException(Error.AddressBookNotFound, "Address book file not found")));
            }

            try
            {
                string gupDir = Path.GetDirectoryName(path)!;
                string gupFile = Path.GetFileNameWithoutExtension(path) + ".gup";
                // For path "/x/book.gap", gupFile is "book.gup" and gupPath is "/x/book.gup".
                string gupPath = Path.Combine(gupDir, gupFile);

                _zipFileWrapper.ExtractFileToDirectory(path, gupFile, gupPath);

                // A missing extracted file is reported as AddressBookNotFound rather than as a
                // read error.
                if (!_fileSystem.File.Exists(gupPath))
                {
                    return new Result<Ixdator>((new NotFoundException(Error.AddressBookNotFound, "Address book file (.gap/.gup) not found")));
                }

                Ixdator? addressBook;
                // The using block closes the extracted file before the delete below runs.
                await using (FileSystemStream stream = _fileSystem.File.OpenRead(gupPath))
                {
                    if (_cryptographyService.IsEncrypted(stream))
                    {
                        // Here a missing password and a wrong one both give
                        // AddressBookCannotBeRead as a ForbiddenException, whereas the current
                        // format uses AddressBookIsEncrypted.
                        if (password == null)
                        {
                            return new Result<Ixdator>(new ForbiddenException(Error.AddressBookCannotBeRead, "Address book cannot be read"));
                        }

                        byte[] data = _cryptographyService.DecryptStreamIntoBuffer(stream, password, OldAddressBookSignature);
                        if (data == null)
                        {
                            return new Result<Ixdator>(new ForbiddenException(Error.AddressBookCannotBeRead, "Address book cannot be read"));
                        }

                        await using var dataStream = new MemoryStream(data);
                        addressBook = Ixdator.FromXml(dataStream);
                    }
                    else
                    {
                        addressBook = Ixdator.FromXml(stream);
                    }
                }

                _fileSystem.File.Delete(gupPath);

                if (addressBook == null)
                {
                    return new Result<Ixdator>((new NotFoundException(Error.AddressBookNotFound, "Address book not found")));
                }

                // Client passwords are decrypted with the caller's password and the Eps value from
                // General only when General.EncryptedPassword is set; clients with empty passwords
                // are skipped.
                if (addressBook.General.EncryptedPassword)
                {
                    foreach (Client client in addressBook.Clients.Where(client => !string.IsNullOrEmpty(client.Password)))
                    {
                        client.Password = _cryptographyService.DecryptPasswordFromOldAddressbook(client.Password, password!, addressBook.General.Eps);
                    }
                }

                return new Result<Ixdator>(addressBook);
            }
            catch (Exception ex)
            {
                _logger.LogDump(ELogSeverity.Error, ex, "Cannot read address book");
                return new Result<Ixdator>(new InternalException(Error.AddressBookCannotBeRead, $"Address book cannot be read: {ex}"));
            }
        }

        /// <summary>
        /// Reads the metadata JSON under the same lock as the book and returns whatever Result
        /// AddressBookMetaDataHelper.FromJson produces.
        /// </summary>
        public async Task<Result<AddressBookMetaData>> ReadAddressBookMetadataAsync(string path)
        {
            if (!await AcquireAddressBookLock())
            {
                return new Result<AddressBookMetaData>(new NotFoundException(Error.CannotAcquireAddressBookLock, "Cannot acquire address book lock"));
            }

            SSLVPNService.Storage.LocalFiles.DeleteIfIsSymbolicLink(path, _logger);

            try
            {
                if (!_fileSystem.File.Exists(path))
                {
                    return new Result<AddressBookMetaData>(new NotFoundException(Error.AddressBookCannotBeWritten, "Address book metadata not found"));
                }

                await using FileSystemStream metaData = _fileSystem.File.OpenRead(path);
                return AddressBookMetaDataHelper.FromJson(metaData);
            }
            catch (Exception ex)
            {
                _logger.LogDump(ELogSeverity.Error, ex, "Cannot read address book metadata");
                return new Result<AddressBookMetaData>(new InternalException(Error.AddressBookCannotBeWritten, $"Address book metadata cannot be read: {ex}"));
            }
            finally
            {
                _fileLockSync.Release();
            }
        }

        /// <summary>
        /// Takes no lock of its own; its only caller, WriteAddressBookAsync, already holds it. Any
        /// failure is logged and rethrown as AddressBookCannotBeWritten.
        /// </summary>
        private async Task WriteAddressBookMetadataAsyncUnsafe(string metadataPath, SSLVPNService.Models.AddressBook.AddressBook addressBook, string? password = null)
        {
            try
            {
                // Whether a file password was used is recorded from password being non-null.
                var metaData = AddressBookMetaDataHelper.GetMetaDataFromAddressBook(addressBook, password != null);

                await using FileSystemStream jsonFileStream = _fileSystem.File.Open(metadataPath, FileMode.Create);
                AddressBookMetaDataHelper.ToJson(metaData, jsonFileStream);
                // Permissions are restricted after the content is written, the same order used for
                // the book file.
                _filesPermission.SetAdminOnlyPermissionsOnFile(metadataPath);
            }
            catch (Exception ex)
            {
                _logger.LogDump(ELogSeverity.Error, ex, "Cannot write address book metadata");
                throw new InternalException(Error.AddressBookCannotBeWritten, $"Address book metadata cannot be written: {ex}");
            }
        }

        /// <summary>
        /// Only sets the flag on the first call; no field is released and the disposing argument is
        /// not used.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                _disposedValue = true;
            }
        }

        /// <summary>
        /// The class declares no finalizer, so SuppressFinalize has nothing to skip here.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
