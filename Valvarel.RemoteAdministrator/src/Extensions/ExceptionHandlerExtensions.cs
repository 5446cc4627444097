/*
 * Terminal middleware that turns an unhandled exception into a JSON response. The status code
 * comes from an HttpResponseException's own response when there is one, and the body is the
 * exception message, always built in Turkish.
 */
using weltaRel.ExceptionHandler.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;

namespace Valvarel.RemoteAdministrator.Extensions;

public static class ExceptionHandlerExtensions
{
    public static void UseCustomExceptionHandler(this IApplicationBuilder application)
    {
        application.Run(async context =>
                        {
                            // Headers have to be set before WriteAsync starts the response body,
                            // because after that they can no longer change.
                            context.Response.ContentType = "application/json";
                            IExceptionHandlerFeature exceptionFeature = context.Features.Get<IExceptionHandlerFeature>();

                            // Any other exception type, or an HttpResponseException with no
                            // Response, gives 400 Bad Request.
                            System.Net.HttpStatusCode statusCode = (exceptionFeature.Error as System.Web.Http.HttpResponseException)?.Response?.StatusCode ?? System.Net.HttpStatusCode.BadRequest;
                            context.Response.StatusCode = (int)statusCode;

                            await context.Response.WriteAsync(weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(exceptionFeature.Error, Language.Turkish));
                        }
                       );
    }
}
