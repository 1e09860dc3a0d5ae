/*
 * Client for the service's address book routes. Each method builds a small request object that
 * carries the password, sends it through the injected HTTP helper, and turns the response into a
 * model, a bool or null. Most non-success statuses come back as null or false. A 403 from
 * GetAddressBook, ImportAddressBook or MigrateAddressBook throws UnauthorizedAccessException
 * instead, and a 400 from import throws the error the service describes. Entries are read as
 * IAddressBookEntry, so all parsing shares one options object that registers the entry converter.
 * Add always reads an OpenVpnEntry's config file from disk and embeds it compressed; update does
 * so only when the file has changed.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SSLVPNCommon.ApiServices.AddressBook.Requests;
using SSLVPNCommon.ApiServices.Converters;
using SSLVPNCommon.ApiServices.HttpClientHelper;
using SSLVPNCommon.Exceptions;
using SSLVPNCommon.Extensions;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.AddressBook.Interfaces;
using SSLVPNCommon.Utils;

namespace SSLVPNCommon.ApiServices.AddressBook
{
    public class AddressBookApiService : IAddressBookApiService
    {
        private readonly IHttpClientHelper _httpClientHelper;
        readonly JsonSerializerOptions _jsonSerializerOptions;

        /// <summary>
        /// Shared by every instance. Case-insensitive matching lets camelCase JSON fill PascalCase
        /// properties. The converter is what allows deserializing to the IAddressBookEntry
        /// interface, which System.Text.Json cannot construct by itself. The options become
        /// read-only after first use, so they must not be modified later.
        /// </summary>
        private static readonly JsonSerializerOptions DefaultJsonSerializerOptions = new ()
        {
            Converters = { new AddressBookEntryConverter() },
            PropertyNameCaseInsensitive = true,
        };

        public AddressBookApiService(IHttpClientHelper httpClientHelper)
        {
            _httpClientHelper = httpClientHelper;
            _jsonSerializerOptions = DefaultJsonSerializerOptions;
        }

        public async Task<JsonAddressBook> GetAddressBook(string password)
        {
            var request = new PasswordRequest { Password = password };
            using var result = await _httpClientHelper.Post("/addressbook/get", request);
            // Checked before IsSuccessStatusCode because 403 is also a failure status and would
            // otherwise become null, hiding a wrong password.
            if (result.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new UnauthorizedAccessException("Address book is encrypted and password is incorrect");
            }

            // NotFound means no address book exists yet and comes back as null, as does any other
            // error status.
            if (!result.IsSuccessStatusCode)
            {
                return null;
            }

            var resultStr = await result.Content.ReadAsStringAsync();
            // A body of JSON null yields null; malformed JSON throws JsonException to the caller.
            return JsonSerializer.Deserialize<JsonAddressBook>(resultStr, _jsonSerializerOptions);
        }

        public async Task<IAddressBookEntry> GetAddressBookEntry(int id, string password)
        {
            var request = new PasswordRequest { Password = password };
            using var result = await _httpClientHelper.Post($"/addressbook/get/{id}", request);
            // Any failure, whether a wrong password or an unknown id, gives null, so callers
            // cannot tell the causes apart.
            if (!result.IsSuccessStatusCode)
            {
                return null;
            }

            var resultStr = await result.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<IAddressBookEntry>(resultStr, _jsonSerializerOptions);
        }

        public async Task<bool> DeleteAddressBookEntry(int id, string password)
        {
            // Only Password is filled; the entry property stays null, and the id goes in the route
            // instead.
            var request = new AddressBookEntryPasswordRequest { Password = password };
            using var result = await _httpClientHelper.DeleteWithContent($"/addressbook/{id}", request);
            return result.IsSuccessStatusCode;
        }

        public async Task<IAddressBookEntry> UpdateAddressBookEntry(IAddressBookEntry entry, string password)
        {
            // The file is re-read only when the entry flags a change and has a path; otherwise the
            // entry is sent with whatever file name and content it already holds. A missing or
            // unreadable file throws from File.OpenRead before any request is sent.
            if (entry is OpenVpnEntry { HasOvpnFileChanged: true, OvpnFilePath: not null and not "" } openVpnEntry)
            {
                await using var contentStream = File.OpenRead(openVpnEntry.OvpnFilePath);
                // FileStream.Name is the path that was opened, so only its last part is kept:
                // conf/site.ovpn becomes site.ovpn. Both properties are written onto the caller's
                // own entry object.
                openVpnEntry.OvpnFileName = Path.GetFileName(contentStream.Name);
                openVpnEntry.OvpnFileContent = await CompressedContent.Compress(contentStream);
            }
            var request = new AddressBookEntryPasswordRequest { AddressBookEntry = entry, Password = password };
            using var result = await _httpClientHelper.Put($"/addressbook/{entry.Id}", request);
            if (!result.IsSuccessStatusCode)
            {
                return null;
            }

            var resultStr = await result.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<IAddressBookEntry>(resultStr, _jsonSerializerOptions);
        }

        public async Task<IAddressBookEntry> AddAddressBookEntry(IAddressBookEntry entry, string password)
        {
            // Unlike update, no change flag is checked: any non-empty path is read and embedded.
            if (entry is OpenVpnEntry { OvpnFilePath: not null and not "" } openVpnEntry)
            {
                await using var contentStream = File.OpenRead(openVpnEntry.OvpnFilePath);
                openVpnEntry.OvpnFileName = Path.GetFileName(contentStream.Name);
                openVpnEntry.OvpnFileContent = await CompressedContent.Compress(contentStream);
            }
            var request = new AddressBookEntryPasswordRequest { AddressBookEntry = entry, Password = password };
            using var result = await _httpClientHelper.Post("/addressbook", request);
            if (!result.IsSuccessStatusCode)
            {
                return null;
            }

            var resultStr = await result.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<IAddressBookEntry>(resultStr, _jsonSerializerOptions);
        }

        public async Task<bool> EncryptAddressBook(string newPassword, string currentPassword)
        {
            var request = new EncryptAddressBookRequest { NewPassword = newPassword, CurrentPassword = currentPassword };
            using var result = await _httpClientHelper.Post("/addressbook/encrypt", request);
            return result.IsSuccessStatusCode;
        }

        public async Task<IAddressBookEntry> SetEntryAsLastConnection(int id, string password)
        {
            var request = new PasswordRequest { Password = password };
            using var result = await _httpClientHelper.Post($"/addressbook/setEntryAsLastConnection/{id}", request);
            if (!result.IsSuccessStatusCode)
            {
                return null;
            }

            var resultStr = await result.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<IAddressBookEntry>(resultStr, _jsonSerializerOptions);
        }

        public async Task<bool> ExportAddressBook(string encryptPassword, string password, Stream contentStream)
        {
            var request = new ExportAddressBookRequest { EncryptPassword = encryptPassword, Password = password };
            using var result = await _httpClientHelper.Post("/addressbook/export", request);
            if (!result.IsSuccessStatusCode)
            {
                return false;
            }

            // The decompressed export is written into the caller's stream, which is then disposed,
            // so the caller must not use it after true is returned. On failure the stream is left
            // open.
            var resultStr = await result.Content.ReadAsStringAsync();
            await CompressedContent.Decompress(resultStr, contentStream);
            await contentStream.DisposeAsync();
            return true;
        }

        public async Task<JsonAddressBook> ImportAddressBook(Stream contentStream, string password)
        {
            // The stream is compressed into the string Content before the request is built.
            var request = new ImportAddressBookRequest
            {
                Content = await CompressedContent.Compress(contentStream),
                Password = password,
            };
            using var response = await _httpClientHelper.Post("/addressbook/import", request);
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new UnauthorizedAccessException("Imported addressbook is encrypted and password is incorrect");
            }

            var json = await response.Content.ReadAsStringAsync();
            // The body of a 400 is read as an InvalidAddressBookException and thrown. A JSON null
            // body returns null, and a non-JSON body makes Deserialize throw JsonException here,
            // outside the try below.
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                var exception = JsonSerializer.Deserialize<InvalidAddressBookException>(json, _jsonSerializerOptions);
                if (exception != null)
                {
                    throw exception;
                }

                return null;
            }
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            // Only this success body is guarded: any parsing exception becomes null, whereas the
            // other methods let it propagate.
            try
            {
                return JsonSerializer.Deserialize<JsonAddressBook>(json, _jsonSerializerOptions);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<JsonAddressBook> MigrateAddressBook(string password)
        {
            var request = new PasswordRequest { Password = password };
            using var result = await _httpClientHelper.Post("/addressbook/migrate", request);
            // Same 403 handling as GetAddressBook, here for the old address book's password.
            if (result.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new UnauthorizedAccessException("Old address book is encrypted and password is incorrect");
            }

            if (!result.IsSuccessStatusCode)
            {
                return null;
            }

            var resultStr = await result.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<JsonAddressBook>(resultStr, _jsonSerializerOptions);
        }

        public async Task<AddressBookMetaData> GetAddressBookMetaData(CancellationToken token)
        {
            // The only method that takes a cancellation token; it is passed to both the request
            // and the body read.
            using var result = await _httpClientHelper.Get("/addressbook/metadata", token);
            if (!result.IsSuccessStatusCode)
            {
                return null;
            }

            var resultStr = await result.Content.ReadAsStringAsync(token);
            return JsonSerializer.Deserialize<AddressBookMetaData>(resultStr, _jsonSerializerOptions);
        }
    }
}
