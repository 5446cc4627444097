using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using AutoMapper;
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Valvarel.RemoteAdministrator.Authentication;
using Valvarel.RemoteAdministrator.AgentService.Authorization;
using Valvarel.RemoteAdministrator.AgentService.Diagnostics;
using Valvarel.RemoteAdministrator.AgentService.Extensions;
using Valvarel.RemoteAdministrator.AgentService.Models;
using Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;
using Valvarel.RemoteAdministrator.AgentService.Models.Profiles;
using Valvarel.RemoteAdministrator.AgentService.Routes;
using Valvarel.RemoteAdministrator.AgentService.Updater;
using Valvarel.RemoteAdministrator.AgentService.Workflow;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Common.Helpers;
using Valvarel.RemoteAdministrator.Core.Managed;
using Valvarel.RemoteAdministrator.Models;
using StackExchange.Redis;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Rewrite;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.IdentityModel.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Valvarel.RemoteAdministrator.Diagnostics;

namespace Valvarel.RemoteAdministrator.AgentService;

public class Startup
{
    #region Constructors

    public Startup(IWebHostEnvironment env)
    {
        // Peek at options from `appsettings.*.json` files
        var installPath = ValvarelWebHost.WorkingDirectory();
        ValvarelWebHost.LoadEnvironment();

        // A missing appsettings.json is tolerated; environment variables are added last and
        // override file values.
        var builder = new ConfigurationBuilder()
            .SetBasePath(env.ContentRootPath)
            .AddJsonFile(Path.Combine(installPath, "appsettings.json"), optional: true, reloadOnChange: true)
            .AddEnvironmentVariables();

        Configuration = builder.Build();
        CurrentEnvironment = env;
    }
    #endregion

    #region Public properties

    public IConfigurationRoot Configuration { get; }

    IWebHostEnvironment CurrentEnvironment { get; set; }

    #endregion

    #region Public methods
    public void ConfigureServices(IServiceCollection services)
    {
        // TryAdd keeps any accessor registered earlier.
        services.TryAddSingleton<IHttpContextAccessor, HttpContextAccessor>();
        services.AddDbContext<ValvarelDbContext>(options =>
        {
            options.UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString(), ValvarelWebHost.GetDatabaseType());
        });
        services.Configure<FormOptions>(options =>
        {
            // Form value and multipart body sizes are effectively unbounded.
            options.ValueLengthLimit = int.MaxValue;
            options.MultipartBodyLengthLimit = long.MaxValue;
        });
        services.AddMvc(config =>
        {
            // Applied to every controller action, so endpoints are authenticated with the "CST"
            // scheme unless they use AllowAnonymous.
            var policy = new AuthorizationPolicyBuilder("CST")
                .RequireAuthenticatedUser()
                .Build();
            config.Filters.Add(new AuthorizeFilter(policy));
            // Endpoint routing is off because Configure uses UseMvc.
            config.EnableEndpointRouting = false;
        }).AddNewtonsoftJson();
        services.AddAutoMapper(typeof(Startup), typeof(ValvarelDbContext));
        services.AddRouting();
        
        services.AddAuthorization(options =>
        {
            // The "Agent" policy combines the CST scheme with the AgentRequirement checked by
            // AgentHandler.
            options.AddPolicy("Agent", policy =>
            {
                policy.Requirements.Add(new AgentRequirement());
                policy.AuthenticationSchemes.Add("CST");
            });
        });
        services.AddSingleton<IAuthorizationHandler, AgentHandler>();
        // If the "Valvarel" section is absent this is null and the scheme setup below throws when
        // it dereferences it.
        var valvarelOptions = Configuration.GetSection("Valvarel").Get<ValvarelServiceOptions>();
        services.AddAuthentication(options =>
        {
            options.DefaultScheme = "CST";
            options.DefaultChallengeScheme = "CST";
        }).AddScheme<CstAuthenticationOptions, CstAuthenticationHandler>("CST", "CST", options =>
        {
            var serviceProvider = services.BuildServiceProvider();

            // Tokens are verified with a symmetric key from configuration, so the same bytes must
            // be used wherever tokens are issued.
            options.IssuerSigningKey = new SymmetricSecurityKey(valvarelOptions.SecretKeyBytes);
            // Every authenticated user gets the role "Agent" regardless of user name.
            options.RoleClaimRetriever = userName =>
            {
                return "Agent";
            };
            // Tolerates up to 15 minutes of clock difference when validating token times.
            options.MaxClockSkew = TimeSpan.FromMinutes(15.0);
        });
    }

    public void Configure(IApplicationBuilder app, IServiceProvider serviceProvider, IWebHostEnvironment env, ILoggerFactory loggerFactory, ValvarelDbContext dbContext, IMapper mapper)
    {
        app.Use(async (context, next) =>
        {
            // Added to every response, including error responses, because it runs before the
            // exception handler.
            context.Response.Headers.Add("X-Frame-Options", "SAMEORIGIN");
            await next.Invoke();
        });

        app.UseExceptionHandler(appError =>
        {
            appError.UseCustomExceptionHandler();
        });

        // CoreLibrary must be eagerly loaded so that it can access callback methods from native.
        if (!CoreLibrary.IsLoaded)
            throw new InvalidOperationException("LansaRa Remote Core cannot be initialized.");

        if (CertificatesHelper.IsHttpsEnable())
        {
            app.UseHttpsRedirection();
        }

        app.UseResourceRouter();

        // Redirects the client rather than rewriting internally, so the client issues a new
        // request to the registerMobile route.
        var rewriteOptions = new RewriteOptions().AddRedirect("mobileClient/(.*)", "api/devices/registerMobile/$1");

        app.UseRewriter(rewriteOptions);

        // Authentication must precede UseMvc so the authorization filters see the user.
        app.UseAuthentication();
        app.UseMvc(routes =>
        {
        });


        ProductInfo.Init();

        ExceptionHandler.Init(ValvarelWebHost.ConnectionString(), AppTypeFlag.Agent.GetHashCode());
        ExceptionHandler.SetAppVersion((Assembly.GetEntryAssembly()?.GetName().Version).ToString());
    }
    #endregion
}
