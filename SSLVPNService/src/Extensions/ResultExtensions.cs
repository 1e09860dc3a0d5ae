using LanguageExt.Common;
using Microsoft.AspNetCore.Mvc;
using SSLVPNCommon.Exceptions;
using SSLVPNCommon.Extensions.Exceptions;
using Error = SSLVPNCommon.Extensions.Exceptions.Error;

namespace SSLVPNService.Extensions;

/// <summary>
/// Turns the services' results into answers: a failure becomes its HTTP status with the body
/// { Error, Message, StatusCode } that the clients read as a MeshTechnicalException, and an
/// invalid address book a 400 with its lists.
/// </summary>
public static class ResultExtensions
{
    public static ActionResult Match<T>(this Result<T> result, Func<T, ActionResult> onSuccess)
    {
        return result.Match(onSuccess, ToActionResult);
    }

    public static ActionResult ToActionResult(this Exception exception)
    {
        if (exception is InvalidAddressBookException invalid)
            return new BadRequestObjectResult(new { invalid.InvalidEntries, invalid.DuplicateNames, invalid.AutomountEntries });

        if (exception is not MeshTechnicalException meshException)
            meshException = new MeshTechnicalException(Error.ServiceInternalError, exception.Message, System.Net.HttpStatusCode.InternalServerError);

        return new ObjectResult(new { meshException.Error, meshException.Message, meshException.StatusCode })
        {
            StatusCode = (int)meshException.StatusCode,
        };
    }
}
