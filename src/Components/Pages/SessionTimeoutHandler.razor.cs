/*
 * Warns an authenticated user before an inactivity timeout and triggers logout once it expires.
 * After the first render it starts a browser-side idle tracker with the configured timeout in
 * seconds. It also starts a timer that asks the tracker every 10 seconds how long the user has
 * been idle. CheckActivity compares that against the timeout and either logs out through the
 * tracker, shows a countdown modal, or hides the modal once activity resumes. The modal's button
 * resets the tracker, and disposal stops the timer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using VisualNavigator.Auth;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages;

public class SessionTimeoutHandler : ComponentBase, IAsyncDisposable
{
    [Inject] private NavigationManager      Navigation   { get; set; } = default!;
    [Inject] private IJSRuntime             JS           { get; set; } = default!;
    [Inject] private AppearanceService      Appearance   { get; set; } = default!;
    [Inject] private AppAuthStateProvider   AuthState    { get; set; } = default!;

    /// <summary>
    /// Both fields are changed from the timer only through InvokeAsync, so rendering reads them on
    /// the component's dispatcher.
    /// </summary>
    private bool   showWarning       = false;
    private int    warningCountdown  = WarningSeconds;
    private Timer? _pollTimer;
    private bool   _isAuthenticated  = false;

    private const int WarningSeconds = 120;   // show warning at 2 min remaining

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Renders nothing until a poll finds the session inside the warning window.
        if (!showWarning) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "admin-modal-backdrop");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "admin-modal session-timeout-modal");
        builder.AddMarkupContent(4, "<h3>Session Expiring</h3>");

        builder.OpenElement(5, "p");
        builder.AddContent(6, "You will be logged out due to inactivity in ");
        builder.OpenElement(7, "strong");
        // The countdown changes only when a poll runs, so the displayed number drops in roughly
        // 10-second steps, not every second.
        builder.AddContent(8, warningCountdown);
        builder.CloseElement();
        builder.AddContent(9, " seconds.");
        builder.CloseElement();

        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "admin-btn");
        // The callback is bound to this component, so the renderer re-renders after StayLoggedIn
        // finishes and the cleared modal disappears.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StayLoggedIn));
        builder.AddContent(13, "Stay Logged In");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Checked once; a login or logout after initialization neither starts nor stops tracking.
        _isAuthenticated = await AuthState.IsLoggedInAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // JS interop is usable only after rendering, so setup waits for the first render and runs
        // once; unauthenticated users and a timeout of 0 skip tracking entirely.
        if (!firstRender) return;
        if (!_isAuthenticated) return;
        if (Appearance.SessionTimeoutMinutes == 0) return;

        // Example: SessionTimeoutMinutes of 15 passes 900 seconds to the tracker.
        await JS.InvokeVoidAsync("sessionTracker.init",
            Appearance.SessionTimeoutMinutes * 60);

        // poll every 10 seconds
        _pollTimer = new Timer(async _ =>
        {
            // Timer callbacks run on a thread-pool thread outside the renderer's dispatcher, which
            // is why CheckActivity routes every UI change through InvokeAsync.
            await CheckActivity();
        }, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    }

    private async Task CheckActivity()
    {
        if (!_isAuthenticated) return;
        if (Appearance.SessionTimeoutMinutes == 0) return;

        int secondsIdle;
        try
        {
            // Any interop failure skips this tick silently, and the next tick tries again.
            secondsIdle = await JS.InvokeAsync<int>("sessionTracker.getSecondsIdle");
        }
        catch
        {
            return;
        }

        var totalSeconds     = Appearance.SessionTimeoutMinutes * 60;
        // Example: a 15-minute timeout gives 900; 800 seconds idle leaves 100, which is within the
        // 120-second window, so the modal shows 100; 950 idle leaves -50 and triggers logout.
        var secondsRemaining = totalSeconds - secondsIdle;

        if (secondsRemaining <= 0)
        {
            // session expired — log out
            try
            {
                // Logout is handed to the browser-side tracker; showWarning is cleared here
                // without a re-render call.
                await InvokeAsync(async () =>
                {
                    showWarning = false;
                    await JS.InvokeVoidAsync("sessionTracker.logout");
                });
            }
            catch
            {
                // The circuit may already be gone; the next tick tries again if it is not.
            }
        }
        else if (secondsRemaining <= WarningSeconds)
        {
            // show warning modal
            await InvokeAsync(() =>
            {
                warningCountdown = secondsRemaining;
                showWarning      = true;
                StateHasChanged();
            });
        }
        else if (showWarning)
        {
            // user became active again, hide warning
            await InvokeAsync(() =>
            {
                // Reached only when the remaining time is back above the window, meaning the
                // tracker reported fresh activity or a reset.
                showWarning = false;
                StateHasChanged();
            });
        }
    }

    private async Task StayLoggedIn()
    {
        // The browser idle count is reset first, so the next poll sees a small idle time and does
        // not reopen the modal.
        await JS.InvokeVoidAsync("sessionTracker.reset");
        showWarning = false;
    }

    public async ValueTask DisposeAsync()
    {
        // Stops further polls; nothing here tells the browser-side tracker to stop.
        if (_pollTimer != null)
            await _pollTimer.DisposeAsync();
    }
}
