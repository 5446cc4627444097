/*
 * Configures and starts the remote administration web server. The constructor builds configuration
 * from an appsettings.json next to the entry assembly plus environment variables.
 * ConfigureServices registers CORS, rate limiting, MVC with a global authorization filter over
 * four schemes, Swagger, EF Core, and the JWT, cookie and custom authentication schemes. Configure
 * then builds the middleware pipeline, initializes the database and a series of static helpers
 * with the connection string and mapper, and registers recurring work that starts once the host is
 * running. The host calls ConfigureServices before Configure, and Configure receives the DbContext
 * and mapper from the container registered there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.SignalR;
using AutoMapper;
using Valvarel.RemoteAdministrator.Authorization;
using Valvarel.RemoteAdministrator.Core;
using Valvarel.RemoteAdministrator.Diagnostics;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Hubs;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Options;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Valvarel.RemoteAdministrator.Authentication;
using System.Security.Principal;
using File = System.IO.File;
using ValvarelReporter = Valvarel.RemoteAdministrator.Report.ValvarelReporter;
using Microsoft.AspNetCore.Builder;
using Valvarel.RemoteAdministrator.Common.Helpers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using weltaRel.ExceptionHandler;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Core.Managed;
using Valvarel.RemoteAdministrator.Installer;
using Valvarel.RemoteAdministrator.Workflow;
using Valvarel.RemoteAdministrator.Services;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.IdentityModel.Tokens;
using Valvarel.RemoteAdministrator.Routes;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Authorization;
using Swashbuckle.AspNetCore.SwaggerGen;
using Microsoft.OpenApi;
using Valvarel.RemoteAdministrator.Extensions;
using Swashbuckle.AspNetCore.SwaggerUI;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.EntityFrameworkCore;
using System.Xml;
using Microsoft.AspNetCore.Rewrite;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.RateLimiting;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator;

public class Startup
{
    public Startup(IWebHostEnvironment env)
    {
        // The JSON file is read from the entry assembly's folder by absolute path, so the content
        // root base path set below does not decide where appsettings.json is found.
        string directoryName = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        // Runs before the configuration is built, so anything it loads is already in place when
        // the builder reads the file and environment variables.
        ValvarelWebHost.LoadEnvironment();
        // A missing appsettings.json is not an error because the file is optional. Environment
        // variables are added last, so they override JSON values with the same key.
        IConfigurationBuilder builder = new ConfigurationBuilder()
            .SetBasePath(env.ContentRootPath)
            .AddJsonFile(Path.Combine(directoryName, "appsettings.json"), optional: true, reloadOnChange: true)
            .AddEnvironmentVariables();
        Configuration = builder.Build();
        CurrentEnvironment = env;
    }

    /// <summary>
    /// Read in ConfigureServices for the "Valvarel" section, which all authentication setup depends
    /// on.
    /// </summary>
    public IConfigurationRoot Configuration { get; }
    private IWebHostEnvironment CurrentEnvironment { get; set; }

    /* Service Configuration */
    public void ConfigureServices(IServiceCollection services)
    {
        // Credentials are allowed only from the single origin that GetHostAndPort returns, and
        // only for the four listed methods and three listed request headers. The policy takes
        // effect through UseCors in Configure.
        services.AddCors(options => options.AddPolicy("CorsPolicy", builder =>
        {
            builder.AllowCredentials()
                .WithOrigins(ValvarelWebHost.GetHostAndPort())
                .WithMethods("GET", "POST", "PUT", "DELETE")
                .WithHeaders("Content-Type", "Content-Security-Policy", "X-Frame-Options")
                .AllowCredentials();
        }));

        // Two named fixed-window limiters, "default" and "api". Each limits requests only on
        // endpoints that opt into its name; the controllers get them through DefaultRateLimitFilter
        // and the global limiter below. A limit of 100 with a 60-second window allows 100
        // requests per minute. Rejected requests get 429.
        services.AddRateLimiter(options =>
        {
            options.AddFixedWindowLimiter("default", opts =>
            {
                // For example, a limit of 20 with a 10-second window lets 20 requests through in
                // that window. The 21st is rejected until the window resets.
                opts.PermitLimit = ValvarelWebHost.GetRequestLimit();
                opts.Window = TimeSpan.FromSeconds(ValvarelWebHost.GetRequestLimitSeconds());
            });
            // Overrides the limiter's default rejection status of 503.
            options.RejectionStatusCode = 429;
        });

        // A second configuration of the same RateLimiterOptions. Both delegates run, so the
        // "default" and "api" policies both end up registered.
        services.AddRateLimiter(options =>
        {
            options.AddFixedWindowLimiter("api", opts =>
            {
                opts.PermitLimit = ValvarelWebHost.GetApiRequestLimit();
                opts.Window = TimeSpan.FromSeconds(ValvarelWebHost.GetApiRequestLimitSeconds());
            });
            // The controllers run through UseMvc, where the limiter sees no endpoint and so no
            // [EnableRateLimiting] policy: the public API's limit is applied by its route prefix.
            options.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(context =>
                context.Request.Path.StartsWithSegments("/api/lansara/v1")
                    ? RateLimitPartition.GetFixedWindowLimiter("api", _ => new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = ValvarelWebHost.GetApiRequestLimit(),
                        Window = TimeSpan.FromSeconds(ValvarelWebHost.GetApiRequestLimitSeconds())
                    })
                    : RateLimitPartition.GetNoLimiter(string.Empty));
            options.RejectionStatusCode = 429;
        });

        // These filters apply to every controller action, so no MVC response is cached by the
        // browser or by proxies.
        services.AddControllersWithViews(options =>
        {
            options.Filters.Add(new ResponseCacheAttribute
            {
                NoStore = true,
                Location = ResponseCacheLocation.None,
                Duration = 0
            });
            // The "default" window of the actions that opt into it (see DefaultRateLimitFilter).
            options.Filters.AddService<Valvarel.RemoteAdministrator.Security.DefaultRateLimitFilter>();
        });
        // Registered as a singleton because AddService resolves the filter from the container. One
        // instance serves every request.
        services.AddSingleton<Valvarel.RemoteAdministrator.Security.DefaultRateLimitFilter>();

        services.AddSignalR();

        // These scoped services live for one request, or for one explicitly created scope as in
        // the hourly job below.
        services.AddScoped<InactivityChecker>();
        services.AddScoped<UserVerificationService>();
        services.AddScoped<GenerateResetTokenHelper>();
        services.AddScoped<HandleExceededInputControlHelper>();
        // TryAdd registers the accessor only if no other registration for the interface exists
        // yet.
        services.TryAddSingleton<IHttpContextAccessor, HttpContextAccessor>();

        // Both the context and its options are scoped. The provider and connection come from the
        // host's connection string and database type.
        services.AddDbContext<ValvarelDbContext>(options =>
        {
            options.UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString(), ValvarelWebHost.GetDatabaseType());
        }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        services.Configure<FormOptions>(options =>
        {
            // Removes the per-value length cap for form fields. Multipart bodies stay bounded by
            // the host's limit.
            options.ValueLengthLimit = int.MaxValue;
            options.MultipartBodyLengthLimit = ValvarelWebHost.GetMultipartBodyLengthLimit();
        });

        services.Configure<KestrelServerOptions>(options =>
        {
            // Kestrel rejects request bodies larger than this before they reach model binding.
            options.Limits.MaxRequestBodySize = ValvarelWebHost.GetMaxRequestBodySize();
        });

        // Every MVC action requires a user authenticated by any one of Bearer, CST, ApiAuth or
        // Cookies unless the action allows anonymous access. Endpoint routing is switched off
        // because the pipeline uses UseMvc.
        services.AddMvc(config =>
            {
                string[] authenticationSchemes = new string[] { "Bearer", "CST", "ApiAuth", "Cookies" };
                AuthorizationPolicy policy = new AuthorizationPolicyBuilder(authenticationSchemes)
                    .RequireAuthenticatedUser()
                    .Build();
                config.Filters.Add(new AuthorizeFilter(policy));
                config.EnableEndpointRouting = false;
            })
            .AddNewtonsoftJson();

        services.AddSwaggerGenNewtonsoftSupport();
        services.AddAutoMapper(typeof(Startup), typeof(ValvarelDbContext));
        services.AddRouting();

        // The "Agent" policy evaluates only the CST identity. Whether it succeeds is decided by
        // AgentHandler, registered below.
        services.AddAuthorization(options =>
        {
            options.AddPolicy("Agent", policy =>
            {
                policy.Requirements.Add(new AgentRequirement());
                policy.AuthenticationSchemes.Add("CST");
            });
        });

        // Only the ApiAuth scheme's identity is checked here, and ApiAuthHandler decides the
        // requirement.
        services.AddAuthorization(options =>
        {
            options.AddPolicy("ApiAuth", policy =>
            {
                policy.Requirements.Add(new ApiAuthRequirement());
                policy.AuthenticationSchemes.Add("ApiAuth");
            });
        });

        // The document name "v1" fills {documentName} in the route template below, giving the path
        // the Swagger UI loads.
        services.AddSwaggerGen(c =>
        {
            c.SwaggerDoc("v1", new OpenApiInfo
            {
                Version = "v1",
                Title = "LansaRa Security Center API",
                Contact = new OpenApiContact
                {
                    Name = "Contact",
                    Email = "support@vendor.example",
                    Url = new Uri("https://vendor.example/en/contact.aspx")
                },
                License = new OpenApiLicense
                {
                    Name = "EULA",
                    Url = new Uri("https://vendor.example/en/eula.aspx")
                }
            });

            // Describes a header named Authorization in which the user types the scheme word and
            // then the token.
            c.AddSecurityDefinition("Authorization", new OpenApiSecurityScheme
            {
                In = ParameterLocation.Header,
                Description = "Please enter into field the word 'ApiAuth' before Access Token",
                Name = "Authorization",
                Type = SecuritySchemeType.ApiKey
            });

            // Applies the Authorization scheme to every operation in the document, so the UI sends
            // the header with each call.
            c.AddSecurityRequirement(doc => new OpenApiSecurityRequirement
            {
                {
                    new OpenApiSecuritySchemeReference("Authorization", doc),
                    new List<string>()
                }
            });

            // An explicit group name wins. Otherwise the tag is taken from the attribute route,
            // and an exception is thrown only when there is no action descriptor.
            c.TagActionsBy(api =>
            {
                if (api.GroupName != null)
                {
                    return new[] { api.GroupName };
                }

                if (api.ActionDescriptor != null)
                {
                    // Tags an endpoint with the first path segment after "api/lansara/v1/", so
                    // "api/lansara/v1/devices/list" becomes "Devices". Every action without a group
                    // name needs an attribute route starting with that prefix, or Substring throws
                    // while the document is generated.
                    var apiGroupName = (api.ActionDescriptor.AttributeRouteInfo.Template.Substring("api/lansara/v1/".Length).Split("/"))[0];
                    // A fixed culture keeps the tag's capitalization independent of the server's
                    // culture settings.
                    return new[] { apiGroupName.FirstCharToUpper(new CultureInfo("en-US")) };
                }

                throw new InvalidOperationException("Unable to determine tag for endpoint.");
            });

            // Forbids DTDs and external entity resolution in readers created with these settings.
            var defaultXmlResolver = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            };
            // The documentation file is expected beside the app, named after the executing
            // assembly with an ".xml" extension.
            string xmlPath = Path.Combine(AppContext.BaseDirectory, Assembly.GetExecutingAssembly().GetName().Name + ".xml");
            using (XmlReader.Create(xmlPath, defaultXmlResolver))
                c.IncludeXmlComments(xmlPath);

            // The models assembly's documentation is merged into the same Swagger document, so
            // model descriptions appear next to the controllers.
            string modelXmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Valvarel.RemoteAdministrator.Models.xml");
           
            using (XmlReader.Create(modelXmlPath, defaultXmlResolver))
                c.IncludeXmlComments(modelXmlPath);
        });


        // Both handlers are singletons shared by all requests, so they must not keep per-request
        // state.
        services.AddSingleton<IAuthorizationHandler, AgentHandler>();
        services.AddSingleton<IAuthorizationHandler, ApiAuthHandler>();

        // The whole auth setup reads this section. If "Valvarel" or its UserAuthentication part is
        // missing, the code below throws a NullReferenceException.
        var valvarelOptions = Configuration.GetSection("Valvarel").Get<ValvarelServiceOptions>();

        // Configure Jwt Issuer Options
        services.Configure<JwtIssuerOptions>(options =>
        {
            // This key and the validation key below come from the same configured bytes, so tokens
            // issued with these options pass JWT validation. HmacSha256 is the signing algorithm.
            var issuerSigningKey = new SymmetricSecurityKey(valvarelOptions.UserAuthentication.IssuerSigningKeyBytes);

            options.Issuer = valvarelOptions.UserAuthentication.Issuer;
            options.Audience = valvarelOptions.UserAuthentication.Audience;
            options.SigningCredentials = new SigningCredentials(issuerSigningKey, SecurityAlgorithms.HmacSha256);
        });

        // Add JWT authentication
        TokenValidationParameters jwtTokenValidationParameters = new()
        {
            ValidateIssuer = true,
            ValidIssuer = valvarelOptions.UserAuthentication.Issuer,

            ValidateAudience = true,
            ValidAudience = valvarelOptions.UserAuthentication.Audience,

            ValidateIssuerSigningKey = true,
            IssuerSigningKey = new SymmetricSecurityKey(valvarelOptions.UserAuthentication.IssuerSigningKeyBytes),

            RequireExpirationTime = true,
            ValidateLifetime = true,
            ClockSkew = TimeSpan.Zero
        };

        // Bearer is the default scheme, and challenges go to CST when no scheme is named.
        services.AddAuthentication(options =>
        {
            options.DefaultScheme = JwtBearerDefaults.AuthenticationScheme;
            options.DefaultChallengeScheme = "CST";
        })

        .AddScheme<CstAuthenticationOptions, CstAuthenticationHandler>("CST", "CST", options =>
        {
            var sp = services.BuildServiceProvider();
            // CST validates with SecretKeyBytes, a different key from the user JWT key. Every CST
            // identity gets the role "Agent", and clock differences of up to 15 minutes are
            // accepted.
            options.IssuerSigningKey = new SymmetricSecurityKey(valvarelOptions.SecretKeyBytes);
            options.RoleClaimRetriever = userName=> "Agent";
            options.MaxClockSkew = TimeSpan.FromMinutes(15);
        })

        .AddScheme<ApiAuthenticationOptions, ApiAuthenticationHandler>("ApiAuth", "ApiAuth", options =>
        {
            var sp = services.BuildServiceProvider();
            // Every identity authenticated by ApiAuth is given the role "ApiAuth".
            options.RoleClaimRetriever = userName => "ApiAuth";
            options.MaxClockSkew = TimeSpan.FromMinutes(15);
        })

        .AddJwtBearer(o =>
        {
            // With ClockSkew set to zero in these parameters, a token is rejected the moment it
            // expires.
            o.TokenValidationParameters = jwtTokenValidationParameters;
            // Read token from cookie
            o.Events = new JwtBearerEvents
            {
                OnMessageReceived = context =>
                {
                    // If the auth cookie is present, its value becomes the token. The bearer
                    // handler then uses it instead of reading the Authorization header.
                    var cookieValue = context.Request.Cookies[valvarelOptions.UserAuthentication.CookieName];
                    if (!string.IsNullOrEmpty(cookieValue))
                    {
                        context.Token = cookieValue;
                    }

                    return Task.CompletedTask;
                }
            };
        });

        // This later AddAuthentication call sets DefaultScheme to "Cookies", replacing Bearer as
        // the default. DefaultChallengeScheme stays CST.
        services.AddAuthentication("Cookies")
       .AddCookie(o =>
       {
           // Uses the same cookie name the bearer handler reads above, so one cookie carries a JWT
           // that both schemes accept.
           o.Cookie.Name = valvarelOptions.UserAuthentication.CookieName; 
           o.Cookie.HttpOnly = true;
           // The cookie is marked Secure only when the request itself arrived over HTTPS.
           o.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest; 
           o.Cookie.SameSite = SameSiteMode.Lax;

           // The cookie ticket is serialized as a JWT and checked with the same issuer, audience,
           // key and lifetime rules as bearer tokens.
           o.TicketDataFormat = new CustomJwtDataFormat(SecurityAlgorithms.HmacSha256, jwtTokenValidationParameters);

           o.LoginPath = "/login";
           // Unauthenticated requests get 401 instead of a redirect to /login, which suits API and
           // script callers.
           o.Events.OnRedirectToLogin = context =>
           {
               context.Response.StatusCode = 401;
               return Task.CompletedTask;
           };
       });
    }

    public void Configure(IApplicationBuilder app, IServiceProvider serviceProvider, IWebHostEnvironment env, ILoggerFactory loggerFactory, ValvarelDbContext dbContext, IMapper mapper, IHostApplicationLifetime lifetime)
    {
        // Add security headers middleware
        app.Use(async (context, next) =>
        {
            // Registered first, so these headers are set on every response produced later in the
            // pipeline, including static files and error responses.
            context.Response.Headers.Add("X-Frame-Options", "SAMEORIGIN");
            context.Response.Headers.Add("X-Content-Type-Options", "nosniff");
            context.Response.Headers.Add("X-Download-Options", "noopen");
            context.Response.Headers.Add("X-XSS-Protection", "1; mode=block");

            context.Response.Headers.Add("Content-Security-Policy", 
            $"default-src 'self'; " +
            $"script-src 'self' 'unsafe-inline'; " + 
            $"style-src 'self' 'unsafe-inline'; " +
            $"img-src 'self' data: http://static.vendor.example; " +
            $"font-src 'self'; " +
            $"object-src 'none'; " +
            $"frame-ancestors 'self'");

            // The indexer assigns the values, overwriting any earlier ones, whereas Add requires
            // the key to be absent.
            context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, private";
            context.Response.Headers["Pragma"] = "no-cache";
            context.Response.Headers["Expires"] = "0";

            await next.Invoke();
        });

        app.UseMiddleware<InputSanitizationMiddleware>();

        // Only middleware registered after this point is covered. Exceptions thrown in the header
        // and sanitization middleware above do not reach the custom handler.
        app.UseExceptionHandler(appError =>
        {
            appError.UseCustomExceptionHandler();
        });

        // Startup stops here, before the database and helpers are initialized, if the core library
        // is not loaded.
        if (!CoreLibrary.IsLoaded)
        {
            throw new InvalidOperationException("LansaRa Remote Core cannot be initialized.");
        }

        // Work is scheduled only after the host has started. Each hourly run uses its own DI scope
        // so that the scoped InactivityChecker and its DbContext are released after every pass; the
        // online licences, the licence notifications, the automatic super agents, the expiry of
        // unconnected devices and the pending mobile tasks are checked with it, and the dashboard's
        // daily snapshot is taken (it saves during the 23:00 UTC hour).
        lifetime.ApplicationStarted.Register(() =>
        {
            WorkflowTaskScheduler.Schedule(TimeSpan.FromHours(1), () => 
            {
                // The scope is disposed after the inactivity check, releasing the checker and its
                // DbContext before the static helpers run.
                using (var scope = app.ApplicationServices.CreateScope())
                {
                    var inactivityChecker = scope.ServiceProvider.GetRequiredService<InactivityChecker>();
                    // Each step blocks until it finishes and the steps run in order. An exception
                    // from any step skips the remaining steps of that run.
                    inactivityChecker.CheckInactiveUsersAsync().GetAwaiter().GetResult();
                }
                LicenseHelper.RegularLicenseChecks();
                NotificationHelper.CheckNotification().GetAwaiter().GetResult();
                SuperAgentHelper.CheckSuperAgent().GetAwaiter().GetResult();
                new DevicesHelper().DevicesExpirationDate().GetAwaiter().GetResult();
                MobilePushChecker.CheckThereIsQueuedTaskToSend().GetAwaiter().GetResult();
                SaveDashboardDaily.CheckSaveTimeForAll();
            }, false);
            // Scheduled tasks are started at their time by a check once a minute.
            WorkflowTaskScheduler.Schedule(TimeSpan.FromMinutes(1), () => ScheduledTaskStarter.StartDueTasks().GetAwaiter().GetResult(), false);
        });
       
        // Installers are served as application/x-msdownload. The provider is shared by all three
        // static file mounts below.
        var provider = new FileExtensionContentTypeProvider();
        provider.Mappings[".msi"] = "application/x-msdownload";
        provider.Mappings[".exe"] = "application/x-msdownload";

        // HTTPS redirection is added only when certificates are enabled. Otherwise plain HTTP is
        // served without redirect.
        if (CertificatesHelper.IsHttpsEnable())
        {
            app.UseHttpsRedirection();
        }

        // Only rewrites a directory request to its default document. Serving the file is left to a
        // later static file middleware.
        app.UseDefaultFiles();

        // PhysicalFileProvider needs an existing root, so the offline installers folder must exist
        // when the app starts.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(ValvarelWebHost.OfflineInstallersPath()),
            RequestPath = "/Installer",
            ContentTypeProvider = provider
        });

        // CreateDirectory creates the report template folder if it is missing and does nothing if
        // it exists, so this provider always has a root.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Directory.CreateDirectory(ValvarelWebHost.ReportTemplatePath()).FullName),
            RequestPath = "/reportTemplates",
            ContentTypeProvider = provider
        });

        // This folder also serves the custom.css and custom.js files that are injected into the
        // Swagger UI below.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(ValvarelWebHost.GetValvarelApi()),
            RequestPath = "/chomarapi",
            ContentTypeProvider = provider
        });

        // Order is important.
        app.UseRouting();
        // CORS and the rate limiter run after UseRouting and before authentication, so rejected
        // requests never reach authentication.
        app.UseCors("CorsPolicy");
        app.UseRateLimiter();

        // Enable middleware to serve generated Swagger as a JSON endpoint.
        app.UseSwagger(c =>
        {
            // The spec is emitted in Swagger 2.0 format, at the path the UI below loads.
            c.OpenApiVersion = OpenApiSpecVersion.OpenApi2_0;
            // With the "v1" document this produces /chomarapi/v1/cmraapi.json, the URL registered
            // in SwaggerEndpoint.
            c.RouteTemplate = "chomarapi/{documentName}/cmraapi.json";
        });

        // Enable middleware to serve swagger-ui (HTML, JS, CSS, etc.), specifying the Swagger JSON endpoint.
        app.UseSwaggerUI(c =>
        {
            c.SwaggerEndpoint("/chomarapi/v1/cmraapi.json", "CMRA API V1");
            // The UI is served at /docs.
            c.RoutePrefix = "docs";
            c.InjectStylesheet("/chomarapi/custom.css", "screen");
            c.InjectJavascript("/chomarapi/custom.js", "text/javascript");
            c.DocumentTitle = "LansaRa Security Center Api";
        });

        app.UseAuthentication();  // Must be before UseAuthorization and UseMvc

        app.UseAuthorization();   // Must be before UseMvc and after UseRouting

        // Only the two SignalR hubs go through endpoint routing. Controllers are handled by UseMvc
        // further down.
        app.UseEndpoints(routes =>
        {
            routes.MapHub<UpdatesHub>("/updates");
            routes.MapHub<SessionManagementHub>("/hubs/sessionManagement");
        });

        // Add localized language controller 
        app.UseLocalizedResourceRouter();
        
        // Regex redirect using the default 302 status. For example, "mobileClient/abc" is
        // redirected to "api/devices/registerMobile/abc".
        app.UseRewriter(new RewriteOptions().AddRedirect(@"mobileClient/(.*)", "api/devices/registerMobile/$1"));

      
        // The route table is empty, so only attribute-routed controllers are reachable.
        app.UseMvc(routes =>
        {
        });

        // Passed to the installer so it can push messages to UpdatesHub clients.
        IHubContext<UpdatesHub> hubContext = serviceProvider!.GetService<IHubContext<UpdatesHub>>();
        string connectionString = ValvarelWebHost.ConnectionString();

        // Blocks startup until the database is initialized, because the helpers below are
        // initialized against it.
        DbInitializer.Initialize(dbContext, connectionString, mapper).GetAwaiter().GetResult();
        // The mail settings that Settings stores are the mail sender's defaults from the start on.
        MailSender.SetDefaults(dbContext);
        LansaRaInstaller.Init(connectionString, hubContext);
        ValvarelReporter.Init(connectionString, env.WebRootPath, mapper);
        Report.ExcelExporter.Init(connectionString, mapper);
        UpdateServerJsonGenerator.Init(connectionString);
        ReportDescriptionHelper.Init(connectionString);
        ProductInfo.Init();
        // Identifies this application type and the database type to the exception handler. The
        // next line stamps the entry assembly's version.
        ExceptionHandler.Init(connectionString, AppTypeFlag.RemoteAdministrator.GetHashCode(), (int)ValvarelWebHost.GetDatabaseType());
        ExceptionHandler.SetAppVersion(Assembly.GetEntryAssembly().GetName().Version.ToString());

        InstallerHelper.Init(connectionString, mapper);
        NotificationHelper.Init(connectionString, mapper);
        LicenseHelper.Init(connectionString, mapper);
        SendMobilePush.Init(mapper);
        Report.GetReportQuery.Init(mapper);
        Report.GraphicalExporter.Init(mapper);
        Report.PDFExporter.Init(mapper);

        SuperAgentHelper.Init(connectionString);
        // Runs last, once every helper has been given the connection string.
        DateTimeHelper.FindDatabaseCulture(connectionString);
    }
}
