using System;
using System.Linq;
using System.Threading.RateLimiting;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.RateLimiting;
using Valvarel.RemoteAdministrator.Common.Core;

namespace Valvarel.RemoteAdministrator.Security
{
    /// <summary>
    /// The controllers run through UseMvc, where the rate limiter middleware sees no endpoint and
    /// so no [EnableRateLimiting] policy. This filter applies the "default" window (RequestLimit
    /// requests per RequestLimitSeconds, shared by all callers) to the actions that opt into it.
    /// </summary>
    public class DefaultRateLimitFilter : IAsyncResourceFilter
    {
        private readonly FixedWindowRateLimiter _limiter = new FixedWindowRateLimiter(new FixedWindowRateLimiterOptions
        {
            PermitLimit = ValvarelWebHost.GetRequestLimit(),
            Window = TimeSpan.FromSeconds(ValvarelWebHost.GetRequestLimitSeconds())
        });

        public async Task OnResourceExecutionAsync(ResourceExecutingContext context, ResourceExecutionDelegate next)
        {
            if (context.ActionDescriptor.EndpointMetadata.OfType<EnableRateLimitingAttribute>().LastOrDefault()?.PolicyName == "default")
            {
                using var lease = _limiter.AttemptAcquire();
                if (!lease.IsAcquired)
                {
                    context.Result = new StatusCodeResult(429);
                    return;
                }
            }
            await next();
        }
    }
}
