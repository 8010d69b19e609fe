/*
 * Configures and runs an ASP.NET Core Blazor Server host. It registers services, cookie
 * authentication with optional OpenID Connect sign-in, role and requirement policies, persisted
 * data-protection keys and a per-IP rate limiter, then builds the app. Before serving, it runs
 * startup checks in a fixed order: it resolves the encryption service, verifies the configuration
 * database schema, then loads settings, the licence and the config audit. Any failure prints a
 * console banner and exits with code 1. Middleware then adds response headers and sends requests
 * to setup or login as needed, and minimal-API endpoints under /account handle login, Entra
 * sign-in, registration, logout, password change and first-run setup, issuing one shared
 * three-claim cookie identity.
 */
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using System.Net.Mail;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.RateLimiting;
using VisualNavigator.Auth;
using VisualNavigator.Components;
using VisualNavigator.ConfigModels;
using VisualNavigator.Data;
using VisualNavigator.Services;

public class Program
{
    /// <summary>
    /// Returns 1 when a startup check fails, before the host starts listening, and 0 once app.Run
    /// returns at shutdown.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // Install as a real Windows service when running under the SCM; on a dev
        // workstation this is a no-op and `dotnet run` behaves exactly as before.
        builder.Host.UseWindowsService(options => options.ServiceName = "VisualNavigator");

        // ---- Blazor Server ----
        builder.Services.AddRazorComponents()
            .AddInteractiveServerComponents();

        // ---- EF Core: one ConfigDbContext, reading appsettings ConnectionStrings:ConfigConnection
        builder.Services.AddPooledDbContextFactory<ConfigDbContext>(options =>
            options.UseSqlServer(builder.Configuration.GetConnectionString("ConfigConnection")));

        // ---- In-memory cache ----
        builder.Services.AddMemoryCache();

        // ---- Data protection keys: host-wide, persisted to a stable dir (not per-user) ----
        var dpKeyPath = builder.Configuration["DataProtection:KeyPath"]
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VisualNavigator", "DataProtection-Keys");
        // Creates the key directory before it is handed to PersistKeysToFileSystem; it does
        // nothing when the directory already exists.
        Directory.CreateDirectory(dpKeyPath);
        // A fixed application name plus a persisted key ring lets auth cookies and antiforgery
        // tokens stay readable across restarts, and across any instance that shares this directory
        // and name.
        var dpBuilder = builder.Services.AddDataProtection()
            .PersistKeysToFileSystem(new DirectoryInfo(dpKeyPath))
            .SetApplicationName("VisualNavigator");
        // DPAPI encryption of the key files at rest is only applied on Windows; on other systems
        // the key files are written without that layer.
        if (OperatingSystem.IsWindows())
            dpBuilder.ProtectKeysWithDpapi();

        // ---- Rate limiting (brute-force protection on account login endpoints) ----
        builder.Services.AddRateLimiter(options =>
        {
            // Requests rejected by any rate-limit policy get HTTP 429 instead of the middleware's
            // default 503.
            options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            // Partitions by remote IP, so each address gets its own fixed window; requests with no
            // known remote address all share the single "unknown" bucket. With PermitLimit 20 and
            // QueueLimit 0, the 21st request from one IP inside a one-minute window is rejected at
            // once rather than queued.
            options.AddPolicy("AccountEndpoints", httpContext =>
                RateLimitPartition.GetFixedWindowLimiter(
                    httpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                    _ => new FixedWindowRateLimiterOptions
                    {
                        Window = TimeSpan.FromMinutes(1),
                        PermitLimit = 20,
                        QueueLimit = 0,
                        AutoReplenishment = true
                    }));
        });

        // ---- Services ----
        builder.Services.AddScoped<ConfigService>();
        builder.Services.AddScoped<SchemaService>();
        // Singleton, unlike the scoped data services around it, so one instance serves every
        // request and circuit.
        builder.Services.AddSingleton<DataConnectionFactory>();
        builder.Services.AddScoped<DynamicDataService>();
        builder.Services.AddScoped<TemplateStateService>();
        builder.Services.AddScoped<ReportService>();
        builder.Services.AddScoped<DataLoadService>();
        builder.Services.AddScoped<SnapshotExecutionService>();
        // Runs as a background hosted service for the whole lifetime of the host, separate from
        // any request.
        builder.Services.AddHostedService<SnapshotSchedulerService>();
        builder.Services.AddScoped<IPasswordHasher<ConfigUser>, PasswordHasher<ConfigUser>>();
        builder.Services.AddScoped<AuthService>();

        // The entraConfigured flag decides below whether the OpenID Connect scheme is registered
        // at all, and it is also stored in EntraRuntimeState for the rest of the app.
        var (entraConfigured, tenantId, clientId, clientSecret) = EntraStartupConfig.Resolve(builder.Configuration);

        var authBuilder = builder.Services.AddAuthentication(options =>
        {
            // Making the cookie scheme both the default and the challenge scheme means an
            // unauthenticated request to a protected page redirects to /login; the OpenID Connect
            // scheme runs only when an endpoint challenges it by name.
            options.DefaultScheme = CookieAuthenticationDefaults.AuthenticationScheme;
            options.DefaultChallengeScheme = CookieAuthenticationDefaults.AuthenticationScheme;
        })
        .AddCookie(options =>
        {
            options.LoginPath = "/login";
            options.LogoutPath = "/logout";
            options.AccessDeniedPath = "/access-denied";
            // Eight-hour lifetime with sliding expiration: the cookie handler re-issues the cookie
            // with a fresh expiry once more than half of the window has passed on a request.
            options.ExpireTimeSpan = TimeSpan.FromHours(8);
            options.SlidingExpiration = true;
            options.Cookie.Name = "vd_auth";
            options.Cookie.HttpOnly = true;
            // The cookie is only sent over HTTPS; Lax still sends it on top-level navigations
            // arriving from other sites.
            options.Cookie.SecurePolicy = CookieSecurePolicy.Always;
            options.Cookie.SameSite = SameSiteMode.Lax;
        });

        if (entraConfigured)
        {
            // This scheme exists only when Entra settings resolved at startup;
            // /account/login-microsoft challenges it by name.
            authBuilder.AddOpenIdConnect(options =>
            {
                // The authority is the configured instance, or the default one, followed directly
                // by the tenant ID and "/v2.0", so a configured Entra:Instance must end with a
                // slash.
                options.Authority = $"{builder.Configuration["Entra:Instance"] ?? "https://login.microsoftonline.com/"}{tenantId}/v2.0";
                options.ClientId = clientId;
                options.ClientSecret = clientSecret;
                // Authorization-code flow: the client secret is used server-side to redeem the
                // code for tokens.
                options.ResponseType = "code";
                options.CallbackPath = "/signin-oidc";
                // Tokens are not stored in the authentication properties, so the sign-in cookie
                // does not carry them.
                options.SaveTokens = false;
                // Clearing first drops the handler's default scopes so exactly openid, profile and
                // email are requested.
                options.Scope.Clear();
                options.Scope.Add("openid");
                options.Scope.Add("profile");
                options.Scope.Add("email");
                options.TokenValidationParameters.NameClaimType = "preferred_username";
                // The result of the OpenID Connect sign-in is written to the same cookie scheme
                // used for local login; /account/entra-callback later replaces it with an app
                // identity.
                options.SignInScheme = CookieAuthenticationDefaults.AuthenticationScheme;
                options.Events = new OpenIdConnectEvents
                {
                    OnTokenValidated = context =>
                    {
                        // Rebuilds the principal from scratch so the cookie holds at most the
                        // preferred_username and name claims, each only when non-empty. The
                        // identity is given the scheme name as its authentication type, so it
                        // counts as authenticated even when both claims are missing.
                        var upn = context.Principal?.FindFirst("preferred_username")?.Value;
                        var name = context.Principal?.FindFirst("name")?.Value;
                        var claims = new ClaimsIdentity(context.Scheme.Name);
                        if (!string.IsNullOrEmpty(upn)) claims.AddClaim(new Claim("preferred_username", upn));
                        if (!string.IsNullOrEmpty(name)) claims.AddClaim(new Claim("name", name));
                        context.Principal = new System.Security.Claims.ClaimsPrincipal(claims);
                        return Task.CompletedTask;
                    },
                    OnRemoteFailure = context =>
                    {
                        // Remote failures are recorded through ErrorLogService under the
                        // "EntraSignIn" source; a null failure is replaced by a generic exception
                        // so the log call always gets one.
                        var errorLog = context.HttpContext.RequestServices.GetRequiredService<ErrorLogService>();
                        errorLog.Log("EntraSignIn", context.Failure ?? new Exception("Unknown OIDC remote failure."));
                        // HandleResponse stops the handler's default failure handling, so the
                        // redirect below is the response the browser receives.
                        context.HandleResponse();
                        context.Response.Redirect("/login?error=entra");
                        return Task.CompletedTask;
                    }
                };
            });
        }

        // "PowerUserOrAdmin" passes when the user has either role; "DesignerAccess" is decided by
        // DesignerAccessHandler, registered as a singleton just after.
        builder.Services.AddAuthorization(options =>
        {
            options.AddPolicy("AdminOnly", policy => policy.RequireRole("Admin"));
            options.AddPolicy("PowerUserOrAdmin", policy => policy.RequireRole("Admin", "PowerUser"));
            options.AddPolicy("DesignerAccess", policy => policy.Requirements.Add(new DesignerAccessRequirement()));
        });
        builder.Services.AddSingleton<IAuthorizationHandler, DesignerAccessHandler>();

        builder.Services.AddScoped<AppAuthStateProvider>();
        // Forwards AuthenticationStateProvider to the same scoped AppAuthStateProvider instance,
        // so components asking for either type within one scope share one object.
        builder.Services.AddScoped<AuthenticationStateProvider>(sp => sp.GetRequiredService<AppAuthStateProvider>());

        builder.Services.AddSingleton<DataSourceEncryptionService>();
        // Registers a pre-built instance, so the Entra flag is fixed for the process lifetime.
        builder.Services.AddSingleton(new EntraRuntimeState { IsEnabled = entraConfigured });
        builder.Services.AddSingleton<EntraValidationService>();
        builder.Services.AddSingleton<ServiceControlService>();
        builder.Services.AddSingleton<AppearanceService>();
        builder.Services.AddScoped<TopBarService>();
        builder.Services.AddScoped<TooltipService>();
        builder.Services.AddScoped<TooltipTextService>();
        builder.Services.AddScoped<ThemeStateService>();
        builder.Services.AddSingleton<AuditService>();
        builder.Services.AddSingleton<ErrorLogService>();
        builder.Services.AddScoped<ConfigAuditor>();
        builder.Services.AddSingleton<LicenceService>(sp => new LicenceService(sp));
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddSingleton<ChangePasswordTokenService>();

        var app = builder.Build();

        // A temporary scope lets scoped services such as ConfigService and ConfigAuditor be
        // resolved for the startup checks; it is disposed before the pipeline is built.
        using (var scope = app.Services.CreateScope())
        {
            var startupLogger = scope.ServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger("Startup");

            try
            {
                // Resolve the encryption service up front so a bad key
                // gets a readable console message.
                _ = app.Services.GetRequiredService<DataSourceEncryptionService>();
            }
            catch (Exception e)
            {
                // This first check exits before the database is touched, so a key problem is
                // reported on its own.
                startupLogger.LogCritical(e, "Startup failed: the data source encryption key is not configured correctly.");
                Console.Error.WriteLine();
                Console.Error.WriteLine("============================================================");
                Console.Error.WriteLine(" Visual Navigator could not start — encryption key problem. ");
                Console.Error.WriteLine("------------------------------------------------------------");
                Console.Error.WriteLine($" {e.Message}");
                Console.Error.WriteLine("============================================================");
                Console.Error.WriteLine();
                return 1;
            }

            // A missing connection string becomes an empty string here, so the schema checker
            // always receives a non-null value.
            var configConnection = builder.Configuration.GetConnectionString("ConfigConnection") ?? string.Empty;
            // Every entry in the returned list is one missing table or column; any entry at all
            // stops startup, and each is printed in the banner below.
            var schemaIssues = await DbSchemaChecker.CheckAsync(configConnection, startupLogger);
            if (schemaIssues.Count > 0)
            {
                startupLogger.LogCritical("Startup failed: VDDConfig schema is out of date. {Count} problem(s) found.", schemaIssues.Count);
                Console.Error.WriteLine();
                Console.Error.WriteLine("============================================================");
                Console.Error.WriteLine(" Visual Navigator could not start — schema out of date.    ");
                Console.Error.WriteLine("------------------------------------------------------------");
                Console.Error.WriteLine(" The VDDConfig database is missing tables or columns that  ");
                Console.Error.WriteLine(" this version of Visual Navigator requires.                ");
                Console.Error.WriteLine(" Run VDDPatch.sql against VDDConfig to update the schema.  ");
                Console.Error.WriteLine();
                Console.Error.WriteLine(" Missing:");
                foreach (var issue in schemaIssues)
                    Console.Error.WriteLine($"   • {issue}");
                Console.Error.WriteLine("============================================================");
                Console.Error.WriteLine();
                return 1;
            }
            // CheckedItemCount is a static on DbSchemaChecker reporting how many tables and
            // columns it verified.
            startupLogger.LogInformation("DbSchemaChecker: schema OK ({Count} tables and columns verified).", DbSchemaChecker.CheckedItemCount);

            try
            {
                // Order matters: the app settings are applied to the singleton AppearanceService
                // before any request, so later checks such as AllowSelfRegistration see stored
                // values; the licence is loaded so IsValid, IsExpired, IsInGracePeriod and UserCap
                // are populated for the account endpoints. Any exception in this block, from any
                // of the three steps, is reported as a configuration database failure.
                var seedConfig = scope.ServiceProvider.GetRequiredService<ConfigService>();
                var appearanceService = app.Services.GetRequiredService<AppearanceService>();

                var settings = await seedConfig.GetAppSettingAsync();
                appearanceService.Apply(settings);

                var licenceService = app.Services.GetRequiredService<LicenceService>();
                await licenceService.LoadAsync();

                var configAuditor = scope.ServiceProvider.GetRequiredService<ConfigAuditor>();
                await configAuditor.AuditAsync();
            }
            catch (Exception e)
            {
                startupLogger.LogCritical(e, "Startup failed: the configuration database (VDDConfig) could not be reached or read.");
                Console.Error.WriteLine();
                Console.Error.WriteLine("============================================================");
                Console.Error.WriteLine(" Visual Navigator could not start — configuration database.");
                Console.Error.WriteLine("------------------------------------------------------------");
                Console.Error.WriteLine(" Could not connect to or read the configuration database.");
                Console.Error.WriteLine(" Check that:");
                Console.Error.WriteLine("   • SQL Server is running and reachable");
                Console.Error.WriteLine("   • the ConfigConnection connection string is correct");
                Console.Error.WriteLine("   • the VDDConfig database exists and the schema is created");
                Console.Error.WriteLine();
                Console.Error.WriteLine($" Detail: {e.Message}");
                Console.Error.WriteLine("============================================================");
                Console.Error.WriteLine();
                return 1;
            }
        }

        // Outside Development, unhandled exceptions re-execute /Error in a fresh scope, and HSTS
        // headers are added.
        if (!app.Environment.IsDevelopment())
        {
            app.UseExceptionHandler("/Error", createScopeForErrors: true);
            app.UseHsts();
        }

        // Hardening headers. CSP frame-ancestors 'self' keeps same-origin iframe
        // embedding working while still blocking third-party framing.
        app.Use(async (ctx, next) =>
        {
            // The headers are set before next() so they are present on every response that passes
            // through here, including redirects issued by later middleware and endpoints.
            ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
            ctx.Response.Headers["Referrer-Policy"] = "strict-origin-when-cross-origin";
            ctx.Response.Headers["X-Frame-Options"] = "DENY";
            ctx.Response.Headers["Content-Security-Policy"] = "frame-ancestors 'self'";
            await next();
        });

        // Error status codes without a body are re-executed through /not-found while the browser
        // keeps the original URL.
        app.UseStatusCodePagesWithReExecute("/not-found");

        app.UseHttpsRedirection();
        // Authentication runs before the custom gate below so ctx.User is populated when that gate
        // checks IsAuthenticated.
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseAntiforgery();
        // Endpoint metadata from RequireRateLimiting is read here, so only the account endpoints
        // are limited.
        app.UseRateLimiter();

        // Captured by the middleware closure and shared by every request in the process. Once a
        // query finds setup no longer pending it becomes true and is never reset, so the setup
        // query stops running for the rest of the process.
        var setupComplete = false;

        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path.Value ?? string.Empty;
            var isAuthenticated = ctx.User.Identity?.IsAuthenticated ?? false;
            // Paths with a file extension, such as /css/site.css or /favicon.ico, bypass both the
            // setup gate and the login gate.
            var hasFileExtension = System.IO.Path.HasExtension(path);

            // If setup still pending and URL is NOT setup-related, redirect to setup
            if (!setupComplete && !isAuthenticated && !hasFileExtension)
            {
                // While setup has not been seen as complete, every unauthenticated, extension-less
                // request triggers this database query.
                var configService = ctx.RequestServices.GetRequiredService<ConfigService>();
                var isSetupPending = await configService.IsSetupPendingAsync();

                if (isSetupPending)
                {
                    // Only setup, account endpoints and Blazor framework paths are allowed during
                    // setup; /login is not among them, so it too redirects to /setup. Example:
                    // "/login" redirects, while a POST to "/account/setup" passes.
                    var isSetupPath = path.StartsWith("/setup", StringComparison.OrdinalIgnoreCase)
                                   || path.StartsWith("/account/", StringComparison.OrdinalIgnoreCase)
                                   || path.StartsWith("/_framework", StringComparison.OrdinalIgnoreCase)
                                   || path.StartsWith("/_blazor", StringComparison.OrdinalIgnoreCase)
                                   || path.StartsWith("/_content", StringComparison.OrdinalIgnoreCase);

                    if (!isSetupPath)
                    {
                        ctx.Response.Redirect("/setup");
                        return;
                    }

                    // Setup paths go straight on, skipping the login gate below.
                    await next();
                    return;
                }

                // Reached only when the query says setup is done, so later requests skip the query
                // entirely.
                setupComplete = true;
            }

            // Plain prefix matches, so any path beginning with one of these strings counts as
            // public, e.g. "/login" and "/login/anything", and "/account/" covers every account
            // endpoint.
            var isPublicPath = path.StartsWith("/login", StringComparison.OrdinalIgnoreCase)
                            || path.StartsWith("/setup", StringComparison.OrdinalIgnoreCase)
                            || path.StartsWith("/register", StringComparison.OrdinalIgnoreCase)
                            || path.StartsWith("/change-password", StringComparison.OrdinalIgnoreCase)
                            || path.StartsWith("/account/", StringComparison.OrdinalIgnoreCase)
                            || path.StartsWith("/_framework", StringComparison.OrdinalIgnoreCase)
                            || path.StartsWith("/_blazor", StringComparison.OrdinalIgnoreCase)
                            || path.StartsWith("/_content", StringComparison.OrdinalIgnoreCase)
                            || path.StartsWith("/not-found", StringComparison.OrdinalIgnoreCase);

            // Example: an unauthenticated GET /reports redirects to /login, while /favicon.ico and
            // any request from a signed-in user continue down the pipeline.
            if (!isAuthenticated && !hasFileExtension && !isPublicPath)
            {
                ctx.Response.Redirect("/login");
                return;
            }

            await next();
        });

        // ---- Account endpoints ----
        app.MapPost("/account/login", async (
            HttpContext ctx,
            AuthService authService,
            AuditService audit,
            ChangePasswordTokenService changePasswordTokens,
            IAntiforgery antiforgery) =>
        {
            try
            {
                // The antiforgery token is checked before the form is read; a failure redirects to
                // the login page instead of returning a 400.
                await antiforgery.ValidateRequestAsync(ctx);
            }
            catch (AntiforgeryValidationException)
            {
                return Results.Redirect("/login?error=invalid");
            }

            // A missing form field yields an empty string from StringValues.ToString rather than
            // null.
            var form = ctx.Request.Form;
            var username = form["Username"].ToString();
            var password = form["Password"].ToString();
            var returnUrl = form["ReturnUrl"].ToString();
            var ipAddress = ctx.Connection.RemoteIpAddress?.ToString();

            // Any return URL the helper rejects, including an empty one, falls back to "/".
            // Example: "//other.host/x" becomes "/".
            if (!IsSafeLocalReturnUrl(returnUrl))
                returnUrl = "/";

            // The result flags are checked in a fixed order: locked, disabled, licence expired,
            // invalid, change required. Disabled and licence-expired accounts get the same
            // "invalid" error as a wrong password, while the audit entry records the real reason.
            var result = await authService.ValidateUserAsync(username, password);

            if (result.IsLocked)
            {
                audit.Log("LOGIN_LOCKED", username, null, ipAddress);
                return Results.Redirect("/login?error=locked");
            }

            if (result.IsDisabled)
            {
                audit.Log("LOGIN_FAILED", username, "Account disabled", ipAddress);
                return Results.Redirect("/login?error=invalid");
            }

            if (result.IsLicenceExpired)
            {
                audit.Log("LOGIN_FAILED", username, "Licence expired", ipAddress);
                return Results.Redirect("/login?error=invalid");
            }

            if (result.IsInvalid)
            {
                audit.Log("LOGIN_FAILED", username, null, ipAddress);
                return Results.Redirect("/login?error=invalid");
            }

            if (result.IsChangeRequired)
            {
                // No cookie is issued here: the user key is carried in a token through the
                // change-password page, with the token URL-escaped in the query string.
                var changeToken = changePasswordTokens.Generate(result.User!.UserKey);
                audit.Log("LOGIN_SUCCESS", username, "Password change required", ipAddress);
                return Results.Redirect($"/change-password?token={Uri.EscapeDataString(changeToken)}");
            }

            // passed — issue cookie
            var user = result.User!;
            // Admin takes precedence over PowerUser. Example: a user with both IsAdmin and
            // IsPowerUser set gets "Admin"; with neither, "User".
            var role = user.IsAdmin ? "Admin" : user.IsPowerUser ? "PowerUser" : "User";

            // This claim set is the same at every sign-in in this file; NameIdentifier holds the
            // integer UserKey as text, which the change-password endpoint parses back with
            // int.TryParse.
            var claims = new List<Claim>
            {
                new(ClaimTypes.NameIdentifier, user.UserKey.ToString()),
                new(ClaimTypes.Name, user.Username),
                new(ClaimTypes.Role, role)
            };

            var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
            var principal = new System.Security.Claims.ClaimsPrincipal(identity);

            // Writes the vd_auth cookie; the audit entry follows only after sign-in has completed.
            await ctx.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);
            audit.Log("LOGIN_SUCCESS", username, null, ipAddress);
            return Results.Redirect(returnUrl);
        }).RequireRateLimiting("AccountEndpoints");

        app.MapGet("/account/login-microsoft", (HttpContext ctx) =>
        {
            // After the OpenID Connect handler signs the reduced principal into the cookie scheme,
            // the browser is sent on to /account/entra-callback.
            var props = new AuthenticationProperties { RedirectUri = "/account/entra-callback" };
            return Results.Challenge(props, [OpenIdConnectDefaults.AuthenticationScheme]);
        }).RequireRateLimiting("AccountEndpoints");

        app.MapGet("/account/entra-callback", async (
            HttpContext ctx,
            ConfigService configService,
            LicenceService licenceService,
            AppearanceService appearanceService,
            AuditService audit) =>
        {
            // The principal here comes from the cookie written by the OpenID Connect sign-in, not
            // yet an app identity.
            if (ctx.User.Identity?.IsAuthenticated != true)
                return Results.Redirect("/login?error=entra");

            // Fall back to the name claim, then to the email address, when
            // preferred_username is missing.
            var upn = ctx.User.FindFirst("preferred_username")?.Value
                   ?? ctx.User.FindFirst(ClaimTypes.Name)?.Value
                   ?? ctx.User.FindFirst(ClaimTypes.Email)?.Value;

            if (string.IsNullOrEmpty(upn))
                return Results.Redirect("/login?error=entra");

            var ipAddress = ctx.Connection.RemoteIpAddress?.ToString();

            // Verify the Entra user has a pre-created account (or self-registration is on)
            var user = await configService.GetUserAsync(upn);
            // With no matching account and self-registration on, the Entra-derived cookie is
            // deliberately left in place, because the complete-registration POST reads
            // preferred_username from it.
            if (user == null)
            {
                if (appearanceService.AllowSelfRegistration)
                {
                    audit.Log("LOGIN_FAILED", upn, "Entra login — no account, routed to self-registration", ipAddress);
                    return Results.Redirect("/account/complete-registration");
                }

                audit.Log("LOGIN_FAILED", upn, "Entra login — user not pre-created in VisualNavigator", ipAddress);
                // Each rejection path removes the Entra-derived cookie, so the browser does not
                // stay half signed in.
                await ctx.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
                return Results.Redirect("/login?error=entranoaccount");
            }

            if (!user.IsEnabled)
            {
                audit.Log("LOGIN_FAILED", upn, "Entra login — account disabled", ipAddress);
                await ctx.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
                return Results.Redirect("/login?error=invalid");
            }

            if (user.IsLocked)
            {
                audit.Log("LOGIN_LOCKED", upn, "Entra login — account locked", ipAddress);
                await ctx.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
                return Results.Redirect("/login?error=locked");
            }

            // The licence passes when it is valid and not expired. Otherwise admins are always let
            // in, and other users only during the grace period. Example: expired but in grace lets
            // everyone in; expired and out of grace lets in admins only.
            if (!licenceService.IsValid || licenceService.IsExpired)
            {
                if (!licenceService.IsInGracePeriod && !user.IsAdmin)
                {
                    audit.Log("LOGIN_FAILED", upn, "Entra login — licence expired", ipAddress);
                    await ctx.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
                    return Results.Redirect("/login?error=invalid");
                }
            }

            // Re-sign in via cookie scheme using VisualNavigator identity and role
            await ctx.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);

            // The Entra principal is replaced by an identity built from the app's own user row, so
            // roles come from the database, not from Entra.
            var role = user.IsAdmin ? "Admin" : user.IsPowerUser ? "PowerUser" : "User";
            var claims = new List<Claim>
            {
                new(ClaimTypes.NameIdentifier, user.UserKey.ToString()),
                new(ClaimTypes.Name, user.Username),
                new(ClaimTypes.Role, role)
            };
            var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
            var principal = new System.Security.Claims.ClaimsPrincipal(identity);

            await ctx.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);
            audit.Log("LOGIN_SUCCESS", upn, "Entra ID login", ipAddress);
            return Results.Redirect("/");
        }).RequireRateLimiting("AccountEndpoints");

        // The page of the same path takes POSTs too: WithOrder(-1) makes this endpoint win.
        app.MapPost("/account/complete-registration", async (
            HttpContext ctx,
            ConfigService configService,
            AppearanceService appearanceService,
            LicenceService licenceService,
            AuditService audit,
            IAntiforgery antiforgery) =>
        {
            // An antiforgery failure sends the user back to the registration page.
            try { await antiforgery.ValidateRequestAsync(ctx); }
            catch (AntiforgeryValidationException) { return Results.Redirect("/account/complete-registration"); }

            // Only the preferred_username claim counts, and it exists only in the Entra-derived
            // cookie; a locally signed-in cookie holds NameIdentifier, Name and Role, so it is
            // redirected to the login page.
            var upn = ctx.User.Identity?.IsAuthenticated == true
                ? ctx.User.FindFirst("preferred_username")?.Value : null;
            if (string.IsNullOrEmpty(upn))
                return Results.Redirect("/login?error=entra");

            // The setting is checked again here because it can change after the callback routed
            // the user to this page.
            if (!appearanceService.AllowSelfRegistration)
                return Results.Redirect("/account/complete-registration?error=disabled");

            var ipAddress = ctx.Connection.RemoteIpAddress?.ToString();
            var form = ctx.Request.Form;
            var companyName = form["CompanyName"].ToString().Trim();
            var contactName = form["ContactName"].ToString().Trim();

            // Both fields are trimmed first, so whitespace-only input counts as empty.
            if (string.IsNullOrWhiteSpace(companyName) || string.IsNullOrWhiteSpace(contactName))
                return Results.Redirect("/account/complete-registration?error=empty");

            // The admin might have pre-created this account between the callback and here.
            var user = await configService.GetUserAsync(upn);

            // When an account already exists for this UPN, creation and the cap check are skipped
            // and the existing user is signed in.
            if (user == null)
            {
                var enabledCount = await configService.GetEnabledUserCountAsync();
                // The cap is checked against the current enabled-user count just before the new
                // account is created.
                if (IsUserCapReached(licenceService, enabledCount))
                    return Results.Redirect("/account/complete-registration?error=capreached");

                user = await configService.CreateSelfRegisteredUserAsync(upn, string.Empty, companyName, contactName, "Microsoft");
                audit.Log("USER_CREATED", upn, "Self-registered (Microsoft)", ipAddress);
            }

            // The Entra-derived cookie is replaced with the app identity, as in the callback.
            await ctx.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            var role = user.IsAdmin ? "Admin" : user.IsPowerUser ? "PowerUser" : "User";
            var claims = new List<Claim>
            {
                new(ClaimTypes.NameIdentifier, user.UserKey.ToString()),
                new(ClaimTypes.Name, user.Username),
                new(ClaimTypes.Role, role)
            };
            var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
            var principal = new System.Security.Claims.ClaimsPrincipal(identity);

            await ctx.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);
            audit.Log("LOGIN_SUCCESS", upn, "Entra ID login (post-registration)", ipAddress);
            return Results.Redirect("/");
        }).RequireRateLimiting("AccountEndpoints").WithOrder(-1);

        app.MapPost("/account/logout", async (HttpContext ctx, AuditService audit, IAntiforgery antiforgery) =>
        {
            try { await antiforgery.ValidateRequestAsync(ctx); }
            catch (AntiforgeryValidationException) { return Results.Redirect("/login"); }

            // The name is read from the current principal, with "unknown" when there is none, so
            // the logout is always audited.
            var username = ctx.User.Identity?.Name ?? "unknown";
            await ctx.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            audit.Log("LOGOUT", username, null, ctx.Connection.RemoteIpAddress?.ToString());
            return Results.Redirect("/login");
        }).RequireRateLimiting("AccountEndpoints");

        app.MapPost("/account/change-password", async (
            HttpContext ctx,
            ConfigService configService,
            AuthService authService,
            AuditService audit,
            ChangePasswordTokenService changePasswordTokens,
            IAntiforgery antiforgery) =>
        {
            try
            {
                await antiforgery.ValidateRequestAsync(ctx);
            }
            catch (AntiforgeryValidationException)
            {
                return Results.Redirect("/login");
            }

            var form = ctx.Request.Form;
            var token = form["Token"].ToString();
            var newPassword = form["NewPassword"].ToString();
            var confirm = form["ConfirmPassword"].ToString();
            var currentPassword = form["CurrentPassword"].ToString();

            // Password checks run before the token is examined; every error redirect carries the
            // token back, escaped, so a forced-change user stays in the token flow.
            if (string.IsNullOrWhiteSpace(newPassword))
                return Results.Redirect($"/change-password?error=empty&token={Uri.EscapeDataString(token)}");
            if (newPassword != confirm)
                return Results.Redirect($"/change-password?error=mismatch&token={Uri.EscapeDataString(token)}");
            if (!PasswordPolicy.IsValid(newPassword))
                return Results.Redirect($"/change-password?error=weak&token={Uri.EscapeDataString(token)}");

            ConfigUser user;
            // A present token means a forced change: no current password is asked for, and the
            // user must still be flagged MustChangePassword. Without a token, the change is
            // voluntary: it needs a signed-in user and a verified current password.
            if (!string.IsNullOrEmpty(token))
            {
                var userKey = changePasswordTokens.Validate(token);
                if (userKey == null)
                    return Results.Redirect("/login?error=tokenexpired");
                var pendingUser = await configService.GetUserByKeyAsync(userKey.Value);
                // A valid token for a user who no longer has MustChangePassword set is sent to the
                // login page.
                if (pendingUser == null || !pendingUser.MustChangePassword)
                    return Results.Redirect("/login");
                user = pendingUser;
            }
            else
            {
                var userKeyClaim = ctx.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
                // The claim must parse as an int, matching how the sign-in endpoints store
                // UserKey.
                if (string.IsNullOrEmpty(userKeyClaim) || !int.TryParse(userKeyClaim, out var userKey))
                    return Results.Redirect("/login");

                var loadedUser = await configService.GetUserByKeyAsync(userKey);
                if (loadedUser == null)
                    return Results.Redirect("/login");

                if (string.IsNullOrWhiteSpace(currentPassword))
                    return Results.Redirect("/change-password?error=currentrequired");

                var verify = await authService.ValidateUserAsync(loadedUser.Username, currentPassword);
                // A user due for a forced change can still pass the current-password check; every
                // other outcome (locked, disabled, licence expired, invalid) is reported as
                // currentinvalid.
                if (!verify.IsSucceeded && !verify.IsChangeRequired)
                    return Results.Redirect("/change-password?error=currentinvalid");

                user = loadedUser;
            }

            // The flag is cleared on the object before it is handed to ChangePasswordAsync.
            user.MustChangePassword = false;
            await authService.ChangePasswordAsync(user, newPassword);
            // The audit detail is "Forced change" when a token was supplied and "Voluntary change"
            // otherwise.
            audit.Log("PASSWORD_CHANGED", user.Username,
                string.IsNullOrEmpty(token) ? "Voluntary change" : "Forced change",
                ctx.Connection.RemoteIpAddress?.ToString());

            // re-issue cookie (or refresh it with updated claims)
            var role = user.IsAdmin ? "Admin" : user.IsPowerUser ? "PowerUser" : "User";
            var claims = new List<Claim>
            {
                new(ClaimTypes.NameIdentifier, user.UserKey.ToString()),
                new(ClaimTypes.Name, user.Username),
                new(ClaimTypes.Role, role)
            };
            var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
            var principal = new System.Security.Claims.ClaimsPrincipal(identity);
            // For a forced change this is the user's first cookie, since login issued none; for a
            // voluntary change it replaces the existing one.
            await ctx.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);

            return Results.Redirect("/");
        }).RequireRateLimiting("AccountEndpoints");

        app.MapPost("/account/setup", async (
            HttpContext ctx,
            ConfigService configService,
            IPasswordHasher<ConfigUser> hasher,
            IAntiforgery antiforgery) =>
        {
            try { await antiforgery.ValidateRequestAsync(ctx); }
            catch (AntiforgeryValidationException) { return Results.Redirect("/setup"); }

            var form = ctx.Request.Form;
            var password = form["Password"].ToString();
            var confirm = form["ConfirmPassword"].ToString();

            if (string.IsNullOrWhiteSpace(password))
                return Results.Redirect("/setup?error=empty");
            if (password != confirm)
                return Results.Redirect("/setup?error=mismatch");
            if (!PasswordPolicy.IsValid(password))
                return Results.Redirect("/setup?error=weak");

            var settings = await configService.GetAppSettingAsync();
            var adminUser = await configService.GetUserAsync("admin");

            // Setup proceeds only if it is not yet marked complete, a user named "admin" exists,
            // and that user's stored hash still equals the exact "PLACEHOLDER" string; a repeat
            // POST after completion just redirects to login.
            if (settings.SetupCompleted || adminUser == null || adminUser.PasswordHash != "PLACEHOLDER")
                return Results.Redirect("/login");

            // The admin password is saved before setup is marked complete, so if the save throws,
            // setup stays pending and can be retried.
            adminUser.PasswordHash = hasher.HashPassword(adminUser, password);
            adminUser.LastPasswordChanged = DateTime.UtcNow;
            await configService.SaveUserAsync(adminUser);
            await configService.MarkSetupCompletedAsync();

            // No cookie is issued here; the admin signs in through the normal login form.
            return Results.Redirect("/login?message=setup");
        }).RequireRateLimiting("AccountEndpoints");

        app.MapPost("/account/register", async (
            HttpContext ctx,
            ConfigService configService,
            AppearanceService appearanceService,
            LicenceService licenceService,
            IPasswordHasher<ConfigUser> hasher,
            AuditService audit,
            IAntiforgery antiforgery) =>
        {
            try { await antiforgery.ValidateRequestAsync(ctx); }
            catch (AntiforgeryValidationException) { return Results.Redirect("/register?error=invalid"); }

            // Checked before reading the form, so a disabled setting rejects every submission.
            if (!appearanceService.AllowSelfRegistration)
                return Results.Redirect("/register?error=disabled");

            var form = ctx.Request.Form;
            var email = form["Email"].ToString().Trim();
            var companyName = form["CompanyName"].ToString().Trim();
            var contactName = form["ContactName"].ToString().Trim();
            var password = form["Password"].ToString();
            var confirm = form["ConfirmPassword"].ToString();
            var ipAddress = ctx.Connection.RemoteIpAddress?.ToString();

            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(companyName)
                || string.IsNullOrWhiteSpace(contactName) || string.IsNullOrWhiteSpace(password))
                return Results.Redirect("/register?error=empty");

            // MailAddress.TryCreate only checks the address syntax; it does not confirm the
            // mailbox exists.
            if (!MailAddress.TryCreate(email, out _))
                return Results.Redirect("/register?error=invalidemail");

            if (password != confirm)
                return Results.Redirect("/register?error=mismatch");

            if (!PasswordPolicy.IsValid(password))
                return Results.Redirect("/register?error=weak");

            // The email becomes the username, so an existing user with that name counts as a
            // duplicate.
            var existing = await configService.GetUserAsync(email);
            if (existing != null)
                return Results.Redirect("/register?error=duplicate");

            var enabledCount = await configService.GetEnabledUserCountAsync();
            if (IsUserCapReached(licenceService, enabledCount))
                return Results.Redirect("/register?error=capreached");

            // The hash is computed against a fresh ConfigUser because the real row does not exist
            // yet; the framework's default PasswordHasher does not use the user instance.
            var hash = hasher.HashPassword(new ConfigUser(), password);
            var user = await configService.CreateSelfRegisteredUserAsync(email, hash, companyName, contactName, "Web");

            // Self-registered users always get the "User" role here, without reading flags from
            // the created row.
            var claims = new List<Claim>
            {
                new(ClaimTypes.NameIdentifier, user.UserKey.ToString()),
                new(ClaimTypes.Name, user.Username),
                new(ClaimTypes.Role, "User")
            };
            var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
            var principal = new System.Security.Claims.ClaimsPrincipal(identity);

            await ctx.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);
            audit.Log("USER_CREATED", email, "Self-registered (Web)", ipAddress);
            return Results.Redirect("/");
        }).RequireRateLimiting("AccountEndpoints");

        // Static assets and the Razor component routes are mapped after the account endpoints.
        app.MapStaticAssets();
        app.MapRazorComponents<App>()
            .AddInteractiveServerRenderMode();

        // Blocks until the host shuts down; for a Windows service that is when the service is
        // stopped.
        app.Run();

        return 0;
    }

    internal static bool IsSafeLocalReturnUrl(string url) =>
        !string.IsNullOrEmpty(url) && url.StartsWith("/", StringComparison.Ordinal)
        && !url.StartsWith("//", StringComparison.Ordinal) && !url.StartsWith("/\\", StringComparison.Ordinal);

    /// <summary>
    /// The cap counts only when the licence is valid and not expired, and it is reached when the
    /// enabled count is at or above UserCap. Example: with UserCap 10, 10 enabled users means
    /// reached and 9 means not; an invalid or expired licence always returns false.
    /// </summary>
    internal static bool IsUserCapReached(LicenceService licenceService, int enabledCount) =>
        licenceService.IsValid && !licenceService.IsExpired && !(enabledCount < licenceService.UserCap);
}
