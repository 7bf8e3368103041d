using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Answers the exceptions that describe the caller's request with their status codes.
/// </summary>
public class ApiExceptionFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        int? statusCode = context.Exception switch
        {
            NotFoundException => StatusCodes.Status404NotFound,
            OperationValidationException => StatusCodes.Status400BadRequest,
            NotAuthorizedException => StatusCodes.Status403Forbidden,
            _ => null,
        };
        if (statusCode == null)
            return;

        context.Result = new ObjectResult(context.Exception.Message) { StatusCode = statusCode };
        context.ExceptionHandled = true;
    }
}
