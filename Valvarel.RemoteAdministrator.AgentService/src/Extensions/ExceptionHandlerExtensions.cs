/*
 * Installs terminal middleware that turns the exception recorded by ASP.NET Core's exception
 * handler into a JSON error response. The status code is read from an HttpResponseException's
 * response when one exists, otherwise 400 is used, and the body is an English message built from
 * the exception.
 */
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using System;
using System.Net;
using System.Web.Http;

namespace Valvarel.RemoteAdministrator.AgentService.Extensions
{
    public static class ExceptionHandlerExtensions
    {
        public static void UseCustomExceptionHandler(
            this IApplicationBuilder application
            )
        {
            application.Run(async context =>
            {
                context.Response.ContentType = "application/json";

                var exceptionFeature = context.Features.Get<IExceptionHandlerFeature>();

                // An HttpResponseException without a Response still yields 400, so every error
                // ends up with a status code.
                HttpStatusCode statusCode = exceptionFeature.Error is HttpResponseException
                    ? ((HttpResponseException)(exceptionFeature.Error)).Response?.StatusCode ?? HttpStatusCode.BadRequest
                    : HttpStatusCode.BadRequest;

                context.Response.StatusCode = (int)statusCode;

                // The message text is always requested in English, whatever the caller's culture.
                await context.Response.WriteAsync(ExceptionHandler.GetExceptionMessage(exceptionFeature.Error, Language.English));
            });
        }
    }
}
