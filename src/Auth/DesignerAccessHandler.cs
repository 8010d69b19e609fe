using Microsoft.AspNetCore.Authorization;
using VisualNavigator.Services;

namespace VisualNavigator.Auth;

/// <summary>
/// Authorization requirement marker — no state needed.
/// </summary>
public class DesignerAccessRequirement : IAuthorizationRequirement { }

/// <summary>
/// Handles succeeding DesignerAccessRequirement for:
///   - Admin and PowerUser (always)
///   - User (only when AppearanceService.ReadOnlyDesignerMode is true)
/// </summary>
public class DesignerAccessHandler : AuthorizationHandler<DesignerAccessRequirement>
{
    private readonly AppearanceService _appearanceService;

    public DesignerAccessHandler(AppearanceService appearanceService)
    {
        _appearanceService = appearanceService;
    }

    protected override Task HandleRequirementAsync(
        AuthorizationHandlerContext context,
        DesignerAccessRequirement requirement)
    {
        var user = context.User;

        // Admin and PowerUser succeed regardless of the read-only flag.
        if (user.IsInRole("Admin") || user.IsInRole("PowerUser"))
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        // Any other role, or no role, leaves the requirement unmet, so other handlers decide or
        // access is denied.
        if (user.IsInRole("User") && _appearanceService.ReadOnlyDesignerMode)
        {
            context.Succeed(requirement);
        }

        return Task.CompletedTask;
    }
}
