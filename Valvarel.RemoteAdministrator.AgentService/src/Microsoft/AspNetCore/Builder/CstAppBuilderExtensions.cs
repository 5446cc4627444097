/*
 * Registers CstAuthenticationMiddleware in the ASP.NET Core request pipeline, either letting the
 * middleware resolve its options itself or supplying a given CstAuthenticationOptions instance.
 */
using System;
using Valvarel.RemoteAdministrator.Authentication;
using Microsoft.Extensions.Options;

namespace Microsoft.AspNetCore.Builder
{
    public static class CstAppBuilderExtensions
    {
        public static IApplicationBuilder UseCstAuthentication(this IApplicationBuilder app)
        {
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }

            return app.UseMiddleware<CstAuthenticationMiddleware>();
        }

        public static IApplicationBuilder UseCstAuthentication(
            this IApplicationBuilder app,
            CstAuthenticationOptions options)
        {
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }

            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            // Options.Create wraps the instance as IOptions, so the middleware constructor
            // receives exactly these options as an explicit argument.
            return app.UseMiddleware<CstAuthenticationMiddleware>(Options.Create(options));
        }
    }
}
