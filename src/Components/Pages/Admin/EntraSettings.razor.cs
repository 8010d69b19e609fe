/*
 * Code-behind for an admin-only page that edits the Microsoft Entra sign-in settings: tenant ID,
 * client ID, client secret and an enabled flag. Loading fills the fields from ConfigService, but
 * the secret field starts empty and only the existence of a stored secret is recorded. Input edits
 * go through property setters that clear the last connection-test result, and Save needs a passing
 * test for the current values before it will store sign-in as enabled. After saving, the stored
 * flag is compared with EntraRuntimeState to decide whether a restart is pending, which
 * ConfirmRestart can then request.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages.Admin;

[Authorize(Policy = "AdminOnly")]
public partial class EntraSettings : ComponentBase
{
    [Inject] private ConfigService ConfigService { get; set; } = default!;
    [Inject] private EntraValidationService Validation { get; set; } = default!;
    [Inject] private AuditService Audit { get; set; } = default!;
    /// <summary>
    /// Its IsEnabled is compared with the freshly saved flag in Save to decide restartPending.
    /// </summary>
    [Inject] private EntraRuntimeState EntraState { get; set; } = default!;
    [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ServiceControlService ServiceControl { get; set; } = default!;
    [Inject] private TooltipTextService TooltipTextSvc { get; set; } = default!;

    private string _tenantId = "";
    private string _clientId = "";
    /// <summary>
    /// Holds only a newly typed secret; empty means keep the stored one, so Save passes null in
    /// that case.
    /// </summary>
    private string _newSecret = "";
    private string testMessage = "";
    private string saveMessage = "";
    private string restartMessage = "";
    private bool isEnabled = false;
    private bool hasStoredSecret = false;
    private bool savedEnabled = false;      // last-saved value (drives restart messaging)
    /// <summary>
    /// Null means untested since the last input change, false means failed, true means passed;
    /// enabling requires true.
    /// </summary>
    private bool? testOk = null;
    private bool isTesting;
    private bool isSaving;
    private bool saveOk;
    private bool restartPending;
    private bool showRestartConfirm;
    private bool isRestarting;

    /// <summary>Changing any input invalidates any prior successful test.</summary>
    private void ResetTest()
    {
        testOk = null;
        testMessage = "";
    }

    /// <summary>
    /// The setter resets the test only when the value actually changes, so rebinding an identical
    /// string keeps a passing result.
    /// </summary>
    private string TenantId
    {
        get => _tenantId;
        set { if (_tenantId != value) { _tenantId = value; ResetTest(); } }
    }
    private string ClientId
    {
        get => _clientId;
        set { if (_clientId != value) { _clientId = value; ResetTest(); } }
    }
    private string NewSecret
    {
        get => _newSecret;
        set { if (_newSecret != value) { _newSecret = value; ResetTest(); } }
    }

    /// <summary>
    /// Writes the backing fields directly, so no setter runs and no test reset happens during load.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await TooltipTextSvc.EnsureLoadedAsync();
        var cfg = await ConfigService.GetEntraAsync();
        _tenantId = cfg.TenantId;
        _clientId = cfg.ClientId;
        _newSecret = "";
        isEnabled = cfg.IsEnabled;
        savedEnabled = cfg.IsEnabled;
        hasStoredSecret = !string.IsNullOrEmpty(cfg.ClientSecretEncrypted);
    }

    private async Task TestConnection()
    {
        // Cleared first so an early validation return never leaves an older result on screen.
        ResetTest();
        var tenant = (_tenantId ?? "").Trim();
        var client = (_clientId ?? "").Trim();

        // Inputs are trimmed before parsing, so " 1b2c...-guid " with spaces still passes, while
        // any non-GUID text fails.
        if (!Guid.TryParse(tenant, out _) || !Guid.TryParse(client, out _))
        {
            testOk = false;
            testMessage = "Enter a valid Tenant ID and Client ID (both GUIDs) first.";
            return;
        }

        var secret = _newSecret ?? "";
        if (string.IsNullOrEmpty(secret))
        {
            if (!hasStoredSecret)
            {
                testOk = false;
                testMessage = "Enter the client secret to test.";
                return;
            }
            // A typed secret takes precedence; the stored one is fetched only when the field is
            // empty.
            secret = await ConfigService.GetEntraSecretAsync();
        }

        isTesting = true;
        try
        {
            var (ok, message) = await Validation.TestAsync(tenant, client, secret);
            testOk = ok;
            testMessage = message;
        }
        catch (Exception ex)
        {
            testOk = false;
            testMessage = $"Test failed: {ex.Message}";
        }
        finally
        {
            isTesting = false;
        }
    }

    private async Task Save()
    {
        saveMessage = "";
        saveOk = false;
        restartPending = false;

        var tenant = (_tenantId ?? "").Trim();
        var client = (_clientId ?? "").Trim();

        // Enable On requires valid GUIDs + a secret (new or stored) + a passing test for
        // the current inputs (testOk is reset to null by ResetTest on any input change).
        if (isEnabled)
        {
            if (!Guid.TryParse(tenant, out _) || !Guid.TryParse(client, out _))
            {
                saveMessage = "Tenant ID and Client ID must both be valid GUIDs to enable sign-in.";
                return;
            }
            if (string.IsNullOrEmpty(_newSecret) && !hasStoredSecret)
            {
                saveMessage = "Enter a client secret to enable sign-in.";
                return;
            }
            if (testOk != true)
            {
                saveMessage = "Run a successful Test connection for the current details before enabling.";
                return;
            }
        }

        // When disabling, none of the checks above apply, so blank or invalid IDs can still be
        // saved.
        isSaving = true;
        try
        {
            await ConfigService.SaveEntraAsync(isEnabled, tenant, client, string.IsNullOrEmpty(_newSecret) ? null : _newSecret);
            Audit.Log("ENTRA_SETTINGS_CHANGED", AuthState.CurrentUser?.Username ?? "admin",
                isEnabled ? "Microsoft sign-in enabled/updated" : "Microsoft sign-in disabled/updated");
            // The typed secret is cleared, then settings are re-read so hasStoredSecret and
            // savedEnabled reflect what was stored.
            _newSecret = "";
            var saved = await ConfigService.GetEntraAsync();
            hasStoredSecret = !string.IsNullOrEmpty(saved.ClientSecretEncrypted);
            savedEnabled = saved.IsEnabled;
            saveOk = true;
            saveMessage = "Settings saved.";
            // Example: saved enabled true while the runtime state is false gives restartPending
            // true; saving a value equal to the runtime state clears it.
            restartPending = saved.IsEnabled != EntraState.IsEnabled;
        }
        catch (Exception ex)
        {
            saveOk = false;
            saveMessage = $"Could not save settings: {ex.Message}";
        }
        finally
        {
            isSaving = false;
        }
    }

    private void ConfirmRestart()
    {
        // The confirmation closes before the attempt, so a failure shows restartMessage rather
        // than the dialog.
        showRestartConfirm = false;
        try
        {
            ServiceControl.RequestRestart();
            Audit.Log("SERVICE_RESTART_REQUESTED", AuthState.CurrentUser?.Username ?? "admin",
                "Service restart requested from the SSO page");
            // Set only when RequestRestart returns without throwing.
            isRestarting = true;
            restartMessage = "Restarting the Visual Navigator service now. Please wait about 15-20 seconds, then reload this page.";
        }
        catch (Exception ex)
        {
            restartMessage = $"Could not restart the service: {ex.Message}";
        }
    }

    private void GoBack()
    {
        // Neither forces a full reload nor replaces the history entry, so this is client-side
        // navigation to the admin page.
        Navigation.NavigateTo("/admin", false, false);
    }
}
