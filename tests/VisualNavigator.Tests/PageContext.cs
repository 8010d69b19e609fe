/*
 * Builds a bUnit context that renders components with the running program's services and the
 * identity of a chosen config-database user. The constructor loads that user, turns its flags into
 * a single role claim and pushes the principal into the program's own AppAuthStateProvider. It
 * registers that provider and the program's authorization services in the context, and any other
 * service falls back to the same scope. The scope lives as long as the context and is disposed
 * after it.
 */
using System.Security.Claims;
using Bunit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using VisualNavigator.Auth;
using VisualNavigator.Services;

namespace VisualNavigator.Tests;

/// <summary>
/// A bUnit context whose services come from one scope of the running program's own container,
/// signed in as a user of the config database, as a circuit of that user would be.
/// </summary>
public sealed class PageContext : BunitContext
{
    public IServiceScope Scope { get; }

    public PageContext(AppFixture app, string username = "admin")
    {
        Scope = app.Factory.Services.CreateScope();
        var sp = Scope.ServiceProvider;
        // Blocks on the async lookup because a constructor can't await, and an unknown username
        // throws at once.
        var user = sp.GetRequiredService<ConfigService>().GetUserAsync(username).GetAwaiter().GetResult()
                   ?? throw new InvalidOperationException($"no user {username}");
        // Admin takes precedence over PowerUser, and a user with neither flag gets User.
        var role = user.IsAdmin ? "Admin" : user.IsPowerUser ? "PowerUser" : "User";
        // Giving an authentication type makes the identity count as authenticated.
        var principal = new ClaimsPrincipal(new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.NameIdentifier, user.UserKey.ToString()),
            new Claim(ClaimTypes.Name, user.Username),
            new Claim(ClaimTypes.Role, role)
        }, "Cookies"));
        var auth = sp.GetRequiredService<AppAuthStateProvider>();
        auth.SetAuthenticationState(Task.FromResult(new AuthenticationState(principal)));
        // These are registered in the context itself because the fallback provider is only asked
        // for services the context lacks.
        Services.AddSingleton<AuthenticationStateProvider>(auth);
        Services.AddSingleton(sp.GetRequiredService<IAuthorizationService>());
        Services.AddSingleton(sp.GetRequiredService<IAuthorizationPolicyProvider>());
        Services.AddCascadingAuthenticationState();
        Services.AddFallbackServiceProvider(sp);
        // Loose mode returns default results for JS calls that have no setup instead of failing
        // the render.
        JSInterop.Mode = JSRuntimeMode.Loose;
    }

    public T Get<T>() where T : notnull => Scope.ServiceProvider.GetRequiredService<T>();

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The scope is disposed after the base context, so components torn down there can still
        // reach scoped services.
        if (disposing) Scope.Dispose();
    }
}
