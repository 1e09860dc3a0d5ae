/*
 * Exposes the calling user's address book over HTTP. Every action hands the body's password to the
 * scoped IAddressBookService, and Match turns the service result into either a 200 answer carrying
 * the payload or, through ResultExtensions, the failure's status with its error body. Reads are
 * POST routes because each one carries the password in its body; only metadata, which needs no
 * password, is a GET.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNService.Controllers.Requests;
using SSLVPNService.Extensions;
using SSLVPNService.Services.AddressBook.Interfaces;

namespace SSLVPNService.Controllers;

/// <summary>
/// The calling user's address book. Failures answer with their status: 403 wrong password, 404
/// no book or entry, 409 name already used, 400 an invalid book to import.
/// </summary>
[ApiController]
[Authorize]
[Route("/addressbook")]
public sealed class AddressBookApi : ControllerBase
{
    private readonly IAddressBookService _addressBookService;

    public AddressBookApi(IAddressBookService addressBookService)
    {
        _addressBookService = addressBookService;
    }

    [HttpPost("get")]
    public async Task<ActionResult> GetAddressBook(PasswordRequest request)
    {
        // The entries are copied into an array inside a JsonAddressBook before being returned, and
        // import and migrate answer in the same shape.
        return (await _addressBookService.GetAddressBook(request.Password))
            .Match(book => Ok(new JsonAddressBook { Entries = book.Entries.ToArray() }));
    }

    /// <summary>
    /// Because of the :int constraint, an id that is not a number never reaches this action.
    /// </summary>
    [HttpPost("get/{id:int}")]
    public async Task<ActionResult> GetAddressBookEntry(int id, PasswordRequest request)
    {
        return (await _addressBookService.GetAddressBookEntry(id, request.Password)).Match(entry => Ok(entry));
    }

    [HttpPost]
    public async Task<ActionResult> AddAddressBookEntry(AddressBookEntryPasswordRequest request)
    {
        return (await _addressBookService.CreateAddressBookEntry(request.AddressBookEntry, request.Password)).Match(entry => Ok(entry));
    }

    [HttpPut("{id:int}")]
    public async Task<ActionResult> UpdateAddressBookEntry(int id, AddressBookEntryPasswordRequest request)
    {
        return (await _addressBookService.UpdateAddressBookEntry(id, request.AddressBookEntry, request.Password)).Match(entry => Ok(entry));
    }

    [HttpDelete("{id:int}")]
    public async Task<ActionResult> DeleteAddressBookEntry(int id, PasswordRequest request)
    {
        return (await _addressBookService.DeleteAddressBookEntry(id, request.Password)).Match(_ => Ok());
    }

    /// <summary>Sets, changes or (with an empty new password) removes the book's password.</summary>
    [HttpPost("encrypt")]
    public async Task<ActionResult> EncryptAddressBook(EncryptAddressBookRequest request)
    {
        // Example: a NewPassword of "" or null becomes null, which the service receives as the
        // request to remove the book's password.
        var newPassword = string.IsNullOrEmpty(request.NewPassword) ? null : request.NewPassword;
        return (await _addressBookService.EncryptAddressBook(newPassword!, request.CurrentPassword)).Match(_ => Ok());
    }

    [HttpPost("setEntryAsLastConnection/{id:int}")]
    public async Task<ActionResult> SetEntryAsLastConnection(int id, PasswordRequest request)
    {
        return (await _addressBookService.SetEntryAsLastConnection(id, request.Password)).Match(entry => Ok(entry));
    }

    /// <summary>Answers the book as base64 gzip text, protected by the export password if any.</summary>
    [HttpPost("export")]
    public async Task<ActionResult> ExportAddressBook(ExportAddressBookRequest request)
    {
        // An empty export password likewise becomes null, so the exported text is left
        // unprotected.
        var encryptPassword = string.IsNullOrEmpty(request.EncryptPassword) ? null : request.EncryptPassword;
        return (await _addressBookService.ExportAddressBook(encryptPassword, request.Password))
            .Match(content => Content(content, "text/plain"));
    }

    [HttpPost("import")]
    public async Task<ActionResult> ImportAddressBook(ImportAddressBookRequest request)
    {
        // An invalid book fails with InvalidAddressBookException, which ResultExtensions answers
        // with 400 and its invalid, duplicate and automount lists.
        return (await _addressBookService.ImportAddressBook(request.Content, request.Password))
            .Match(book => Ok(new JsonAddressBook { Entries = book.Entries.ToArray() }));
    }

    /// <summary>Brings in the user's address book of the old format.</summary>
    [HttpPost("migrate")]
    public async Task<ActionResult> MigrateAddressBook(PasswordRequest request)
    {
        return (await _addressBookService.MigrateAddressBook(request.Password))
            .Match(book => Ok(new JsonAddressBook { Entries = book.Entries.ToArray() }));
    }

    /// <summary>
    /// This is the only route that takes no password.
    /// </summary>
    [HttpGet("metadata")]
    public async Task<ActionResult> GetAddressBookMetaData()
    {
        return (await _addressBookService.GetAddressBookMetaData()).Match(metadata => Ok(metadata));
    }
}
