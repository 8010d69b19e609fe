using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;
using System.Security.Claims;

namespace VisualNavigator.Auth;

/// <summary>
/// Server-side state provider that also exposes synchronous role checks from a cached principal for
/// components that cannot await.
/// </summary>
public class AppAuthStateProvider : RevalidatingServerAuthenticationStateProvider
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly AppearanceService _appearanceService;

    // How often to re-validate the cookie against the DB.
    // A change to account disabled/locked takes effect within 2 minutes.
    protected override TimeSpan RevalidationInterval => TimeSpan.FromMinutes(2);

    // Cached state from the last successful validation
    private ClaimsPrincipal _cachedPrincipal = new();

    public AppAuthStateProvider(
        ILoggerFactory loggerFactory,
        IServiceScopeFactory scopeFactory,
        AppearanceService appearanceService)
        : base(loggerFactory)
    {
        _scopeFactory = scopeFactory;
        _appearanceService = appearanceService;

        // Hook the state changed event to update our cache
        AuthenticationStateChanged += OnAuthStateChanged;
    }

    /// <summary>
    /// Only a successfully completed state task updates the cache; a faulted or cancelled task
    /// leaves the previous principal in place.
    /// </summary>
    private void OnAuthStateChanged(Task<AuthenticationState> task)
    {
        if (task.IsCompletedSuccessfully)
            _cachedPrincipal = task.Result.User;
    }

    // ── Re-validation — called every 2 minutes per connected user ────────
    // Checks that the account still exists, is not locked, and is not
    // disabled. If any of these fail the user is signed out automatically.
    protected override async Task<bool> ValidateAuthenticationStateAsync(
        AuthenticationState authenticationState,
        CancellationToken cancellationToken)
    {
        var user = authenticationState.User;
        // Returning false makes the base class replace the state with an anonymous user, signing
        // the circuit out.
        if (user?.Identity?.IsAuthenticated != true)
            return false;

        // Extract user id from the nameidentifier claim
        string? idClaim = user.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        // A missing or non-numeric id claim is treated the same as a deleted account.
        if (!int.TryParse(idClaim, out int userId))
            return false;

        // Create a scoped ConfigService for the lookup
        await using var scope = _scopeFactory.CreateAsyncScope();
        var configSvc = scope.ServiceProvider.GetRequiredService<ConfigService>();

        var liveness = await configSvc.GetUserLivenessAsync(userId);

        // Sign out if account gone, locked, or disabled
        return liveness.Exists && liveness.IsEnabled && !liveness.IsLocked;
    }

    public async Task<bool> IsLoggedInAsync()
    {
        var state = await GetAuthenticationStateAsync();
        return state.User?.Identity?.IsAuthenticated == true;
    }

    public async Task<bool> IsAdminAsync()
    {
        var state = await GetAuthenticationStateAsync();
        return state.User?.IsInRole("Admin") == true;
    }

    public async Task<bool> IsPowerUserAsync()
    {
        var state = await GetAuthenticationStateAsync();
        return state.User?.IsInRole("PowerUser") == true;
    }

    /// <summary>
    /// Rebuilds a ConfigUser from claims alone; the password hash is never carried, and an
    /// unparsable id gives UserKey 0.
    /// </summary>
    public async Task<ConfigUser?> GetCurrentUserAsync()
    {
        var state = await GetAuthenticationStateAsync();
        var user = state.User;
        if (user?.Identity?.IsAuthenticated != true) return null;

        string? idStr = user.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        string? name = user.FindFirst(ClaimTypes.Name)?.Value;
        bool isAdmin = user.IsInRole("Admin");
        bool isPowerUser = user.IsInRole("PowerUser");

        // A principal without a name claim is treated as no user, even when authenticated.
        if (string.IsNullOrEmpty(name)) return null;

        return new ConfigUser
        {
            UserKey = int.TryParse(idStr, out int uid) ? uid : 0,
            Username = name,
            IsAdmin = isAdmin,
            IsPowerUser = isPowerUser,
            PasswordHash = string.Empty
        };
    }

    // ── Synchronous cached access — for use in Blazor component sync lifecycle ──
    private ClaimsPrincipal GetCachedUser() => _cachedPrincipal;

    public bool IsLoggedIn
        => GetCachedUser().Identity?.IsAuthenticated == true;

    public bool IsAdmin
        => GetCachedUser().IsInRole("Admin");

    /// <summary>True when the current user has the PowerUser role.</summary>
    public bool IsPowerUser
        => GetCachedUser().IsInRole("PowerUser");

    /// <summary>True when the current user has Admin or PowerUser rights.</summary>
    public bool IsPowerUserOrAdmin => IsAdmin || IsPowerUser;

    /// <summary>True when the current user is not an Admin and the global Read Only Mode flag is ON.</summary>
    public bool IsDesignerReadOnly => !IsAdmin && _appearanceService.ReadOnlyDesignerMode;

    /// <summary>Can the user access the Dashboard Designer at all — either as PowerUser/Admin,
    /// or as a plain User when Read Only Mode is ON?</summary>
    public bool HasDesignerAccess => IsPowerUserOrAdmin || (IsDesignerReadOnly && GetCachedUser().IsInRole("User"));

    /// <summary>
    /// Same mapping as GetCurrentUserAsync, but from the cached principal, so it can lag behind the
    /// live state.
    /// </summary>
    public ConfigUser? CurrentUser
    {
        get
        {
            var user = GetCachedUser();
            if (user.Identity?.IsAuthenticated != true) return null;

            string? idStr = user.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            string? name = user.FindFirst(ClaimTypes.Name)?.Value;
            bool isAdmin = user.IsInRole("Admin");
            bool isPowerUser = user.IsInRole("PowerUser");

            if (string.IsNullOrEmpty(name)) return null;

            return new ConfigUser
            {
                UserKey = int.TryParse(idStr, out int uid) ? uid : 0,
                Username = name,
                IsAdmin = isAdmin,
                IsPowerUser = isPowerUser,
                PasswordHash = string.Empty
            };
        }
    }
}
