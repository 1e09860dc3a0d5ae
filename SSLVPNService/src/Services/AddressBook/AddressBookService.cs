/*
 * Manages one user's address book of connection entries, which IAddressBookFileManager reads and
 * writes as a whole file. The constructor resolves the user once, and that fixes the paths of the
 * book, its metadata and the user's sites directory for the life of the instance. Most public
 * operations read the full book, check or change it in memory and, when they change it, write it
 * all back under the given password. OpenVPN entries also own a config file in a site folder under
 * the sites directory. Create, update and import unpack uploaded compressed content into that
 * folder and restrict its permissions, delete removes the site, and export packs the files back
 * into the entries.
 */
using LanguageExt.Common;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System.IO.Abstractions;
using System.IO.Compression;
using SSLVPNService.Extensions.Exceptions;
using SSLVPNService.Helpers.Interfaces;
using SSLVPNService.Models.AddressBook;
using SSLVPNService.Models.AddressBook.OldAddressBook;
using SSLVPNService.Services.AddressBook.Interfaces;
using SSLVPNService.Services.Status;
using SSLVPNService.BRIVAVIK.Interfaces;
using SSLVPNService.Storage.Interfaces;
using SSLVPNService.Storage.Sessions.Interfaces;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.AddressBook.Interfaces;
using LanguageExt;
using SharedLogging.Abstractions.Extensions;
using SharedLogging.Abstractions;
using SharedFilesLocation;
using Error = SSLVPNCommon.Extensions.Exceptions.Error;

namespace SSLVPNService.Services.AddressBook
{
    /// <summary>
    /// Holds no address book state between calls: each operation works on a fresh read of the file.
    /// </summary>
    public sealed class AddressBookService : IAddressBookService
    {
        private readonly ILocalFiles _localFiles;
        private readonly IAddressBookFileManager _addressBookFileManager;
        private readonly IOpenVpnFileManager _openVpnFileManager;
        private readonly ISitesConfiguration _sitesConfiguration;
        private readonly ISessionsRepository _sessionsRepository;
        private readonly IStatusService _statusService;
        private readonly ILog _logger;
        private readonly IFilesPermissions _filesPermissions;

        /// <summary>
        /// The short user name, used for the sites directory, the old book path, logging and
        /// session lookups.
        /// </summary>
        private readonly string _username;
        private readonly string _addressBookPath;
        /// <summary>
        /// Declared nullable, and GetAddressBookMetaData checks it before any read.
        /// </summary>
        private readonly string? _addressBookMetadataPath;
        /// <summary>
        /// The parent of every site folder this service may remove; both delete paths compare
        /// against it by exact string equality.
        /// </summary>
        private readonly string _userSitesDirPath;

        /// <summary>
        /// File names handed to ILocalFiles to build the per-user paths; only MigrateAddressBook
        /// uses the .gap name.
        /// </summary>
        private const string AddressBookName = "AddrBook.book";
        private const string OldAddressBookName = "AddrBook.gap";
        private const string AddressBookMetadataName = "AddrBook.metadata.json";
        private const string AddressBookNotFoundMessage = "Address book not found";
        /// <summary>
        /// Message of the exception the constructor throws when no user is logged on.
        /// </summary>
        private const string NoUserDefinedMessage = "No user defined";

        public AddressBookService(
            [FromKeyedServices("UserImpersonation")] ICurrentLoggedUser currentLoggedUser,
            ILocalFiles localFiles,
            IAddressBookFileManager addressBookFileManager,
            IOpenVpnFileManager openVpnFileManager,
            ISitesConfiguration sitesConfiguration,
            ISessionsRepository sessionsRepository,
            INamedLoggerProvider loggerProvider,
            IStatusService statusService,
            IFilesPermissions filesPermissions)
        {
            _localFiles = localFiles;
            _addressBookFileManager = addressBookFileManager;
            _openVpnFileManager = openVpnFileManager;
            _sitesConfiguration = sitesConfiguration;
            _sessionsRepository = sessionsRepository;
            _statusService = statusService;
            _logger = loggerProvider.GetLogger(nameof(AddressBookService));
            _filesPermissions = filesPermissions;
            // A missing user throws here, so no instance exists without a user and later methods
            // can rely on _username.
            var getUserResult = currentLoggedUser.GetCurrentUser();
            _username = getUserResult.Match(
                username => username,
                _ => throw new UnauthorizedAccessException(NoUserDefinedMessage));
            // The book and metadata paths are keyed by the string form of the full user value,
            // while the sites directory and old book path use the short name from GetCurrentUser.
            _addressBookPath = localFiles.GetUserAddressBookPath(currentLoggedUser.GetCurrentUserFull().ToString()!, AddressBookName);
            _addressBookMetadataPath = localFiles.GetUserAddressBookMetadataPath(currentLoggedUser.GetCurrentUserFull().ToString()!, AddressBookMetadataName);
            _userSitesDirPath = sitesConfiguration.GetSitesDirPath(_username);
        }

        public async Task<Result<SSLVPNService.Models.AddressBook.AddressBook>> GetAddressBook(string? password = null)
        {
            _logger.LogDebugDump("Retrieving address book", new { user = _username });
            // The file manager's Result, faulted or not, is passed through unchanged.
            var addrBookResult = await _addressBookFileManager.ReadAddressBookAsync(_addressBookPath, password);
            return addrBookResult;
        }

        public async Task<Result<IAddressBookEntry>> GetAddressBookEntry(int id, string? password = null)
        {
            _logger.LogDebugDump("Retrieving an entry into the address book", new { user = _username, entryId = id });
            var getAddressBookResult = await _addressBookFileManager.ReadAddressBookAsync(_addressBookPath, password);
            if (getAddressBookResult.IsFaulted)
            {
                _logger.LogDump(ELogSeverity.Error, "Cannot open address book");
                // Map on a faulted Result keeps the original exception, so the caller sees the
                // read error and not a not-found; the null projection is never evaluated.
                return getAddressBookResult.Map<IAddressBookEntry>(_ => null);
            }
            // A successful read can still carry a null book, and the null-conditional below turns
            // that into the same not-found answer as a missing id.
            var addressBook = getAddressBookResult.Match(addrBook => addrBook, _ => null);
            var addressBookEntry = addressBook?.Entries.FirstOrDefault(e => e.Id == id);
            if (addressBookEntry is null)
            {
                _logger.LogDump(ELogSeverity.Error, "Address book entry cannot be found.", new { Id = id });
                return new Result<IAddressBookEntry>(new NotFoundException(Error.AddressBookEntryNotFound, $"Address book entry with Id {id} cannot be found"));
            }

            return new Result<IAddressBookEntry>(addressBookEntry);
        }

        public async Task<Result<IAddressBookEntry>> CreateAddressBookEntry(IAddressBookEntry addressBookEntry, string? password = null)
        {
            _logger.LogDebugDump("Adding an entry into the address book", new { user = _username, entryName = addressBookEntry.Name });
            var addressBookRes = await _addressBookFileManager.ReadAddressBookAsync(_addressBookPath, password);
            if (addressBookRes.IsFaulted)
            {
                // A NotFoundException maps to null here, so a missing book is not an error and an
                // empty book is created below; any other read failure is returned as is.
                var ex = addressBookRes.Match(addrBook => (Exception?)null, ex => ex is not NotFoundException ? ex : null);
                if (ex != null)
                {
                    _logger.Log(ELogSeverity.Error, ex, "Cannot open existing address book to add a new entry");
                    return new Result<IAddressBookEntry>(ex);
                }
            }
            // Example: the first entry for a user with no book file makes the read fault with
            // NotFoundException, Match yields null, and ?? supplies an empty book that the entry
            // is added to and then written.
            var addressBook = addressBookRes.Match(addrBook => addrBook, _ => (SSLVPNService.Models.AddressBook.AddressBook?)null) ?? new SSLVPNService.Models.AddressBook.AddressBook();

            // A duplicate name is rejected before any site file is written for the entry.
            if (addressBook.Entries.Any(e => e.Name == addressBookEntry.Name))
            {
                return new Result<IAddressBookEntry>(new ConflictException(Error.AddressBookEntryNameAlreadyExists,
                    $"Address book entry with name {addressBookEntry.Name} already exists"));
            }

            // Only OpenVPN entries carry a config file; other entry types go straight to AddEntry.
            if (addressBookEntry is OpenVpnEntry ovpnEntry)
            {
                if (string.IsNullOrWhiteSpace(ovpnEntry.OvpnFileContent))
                {
                    _logger.LogDump(ELogSeverity.Error, "Failed to copy config file to site directory, no content provided.", new { Entry = ovpnEntry });
                    return new Result<IAddressBookEntry>(new InternalException(Error.ConfigFileCannotBeCopied, "Failed to copy config file to site directory: no content provided"));
                }
                try
                {
                    // The compressed content is unpacked into a site for this user and entry name,
                    // and the returned path replaces the name and content, which are nulled before
                    // the book is written.
                    ovpnEntry.OvpnFilePath = await _openVpnFileManager.UncompressFileToSiteAsync(
                        _username,
                        ovpnEntry.Name,
                        ovpnEntry.OvpnFileName!,
                        ovpnEntry.OvpnFileContent
                    );
                    ovpnEntry.OvpnFileName = null;
                    ovpnEntry.OvpnFileContent = null;
                    if (!string.IsNullOrEmpty(ovpnEntry.OvpnFilePath))
                    {
                        // Skipped when the file manager returns a null or empty path; the entry is
                        // still added with that path.
                        _filesPermissions.SetAdminOnlyPermissionsOnFile(ovpnEntry.OvpnFilePath);
                    }
                }
                catch (Exception e)
                {
                    // Any exception from unpacking or from setting permissions ends here as
                    // ConfigFileCannotBeCopied, and the book is not written.
                    _logger.LogDump(ELogSeverity.Error, e, "Failed to copy config file to site directory.", new { Entry = ovpnEntry });
                    return new Result<IAddressBookEntry>(new InternalException(Error.ConfigFileCannotBeCopied, "Failed to copy config file to site directory"));
                }
            }

            // The book is written only after the name check and all file work have succeeded;
            // AddEntry's return value, not the argument, goes back to the caller.
            var newEntry = addressBook.AddEntry(addressBookEntry);
            // No outcome of the write is checked here; success is reported once the call completes
            // without throwing.
            await _addressBookFileManager.WriteAddressBookAsync(_addressBookPath, addressBook, password);
            return new Result<IAddressBookEntry>(newEntry);
        }

        public async Task<Result<IAddressBookEntry>> UpdateAddressBookEntry(int id, IAddressBookEntry newEntry, string? password = null)
        {
            _logger.LogDebugDump("Updating an entry in the address book", new { user = _username, entryId = id, entryName = newEntry.Name });
            var getAddressBookResult = await _addressBookFileManager.ReadAddressBookAsync(_addressBookPath, password);
            if (getAddressBookResult.IsFaulted)
            {
                _logger.LogDump(ELogSeverity.Error, "Cannot open existing address book to update an existing entry");
                return getAddressBookResult.Map<IAddressBookEntry>(_ => null);
            }
            var addressBook = getAddressBookResult.Match(addrBook => addrBook, _ => null);
            var formerEntry = addressBook!.Entries.FirstOrDefault(e => e.Id == id);
            if (formerEntry is null)
            {
                return new Result<IAddressBookEntry>(new NotFoundException(Error.AddressBookEntryNotFound, $"Address book entry with Id {id} cannot be found"));
            }

            // Entries whose Id equals newEntry.Id are skipped, so an entry that keeps its own name
            // does not clash with itself.
            if (addressBook.Entries.Any(e => e.Name == newEntry.Name && e.Id != newEntry.Id))
            {
                return new Result<IAddressBookEntry>(new ConflictException(Error.AddressBookEntryNameAlreadyExists,
                    $"Address book entry with name {newEntry.Name} already exists"));
            }

            if (newEntry.AutoMount)
            {
                // Called before UpdateEntry, so whatever it changes on the stored entries is
                // already in place when the new entry replaces the former one and the book is
                // written.
                addressBook.RemoveAutoMountOnExistingEntry();
            }

            // File handling applies only when both the new and the stored entry are OpenVPN
            // entries; in any other pairing the new entry is stored as given.
            if (newEntry is OpenVpnEntry ovpnEntry && formerEntry is OpenVpnEntry formerOvpnEntry)
            {
                // The flag decides whether new config content must be unpacked; otherwise the
                // former entry's path is carried over.
                if (ovpnEntry.HasOvpnFileChanged)
                {
                    if (string.IsNullOrWhiteSpace(ovpnEntry.OvpnFileContent))
                    {
                        _logger.LogDump(ELogSeverity.Error, "Failed to copy config file to site directory, no content provided.", new { Entry = ovpnEntry });
                        return new Result<IAddressBookEntry>(new InternalException(Error.ConfigFileCannotBeCopied, "Failed to copy config file to site directory: no content provided"));
                    }

                    try
                    {
                        // The old site is removed only once the new file is written, so a failed
                        // write leaves the stored entry and its config as they were.
                        ovpnEntry.OvpnFilePath = await _openVpnFileManager.UncompressFileToSiteAsync(
                            _username,
                            ovpnEntry.Name,
                            ovpnEntry.OvpnFileName!,
                            ovpnEntry.OvpnFileContent
                        );
                        DeleteSiteRelatedTo(formerOvpnEntry);
                        // Cleared so the stored entry does not report a pending file change.
                        ovpnEntry.HasOvpnFileChanged = false;
                        if (!string.IsNullOrEmpty(ovpnEntry.OvpnFilePath))
                        {
                            _filesPermissions.SetAdminOnlyPermissionsOnFile(ovpnEntry.OvpnFilePath);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogDump(ELogSeverity.Error, e, "Failed to copy config file to site directory.", new { Entry = ovpnEntry });
                        return new Result<IAddressBookEntry>(new InternalException(Error.ConfigFileCannotBeCopied, "Failed to copy config file to site directory"));
                    }
                }
                else
                {
                    // The stored entry keeps pointing at the config file that already exists.
                    ovpnEntry.OvpnFilePath = formerOvpnEntry.OvpnFilePath;
                }
                // Cleared in both branches so only the path remains on the entry that UpdateEntry
                // stores.
                ovpnEntry.OvpnFileName = null;
                ovpnEntry.OvpnFileContent = null;
            }

            // The returned entry is newEntry itself, with the path and flag changes made above.
            addressBook.UpdateEntry(newEntry);
            await _addressBookFileManager.WriteAddressBookAsync(_addressBookPath, addressBook, password);
            return new Result<IAddressBookEntry>(newEntry);
        }

        /// <summary>
        /// Removes the site folder that holds an entry's config, but only when that folder sits
        /// directly under the user's sites directory. Example: the path /sites/u1/vpn1/client.ovpn
        /// gives the folder /sites/u1/vpn1 and its parent /sites/u1. If _userSitesDirPath is
        /// /sites/u1 the folder is removed; otherwise only a warning is logged.
        /// </summary>
        private void DeleteSiteRelatedTo(OpenVpnEntry openVpnEntry)
        {
            if (openVpnEntry.OvpnFilePath is null)
            {
                _logger.LogDump(ELogSeverity.Debug, $"No site to delete.", new { Entry = openVpnEntry });
                return;
            }
            // GetFullPath resolves relative segments such as .. before the parent is compared, so
            // a path that leads out of the sites directory does not match.
            var fullFilePath = Path.GetFullPath(openVpnEntry.OvpnFilePath);
            var openVpnDirPath = Path.GetDirectoryName(fullFilePath)!;
            var modulesDirPath = Path.GetDirectoryName(openVpnDirPath)!;
            // An exact, case-sensitive comparison, so the configured sites path must be in the
            // same form as the resolved one.
            bool isParentOfSitesDir = modulesDirPath == _userSitesDirPath;
            if (!isParentOfSitesDir)
            {
                _logger.LogDump(ELogSeverity.Warn, $"Could not find the site to delete.", new { Entry = openVpnEntry });
                return;
            }
            _sitesConfiguration.RemoveSite(_username, openVpnDirPath);
        }

        public async Task<Result<Unit>> DeleteAddressBookEntry(int id, string? password = null)
        {
            _logger.LogDebugDump("Removing an entry in the address book", new { user = _username, Id = id });
            var getAddressBookResult = await _addressBookFileManager.ReadAddressBookAsync(_addressBookPath, password);
            if (getAddressBookResult.IsFaulted)
            {
                _logger.LogDump(ELogSeverity.Error, "Cannot open exsiting address book to delete an entry");
                return getAddressBookResult.Map(_ => Unit.Default);
            }

            var addressBook = getAddressBookResult.Match(addrBook => addrBook, _ => null);
            if (addressBook is null)
            {
                return new Result<Unit>(new NotFoundException(Error.AddressBookNotFound, AddressBookNotFoundMessage));
            }
            var removedEntry = addressBook.Entries.FirstOrDefault(e => e.Id == id);
            if (removedEntry is null)
            {
                return new Result<Unit>(new NotFoundException(Error.AddressBookEntryNotFound, $"Address book entry with Id {id} cannot be found"));
            }

            // Per-type cleanup runs before the entry leaves the book; other entry types need none.
            switch (removedEntry)
            {
                case OpenVpnEntry openVpnEntry:
                    // Unlike DeleteSiteRelatedTo, this does not make the path full first; a null
                    // path gives a null directory, fails the comparison and only logs a warning.
                    var openVpnDirPath = Path.GetDirectoryName(openVpnEntry.OvpnFilePath);
                    if (Path.GetDirectoryName(openVpnDirPath) == _userSitesDirPath)
                    {
                        _sitesConfiguration.RemoveSite(_username, openVpnDirPath!);
                    }
                    else
                    {
                        _logger.LogDump(ELogSeverity.Warn, $"Could not find the site to delete for config file.", new { ConfigFilePath = openVpnEntry.OvpnFilePath });
                    }
                    break;

                case BrivavikSsoEntry ssoEntry:
                    // The cookie is looked up by the entry's address, its id and the user, so only
                    // the session tied to this entry is deleted.
                    var sessionCookie = await _sessionsRepository.GetSessionCookie(ssoEntry.Address, ssoEntry.Id, _username);
                    if (sessionCookie is not null)
                    {
                        _logger.LogDebugDump("Removing cookie associated to the removed entry", new { EntryName = ssoEntry.Name});
                        await _sessionsRepository.DeleteSessionCookie(sessionCookie!, _username);
                    }
                    break;
            }

            // The entry is removed and the book written even when no site or cookie was found to
            // clean up.
            addressBook.RemoveEntry(id);
            await _addressBookFileManager.WriteAddressBookAsync(_addressBookPath, addressBook, password);
            return new Result<Unit>(Unit.Default);
        }

        public async Task<Result<SSLVPNService.Models.AddressBook.AddressBook>> MigrateAddressBook(string? password = null)
        {
            var getOldAddrBookPath = _localFiles.GetUserOldAddressBookPath(_username, OldAddressBookName);
            // A faulted path lookup becomes null and is reported as a missing old book.
            var addrBookPath = getOldAddrBookPath.Match(addrBook => addrBook, _ => null);
            if (addrBookPath is null)
            {
                return new Result<SSLVPNService.Models.AddressBook.AddressBook>(new NotFoundException(Error.AddressBookNotFound, "Old address book file not found"));
            }
            var getAddressBookResult = await _addressBookFileManager.ReadOldAddressBookFormatAsync(addrBookPath, password);
            if (getAddressBookResult.IsFaulted)
            {
                // Only ForbiddenException gets its own answer; any other failure falls through,
                // matches to null and becomes the not-found result below.
                var ex = getAddressBookResult.Match(addrBook => (Exception?)null, ex => ex);
                if (ex is ForbiddenException)
                {
                    return new Result<SSLVPNService.Models.AddressBook.AddressBook>(new ForbiddenException(Error.AddressBookCannotBeRead, "Old address book cannot be read"));
                }
            }
            var addressBook = getAddressBookResult.Match(addrBook => addrBook, _ => null);
            if (addressBook is null)
            {
                return new Result<SSLVPNService.Models.AddressBook.AddressBook>(new NotFoundException(Error.AddressBookNotFound, "Old address book not found"));
            }

            // The converted book overwrites the current book file under the password the old one
            // was read with; this method does not remove the old file.
            var migratedAddressBook = SSLVPNService.Models.AddressBook.AddressBook.FromIxdator(addressBook);
            await _addressBookFileManager.WriteAddressBookAsync(_addressBookPath, migratedAddressBook, password);
            // Relies on the implicit conversion from the book to a successful Result.
            return migratedAddressBook;
        }

        public async Task<Result<Unit>> EncryptAddressBook(string newPassword, string? currentPassword = null)
        {
            _logger.LogDebugDump("Updating password of the address book", new { user = _username });
            // The current password must open the book; a failed read returns before anything is
            // written.
            var getAddressBookResult = await _addressBookFileManager.ReadAddressBookAsync(_addressBookPath, currentPassword);
            if (getAddressBookResult.IsFaulted)
            {
                _logger.LogDump(ELogSeverity.Error, "Cannot open existing address book to update the password");
                return getAddressBookResult.Map(_ => Unit.Default);
            }
            // A successful read that carries no book yields an empty one, so the file is still
            // written under the new password.
            var addressBook = getAddressBookResult.Match(addrBook => addrBook, _ => null) ?? new SSLVPNService.Models.AddressBook.AddressBook();
            await _addressBookFileManager.WriteAddressBookAsync(_addressBookPath, addressBook, newPassword);
            return new Result<Unit>(Unit.Default);
        }

        public async Task<Result<IAddressBookEntry>> SetEntryAsLastConnection(int id, string? password = null)
        {
            _logger.LogDebugDump("Setting entry as the last connection", new { user = _username, entryId = id });
            var getAddressBookResult = await _addressBookFileManager.ReadAddressBookAsync(_addressBookPath, password);
            if (getAddressBookResult.IsFaulted)
            {
                _logger.LogDump(ELogSeverity.Error, "Cannot open existing address book to set an entry as last connection");
                return getAddressBookResult.Map<IAddressBookEntry>(_ => null);
            }
            var addressBook = getAddressBookResult.Match(addrBook => addrBook, _ => null);
            if (addressBook is null)
            {
                return new Result<IAddressBookEntry>(new NotFoundException(Error.AddressBookNotFound, AddressBookNotFoundMessage));
            }
            
            var entry = addressBook.Entries.FirstOrDefault(e => e.Id == id);
            if (entry is null)
            {
                return new Result<IAddressBookEntry>(new NotFoundException(Error.AddressBookEntryNotFound, $"Address book entry with Id {id} cannot be found"));
            }
            // The existence check above means this call only ever gets a known id, and its return
            // value is what the caller receives.
            var updatedEntry = addressBook.SetEntryAsLastConnection(id);

            await _addressBookFileManager.WriteAddressBookAsync(_addressBookPath, addressBook, password);
            return new Result<IAddressBookEntry>(updatedEntry);
        }

        public async Task<Result<AddressBookMetaData>> GetAddressBookMetaData(string? password = null)
        {
            if (_addressBookMetadataPath == null)
            {
                return new Result<AddressBookMetaData>(new NotFoundException(Error.AddressBookMetadataNotFound, "Address book metadata not found"));
            }
            // No password is passed, and any read failure is reduced to the same not-found result,
            // so the original error is dropped.
            var getAddressBookResult = await _addressBookFileManager.ReadAddressBookMetadataAsync(_addressBookMetadataPath);
            var addressBook = getAddressBookResult.Match(addrBook => addrBook, _ => null);
            return addressBook != null ? new Result<AddressBookMetaData>(addressBook) : new Result<AddressBookMetaData>(new NotFoundException(Error.AddressBookMetadataNotFound, "Address book metadata not found"));
        }

        public async Task<Result<string>> ExportAddressBook(string? encryptPassword = null, string? password = null)
        {
            _logger.LogDebugDump("Exporting addess book", new { user = _username });
            var getAddressBookResult = await _addressBookFileManager.ReadAddressBookAsync(_addressBookPath, password);
            if (getAddressBookResult.IsFaulted)
            {
                _logger.LogDump(ELogSeverity.Error, "Cannot open existing address book to export it");
                return getAddressBookResult.Map<string>(_ => null);
            }
            var addressBook = getAddressBookResult.Match(addrBook => addrBook, _ => null);
            if (addressBook is null)
            {
                return new Result<string>(new NotFoundException(Error.AddressBookNotFound, AddressBookNotFoundMessage));
            }
            // Changes only the in-memory OpenVPN entries, swapping each path for a file name and
            // compressed content so the export carries the configs; this method does not write the
            // book file.
            var exportOvpnFilesResult = await ExportOvpnFilesAsync(addressBook);
            if (!exportOvpnFilesResult)
            {
                return new Result<string>(new NotFoundException(Error.InvalidOpenVpnFilePath, "Invalid OpenVPN config file"));
            }

            using var memoryStream = new MemoryStream();
            // leaveOpen is true so the memory stream outlives the gzip stream. Disposing the gzip
            // stream first flushes the gzip trailer, which must happen before ToArray below or the
            // output would be cut short.
            using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Compress, true))
            {
                // encryptPassword protects the exported content, not the password the book was
                // read with.
                await _addressBookFileManager.WriteAddressBookContentAsync(gzipStream, addressBook, encryptPassword);
            }

            // The result is the gzip data of the written book encoded as base64, the form
            // ImportAddressBook decodes.
            return Convert.ToBase64String(memoryStream.ToArray());
        }

        public async Task<Result<SSLVPNService.Models.AddressBook.AddressBook>> ImportAddressBook(string content, string? password = null)
        {
            _logger.LogDebugDump("Importing addess book", new { user = _username });
            // Invalid base64 or gzip data throws from here or from the copy below instead of
            // giving a faulted Result.
            var compressedAddressBook = Convert.FromBase64String(content);
            using var uncompressedStream = new MemoryStream();
            using (var memoryStream = new MemoryStream(compressedAddressBook))
            using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Decompress, true))
            {
                await gzipStream.CopyToAsync(uncompressedStream);
            }

            // CopyToAsync leaves the position at the end, so rewinding lets the reader see the
            // whole decompressed book.
            uncompressedStream.Position = 0;
            var res = await _addressBookFileManager.ReadAddressBookContentAsync(uncompressedStream, password);
            var addressBook = res.Match(addrBook => addrBook, _ => null);
            // When the read fails, res is returned as is and neither the site files nor the book
            // file change.
            if (addressBook != null)
            {
                // Unpacks each OpenVPN entry's content into a site before the book is saved; if
                // this fails partway, files for earlier entries stay on disk but the current book
                // is not replaced.
                var importOvpnFilesResult = await ImportOvpnFilesAsync(addressBook);
                if (!importOvpnFilesResult)
                {
                    return new Result<SSLVPNService.Models.AddressBook.AddressBook>(new NotFoundException(Error.InvalidOpenVpnFilePath, "Invalid OpenVPN config file path/content"));
                }
                // The imported book replaces the current one as a whole and is saved under the
                // password it was read with, so a protected book stays protected.
                await _addressBookFileManager.WriteAddressBookAsync(_addressBookPath, addressBook, password);
                // Recorded only after the imported book has been written.
                _statusService.SetAddressBookUpdateTime(_username);
            }
            return res;
        }

        private async Task<bool> ExportOvpnFilesAsync(SSLVPNService.Models.AddressBook.AddressBook addressBook)
        {
            // Entries without a path are kept and only logged, but a path whose file yields no
            // content aborts the whole export.
            foreach (var openVpnEntry in addressBook.Entries.OfType<OpenVpnEntry>())
            {
                if (!string.IsNullOrWhiteSpace(openVpnEntry.OvpnFilePath))
                {
                    var fileContent = await _openVpnFileManager.CompressContentFromFileAsync(openVpnEntry.OvpnFilePath);
                    if (string.IsNullOrEmpty(fileContent))
                    {
                        return false;
                    }
                    // Falls back to a default name when no file name can be taken from the path.
                    openVpnEntry.OvpnFileName = Path.GetFileName(openVpnEntry.OvpnFilePath) ?? "openvpn_client.ovpn";
                    openVpnEntry.OvpnFileContent = fileContent;
                    // With the path cleared, the name and content are the entry's only link to its
                    // config in the exported data.
                    openVpnEntry.OvpnFilePath = null;
                }
                else
                {
                    _logger.LogDump(ELogSeverity.Warn, "Cannot export entry, no OpenVPN config found.", new { Entry = openVpnEntry });
                }
            }

            return true;
        }

        private async Task<bool> ImportOvpnFilesAsync(SSLVPNService.Models.AddressBook.AddressBook addressBook)
        {
            // Every OpenVPN entry must carry both a file name and content, and the first one
            // missing either stops the import.
            foreach (var ovpnEntry in addressBook.Entries.OfType<OpenVpnEntry>())
            {
                if (string.IsNullOrWhiteSpace(ovpnEntry.OvpnFileName))
                {
                    _logger.LogDump(ELogSeverity.Error, "Failed to copy config file to site directory, no file name given.", new { Entry = ovpnEntry });
                    return false;
                }
                if (string.IsNullOrWhiteSpace(ovpnEntry.OvpnFileContent))
                {
                    _logger.LogDump(ELogSeverity.Error, "Cannot uncompress config file content, no content.", new { Entry = ovpnEntry });
                    return false;
                }

                var ovpnFilePath = await _openVpnFileManager.UncompressFileToSiteAsync(
                    _username,
                    ovpnEntry.Name,
                    ovpnEntry.OvpnFileName,
                    ovpnEntry.OvpnFileContent
                );
                // A null path from the file manager counts as failure; an empty one passes here
                // and only skips the permission change below.
                if (ovpnFilePath == null)
                {
                    _logger.LogDump(ELogSeverity.Debug, "Failed to import OpenVPN file, aborting.", new { Entry = ovpnEntry });
                    return false;
                }

                ovpnEntry.OvpnFilePath = ovpnFilePath;
                ovpnEntry.OvpnFileName = null;
                ovpnEntry.OvpnFileContent = null;
                if (!string.IsNullOrEmpty(ovpnEntry.OvpnFilePath))
                {
                    _filesPermissions.SetAdminOnlyPermissionsOnFile(ovpnEntry.OvpnFilePath);
                }
            }

            return true;
        }
    }
}
