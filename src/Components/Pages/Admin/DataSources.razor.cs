/*
 * Renders an admin page, built directly with a RenderTreeBuilder, that lists configured database
 * connections and lets an admin add, edit, test, validate and delete them. OnInitializedAsync
 * loads tooltip text and the list from ConfigService. Each button routes into a handler that
 * changes private fields, and the next render shows the result. Add and Edit fill a fresh working
 * copy in editingDataSource, which the modal form binds to; Save checks the required fields for
 * each provider, encrypts any newly typed password and writes the record back. Test Connection
 * builds a connection string for the chosen provider from the form and opens it directly, while
 * each row's Validate button goes through DataConnectionFactory with the saved record, and Delete
 * passes through a confirmation modal before the service call and audit entry.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Npgsql;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages.Admin;

/// <summary>
/// Besides this route policy, BuildRenderTree checks AuthState itself. It renders only an
/// access-denied box when the user is not a logged-in admin.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/admin/datasources")]
public class DataSources : ComponentBase
{
    /// <summary>
    /// Used for the admin check at render time, for the user key stamped on new records, and for
    /// the username written to audit entries.
    /// </summary>
    [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ConfigService ConfigService { get; set; } = default!;
    /// <summary>
    /// Used in both directions: Encrypt turns a typed password into PasswordHash on save, and
    /// Decrypt recovers the stored password when a test runs with the password box left blank.
    /// </summary>
    [Inject] private DataSourceEncryptionService Encryption { get; set; } = default!;
    [Inject] private AuditService AuditService { get; set; } = default!;
    [Inject] private TooltipTextService TooltipTextSvc { get; set; } = default!;
    /// <summary>
    /// Used only by the per-row Validate button, which connects with the saved record rather than
    /// the form's working copy.
    /// </summary>
    [Inject] private DataConnectionFactory ConnectionFactory { get; set; } = default!;

    /// <summary>
    /// Starts true so that any render before OnInitializedAsync finishes shows "Loading..." rather
    /// than the empty-list message.
    /// </summary>
    private bool isLoading = true;
    private List<ConfigDataSource> dataSources = new();
    /// <summary>
    /// showForm and showDeleteConfirm are separate flags. Each modal is rendered after the table
    /// whenever its own flag is set.
    /// </summary>
    private bool showForm = false;
    private bool showDeleteConfirm = false;
    private bool isTesting = false;
    private bool isSaving = false;
    /// <summary>
    /// Read only when testResult is non-empty, to choose between the success and error style for
    /// that message.
    /// </summary>
    private bool testSuccess = false;

    /// <summary>
    /// Working copy bound to the modal form. A DataSourceKey of 0 marks a new record, and that
    /// drives the modal title, the password placeholder, the created-by stamping, whether a
    /// password is required, and the audit action name.
    /// </summary>
    private ConfigDataSource editingDataSource = new();
    /// <summary>
    /// Plain-text password typed in the form, kept apart from the record. On an edit, leaving it
    /// blank keeps the existing PasswordHash. AddNew and EditDataSource reset it to empty.
    /// </summary>
    private string sqlPassword = "";
    /// <summary>
    /// Shared by the form and the page. It shows inside the modal while the form is open, and above
    /// the table otherwise, which is how delete failures appear.
    /// </summary>
    private string formError = "";
    private string testResult = "";

    /// <summary>
    /// Sequence numbers are constants tied to each call site so Blazor's diffing can match frames
    /// between renders. Inside the row loop, every row reuses the same numbers 53–94, and the early
    /// return for non-admins closes every element it opened.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Data Sources")));
        builder.CloseComponent();

        // Access-denied branch: the early return keeps the admin table, the form and the delete
        // modal out of the tree entirely.
        if (!AuthState.IsLoggedIn || !AuthState.IsAdmin)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "login-container");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "login-box");
            builder.AddMarkupContent(7, "<h2>Access Denied</h2>\n");
            builder.AddMarkupContent(8, "<p>You must be logged in as an admin to view this page.</p>\n");
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "login-btn");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/login")));
            builder.AddContent(12, "Go to Login");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "admin-container");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "admin-page-header");
        builder.AddMarkupContent(17, "<div><h2>Data Sources</h2>\n<p class=\"admin-welcome\">Manage database connections</p></div>\n");
        builder.OpenElement(18, "div");
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "class", "admin-btn");
        // Tooltip text is looked up on every render. OnInitializedAsync awaits
        // TooltipTextSvc.EnsureLoadedAsync before the list is loaded.
        builder.AddAttribute(21, "data-tooltip", TooltipTextSvc.Get("DS_AddDataSource"));
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNew));
        builder.AddContent(23, "+ Add Data Source");
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n");
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "class", "admin-btn-secondary");
        builder.AddAttribute(27, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddMarkupContent(29, "← Back");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Shown only while the form is closed. When the form is open, the same formError is
        // rendered inside the modal instead, so the message never appears twice.
        if (!string.IsNullOrEmpty(formError) && !showForm)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "login-error");
            builder.AddAttribute(32, "style", "margin-bottom:1rem;");
            builder.AddContent(33, formError);
            builder.CloseElement();
        }

        // Order of checks: the loading state wins, then the empty-list message, and only a loaded,
        // non-empty list gets the table.
        if (isLoading)
        {
            builder.AddMarkupContent(34, "<p>Loading...</p>");
        }
        else if (dataSources.Count == 0)
        {
            builder.AddMarkupContent(35, "<p class=\"admin-empty\">No data sources configured yet. Click Add Data Source to get started.</p>");
        }
        else
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "admin-table");
            builder.OpenElement(38, "table");
            builder.OpenElement(39, "thead");
            builder.OpenElement(40, "tr");
            builder.AddMarkupContent(41, "<th>Name</th>\n");
            builder.AddMarkupContent(42, "<th>Provider</th>\n");
            builder.AddMarkupContent(43, "<th>Server / Host</th>\n");
            builder.AddMarkupContent(44, "<th>Database / Service</th>\n");
            builder.OpenElement(45, "th");
            builder.AddContent(46, "Auth ");
            // InfoIcon renders nothing when the tooltip key has no text, which leaves the header
            // as just "Auth ".
            builder.AddContent(47, InfoIcon("DS_InfoAuth"));
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n");
            builder.AddMarkupContent(49, "<th>Status</th>\n");
            builder.AddMarkupContent(50, "<th>Actions</th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(51, "\n");
            builder.OpenElement(52, "tbody");

            // Each lambda below captures this iteration's ds, so every row's Validate, Edit and
            // Delete buttons act on that row's own record.
            foreach (var ds in dataSources)
            {
                builder.OpenElement(53, "tr");
                builder.OpenElement(54, "td");
                builder.AddContent(55, ds.Name);
                builder.CloseElement();
                builder.AddMarkupContent(56, "\n");
                builder.OpenElement(57, "td");
                builder.AddContent(58, ProviderDisplayName(ds.ProviderType));
                builder.CloseElement();
                builder.AddMarkupContent(59, "\n");
                builder.OpenElement(60, "td");
                builder.AddContent(61, ds.ServerName);
                builder.CloseElement();
                builder.AddMarkupContent(62, "\n");
                builder.OpenElement(63, "td");
                builder.AddContent(64, ds.DatabaseName);
                builder.CloseElement();
                builder.AddMarkupContent(65, "\n");

                builder.OpenElement(66, "td");
                // Oracle and PostgreSQL rows always show "SQL" whatever their stored
                // UseWindowsAuth flag says. A SQL Server row set to Windows auth gets a red
                // warning when the host is not Windows, since IsLinux means "not Windows".
                if (ds.ProviderType is "Oracle" or "PostgreSQL")
                {
                    builder.AddContent(67, "SQL");
                }
                else if (ds.UseWindowsAuth && IsLinux)
                {
                    builder.AddMarkupContent(68, "<span style=\"color:var(--color-red);\">⚠\uFE0F Windows Auth</span>");
                }
                else
                {
                    builder.AddContent(69, ds.UseWindowsAuth ? "Windows" : "SQL");
                }
                builder.CloseElement();
                builder.AddMarkupContent(70, "\n");

                builder.OpenElement(71, "td");
                // The status cell stays empty until the row has been validated on this page
                // instance, because results live only in the component's validationResults
                // dictionary.
                if (validationResults.TryGetValue(ds.DataSourceKey, out var result))
                {
                    builder.OpenElement(72, "span");
                    // Green for a successful connection, red for a failure. A failure shows the
                    // exception message from ValidateDataSource after the cross mark.
                    builder.AddAttribute(73, "style", "color:" + (result.success ? "#006600" : "#cc0000") + "; font-size:0.85rem;");
                    builder.AddContent(74, result.success ? "✓ Connected" : "✗ " + result.message);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(75, "\n");

                // Only the row whose key equals validatingKey is disabled and labelled
                // "Validating...". When no validation is running, validatingKey is null and
                // matches no row.
                var isValidating = validatingKey == ds.DataSourceKey;
                builder.OpenElement(76, "td");
                builder.OpenElement(77, "button");
                builder.AddAttribute(78, "class", "admin-btn-small");
                builder.AddAttribute(79, "data-tooltip", TooltipTextSvc.Get("DS_ValidateDataSource"));
                // Passes the listed record itself, not a form copy, so validation tests what is
                // saved, including its stored password hash.
                builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ValidateDataSource(ds)));
                builder.AddAttribute(81, "disabled", isValidating);
                builder.AddContent(82, isValidating ? "Validating..." : "Validate");
                builder.CloseElement();
                builder.AddMarkupContent(83, "\n");
                builder.OpenElement(84, "button");
                builder.AddAttribute(85, "class", "admin-btn-small");
                builder.AddAttribute(86, "data-tooltip", TooltipTextSvc.Get("DS_EditDataSource"));
                builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditDataSource(ds)));
                builder.AddContent(88, "Edit");
                builder.CloseElement();
                builder.AddMarkupContent(89, "\n");
                builder.OpenElement(90, "button");
                builder.AddAttribute(91, "class", "admin-btn-small admin-btn-danger");
                builder.AddAttribute(92, "data-tooltip", TooltipTextSvc.Get("DS_DeleteDataSource"));
                builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteDataSource(ds)));
                builder.AddContent(94, "Delete");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        if (showForm)
        {
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "admin-modal-backdrop");
            builder.OpenElement(97, "div");
            builder.AddAttribute(98, "class", "admin-modal");
            builder.OpenElement(99, "h3");
            // A key of 0 means AddNew created the working copy; any other key came from
            // EditDataSource.
            builder.AddContent(100, editingDataSource.DataSourceKey == 0 ? "Add Data Source" : "Edit Data Source");
            builder.CloseElement();

            if (!string.IsNullOrEmpty(formError))
            {
                builder.OpenElement(101, "div");
                builder.AddAttribute(102, "class", "login-error");
                builder.AddContent(103, formError);
                builder.CloseElement();
            }

            // testResult is cleared at the start of each test, so this block shows only the
            // outcome of the latest attempt.
            if (!string.IsNullOrEmpty(testResult))
            {
                builder.OpenElement(104, "div");
                builder.AddAttribute(105, "class", testSuccess ? "form-success" : "login-error");
                builder.AddContent(106, testResult);
                builder.CloseElement();
            }

            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "login-field");
            builder.AddMarkupContent(109, "<label>Name</label>\n");
            builder.OpenElement(110, "input");
            builder.AddAttribute(111, "type", "text");
            builder.AddAttribute(112, "placeholder", "e.g. Production CYROVIK");
            builder.AddAttribute(113, "value", BindConverter.FormatValue(editingDataSource.Name));
            // The binder fires on the change event, so the record updates when the field loses
            // focus rather than on each keystroke. SetUpdatesAttributeName tells the renderer that
            // the browser itself changes the value attribute.
            builder.AddAttribute(114, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingDataSource.Name = value, editingDataSource.Name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(115, "\n\n");

            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "login-field");
            builder.AddMarkupContent(118, "<label>Database Provider</label>\n");
            builder.OpenElement(119, "select");
            // Changing the provider re-renders the form with that provider's fields. ServerName,
            // DatabaseName and Port are the same record fields in every branch, so their values
            // carry over when switching.
            builder.AddAttribute(120, "value", BindConverter.FormatValue(editingDataSource.ProviderType));
            builder.AddAttribute(121, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingDataSource.ProviderType = value, editingDataSource.ProviderType));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(122, "option");
            builder.AddAttribute(123, "value", "SqlServer");
            builder.AddContent(124, "SQL Server");
            builder.CloseElement();
            builder.AddMarkupContent(125, "\n");
            builder.OpenElement(126, "option");
            builder.AddAttribute(127, "value", "Oracle");
            builder.AddContent(128, "Oracle");
            builder.CloseElement();
            builder.AddMarkupContent(129, "\n");
            builder.OpenElement(130, "option");
            builder.AddAttribute(131, "value", "PostgreSQL");
            builder.AddContent(132, "PostgreSQL");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Oracle branch: the host goes into ServerName, the service name into DatabaseName,
            // and the port is bound through oraclePort.
            if (editingDataSource.ProviderType == "Oracle")
            {
                builder.OpenElement(133, "div");
                builder.AddAttribute(134, "class", "login-field");
                builder.AddMarkupContent(135, "<label>Host</label>\n");
                builder.OpenElement(136, "input");
                builder.AddAttribute(137, "type", "text");
                builder.AddAttribute(138, "placeholder", "e.g. 10.0.2.15");
                builder.AddAttribute(139, "value", BindConverter.FormatValue(editingDataSource.ServerName));
                builder.AddAttribute(140, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingDataSource.ServerName = value, editingDataSource.ServerName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(141, "div");
                builder.AddAttribute(142, "class", "login-field");
                builder.AddMarkupContent(143, "<label>Port</label>\n");
                builder.OpenElement(144, "input");
                builder.AddAttribute(145, "type", "number");
                builder.AddAttribute(146, "placeholder", "1521");
                // Invariant culture keeps the number's text free of locale-specific group
                // separators, both when shown and when parsed back.
                builder.AddAttribute(147, "value", BindConverter.FormatValue(oraclePort, CultureInfo.InvariantCulture));
                // The field shows 1521 while Port is null, but Port stays null until the user
                // changes the field. BuildTestOracleConnectionString then falls back to the same
                // 1521.
                builder.AddAttribute(148, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => oraclePort = value, oraclePort, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(149, "div");
                builder.AddAttribute(150, "class", "login-field");
                builder.AddMarkupContent(151, "<label>Service Name</label>\n");
                builder.OpenElement(152, "input");
                builder.AddAttribute(153, "type", "text");
                builder.AddAttribute(154, "placeholder", "e.g. XEPDB1");
                builder.AddAttribute(155, "value", BindConverter.FormatValue(editingDataSource.DatabaseName));
                builder.AddAttribute(156, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingDataSource.DatabaseName = value, editingDataSource.DatabaseName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (editingDataSource.ProviderType == "PostgreSQL")
            {
                builder.OpenElement(157, "div");
                builder.AddAttribute(158, "class", "login-field");
                builder.AddMarkupContent(159, "<label>Host</label>\n");
                builder.OpenElement(160, "input");
                builder.AddAttribute(161, "type", "text");
                builder.AddAttribute(162, "placeholder", "e.g. localhost");
                builder.AddAttribute(163, "value", BindConverter.FormatValue(editingDataSource.ServerName));
                builder.AddAttribute(164, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingDataSource.ServerName = value, editingDataSource.ServerName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(165, "div");
                builder.AddAttribute(166, "class", "login-field");
                builder.AddMarkupContent(167, "<label>Port</label>\n");
                builder.OpenElement(168, "input");
                builder.AddAttribute(169, "type", "number");
                builder.AddAttribute(170, "placeholder", "5432");
                builder.AddAttribute(171, "value", BindConverter.FormatValue(pgPort, CultureInfo.InvariantCulture));
                builder.AddAttribute(172, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => pgPort = value, pgPort, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(173, "div");
                builder.AddAttribute(174, "class", "login-field");
                builder.AddMarkupContent(175, "<label>Database Name</label>\n");
                builder.OpenElement(176, "input");
                builder.AddAttribute(177, "type", "text");
                builder.AddAttribute(178, "placeholder", "e.g. mydb");
                builder.AddAttribute(179, "value", BindConverter.FormatValue(editingDataSource.DatabaseName));
                builder.AddAttribute(180, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingDataSource.DatabaseName = value, editingDataSource.DatabaseName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(181, "div");
                builder.AddAttribute(182, "class", "login-field");
                builder.AddMarkupContent(183, "<label>Server Name</label>\n");
                builder.OpenElement(184, "input");
                builder.AddAttribute(185, "type", "text");
                builder.AddAttribute(186, "placeholder", "e.g. localhost or SERVER\\INSTANCE");
                builder.AddAttribute(187, "value", BindConverter.FormatValue(editingDataSource.ServerName));
                builder.AddAttribute(188, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingDataSource.ServerName = value, editingDataSource.ServerName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(189, "div");
                builder.AddAttribute(190, "class", "login-field");
                builder.AddMarkupContent(191, "<label>Database Name</label>\n");
                builder.OpenElement(192, "input");
                builder.AddAttribute(193, "type", "text");
                builder.AddAttribute(194, "placeholder", "e.g. CYROVIK");
                builder.AddAttribute(195, "value", BindConverter.FormatValue(editingDataSource.DatabaseName));
                builder.AddAttribute(196, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingDataSource.DatabaseName = value, editingDataSource.DatabaseName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(197, "div");
                builder.AddAttribute(198, "class", "login-field");
                builder.AddMarkupContent(199, "<label>Authentication</label>\n");
                builder.OpenElement(200, "select");
                // Bound through the string property useWindowsAuth, which maps the select's "true"
                // and "false" values onto the record's boolean.
                builder.AddAttribute(201, "value", BindConverter.FormatValue(useWindowsAuth));
                builder.AddAttribute(202, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => useWindowsAuth = value, useWindowsAuth));
                builder.SetUpdatesAttributeName("value");
                // On a host that is not Windows, only the SQL Server Authentication option is
                // rendered. An existing record whose UseWindowsAuth is true then has the value
                // "true" with no matching option, and the warning below is shown.
                if (!IsLinux)
                {
                    builder.OpenElement(203, "option");
                    builder.AddAttribute(204, "value", "true");
                    builder.AddContent(205, "Windows Authentication");
                    builder.CloseElement();
                }
                builder.OpenElement(206, "option");
                builder.AddAttribute(207, "value", "false");
                builder.AddContent(208, "SQL Server Authentication");
                builder.CloseElement();
                builder.CloseElement();
                // Reads the record's flag, so the warning stays visible until the select is
                // changed to SQL authentication.
                if (IsLinux && editingDataSource.UseWindowsAuth)
                {
                    builder.AddMarkupContent(209,
                        "<p class=\"admin-warning\" style=\"margin-top:0.4rem;\">\n" +
                        "⚠\uFE0F This data source uses Windows Authentication, which is not supported on Linux.\n" +
                        "Switch to SQL Server Authentication and re-enter the password.\n" +
                        "</p>");
                }
                builder.CloseElement();
            }

            // Credentials are shown for Oracle, for PostgreSQL, and for SQL Server with SQL
            // authentication. TestConnection and SaveDataSource repeat this same condition, so all
            // three must change together.
            if (editingDataSource.ProviderType is "Oracle" or "PostgreSQL" || !editingDataSource.UseWindowsAuth)
            {
                builder.OpenElement(210, "div");
                builder.AddAttribute(211, "class", "login-field");
                builder.AddMarkupContent(212, "<label>Username</label>\n");
                builder.OpenElement(213, "input");
                builder.AddAttribute(214, "type", "text");
                builder.AddAttribute(215, "placeholder",
                    editingDataSource.ProviderType == "Oracle" ? "Oracle username"
                    : editingDataSource.ProviderType == "PostgreSQL" ? "PostgreSQL username"
                    : "SQL username");
                builder.AddAttribute(216, "value", BindConverter.FormatValue(editingDataSource.Username));
                builder.AddAttribute(217, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingDataSource.Username = value, editingDataSource.Username));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(218, "div");
                builder.AddAttribute(219, "class", "login-field");
                builder.AddMarkupContent(220, "<label>Password</label>\n");
                builder.OpenElement(221, "input");
                builder.AddAttribute(222, "type", "password");
                // A new record needs a password. On an edit, a blank box leaves the stored
                // PasswordHash in place.
                builder.AddAttribute(223, "placeholder", editingDataSource.DataSourceKey == 0 ? "Password" : "Leave blank to keep existing password");
                // The typed password is bound back into the input, so it survives re-renders while
                // the form stays open.
                builder.AddAttribute(224, "value", BindConverter.FormatValue(sqlPassword));
                builder.AddAttribute(225, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => sqlPassword = value, sqlPassword));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(226, "div");
            builder.AddAttribute(227, "class", "admin-modal-actions");
            builder.OpenElement(228, "button");
            builder.AddAttribute(229, "class", "admin-btn-secondary");
            builder.AddAttribute(230, "data-tooltip", TooltipTextSvc.Get("DS_TestConnection"));
            builder.AddAttribute(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestConnection));
            // Disabled while a test is running, so a second click cannot start an overlapping
            // connection attempt.
            builder.AddAttribute(232, "disabled", isTesting);
            builder.AddContent(233, isTesting ? "Testing..." : "Test Connection");
            builder.CloseElement();
            builder.AddMarkupContent(234, "\n");
            builder.OpenElement(235, "button");
            builder.AddAttribute(236, "class", "admin-btn");
            builder.AddAttribute(237, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveDataSource));
            // isSaving is set in SaveDataSource once validation passes and cleared on success or
            // on a failed save.
            builder.AddAttribute(238, "disabled", isSaving);
            builder.AddContent(239, isSaving ? "Saving..." : "Save");
            builder.CloseElement();
            builder.AddMarkupContent(240, "\n");
            builder.OpenElement(241, "button");
            builder.AddAttribute(242, "class", "admin-btn-secondary");
            builder.AddAttribute(243, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelForm));
            builder.AddContent(244, "Cancel");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // Delete confirmation modal. It shows the name of the record picked by DeleteDataSource.
        if (showDeleteConfirm)
        {
            builder.OpenElement(245, "div");
            builder.AddAttribute(246, "class", "admin-modal-backdrop");
            builder.OpenElement(247, "div");
            builder.AddAttribute(248, "class", "admin-modal");
            builder.AddMarkupContent(249, "<h3>Confirm Delete</h3>\n");
            builder.OpenElement(250, "p");
            builder.AddContent(251, "Are you sure you want to delete ");
            builder.OpenElement(252, "strong");
            // Null-conditional, so nothing is printed for the name if no record has been picked.
            builder.AddContent(253, deletingDataSource?.Name);
            builder.CloseElement();
            builder.AddContent(254, "?");
            builder.CloseElement();
            builder.AddMarkupContent(255, "\n");
            builder.AddMarkupContent(256, "<p class=\"admin-warning\">This may affect templates that use this data source.</p>\n");
            builder.OpenElement(257, "div");
            builder.AddAttribute(258, "class", "admin-modal-actions");
            builder.OpenElement(259, "button");
            builder.AddAttribute(260, "class", "admin-btn admin-btn-danger");
            builder.AddAttribute(261, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
            builder.AddContent(262, "Delete");
            builder.CloseElement();
            builder.AddMarkupContent(263, "\n");
            builder.OpenElement(264, "button");
            builder.AddAttribute(265, "class", "admin-btn-secondary");
            // Cancel only hides the modal. deletingDataSource stays set until the next Delete
            // click replaces it.
            builder.AddAttribute(266, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showDeleteConfirm = false));
            builder.AddContent(267, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Tooltip text is loaded before the list, so the first render after isLoading clears already
    /// has the tooltip text it needs.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await TooltipTextSvc.EnsureLoadedAsync();
        dataSources = await ConfigService.GetDataSourcesAsync();
        isLoading = false;
    }

    /// <summary>
    /// A new record defaults to SQL Server, with Windows authentication selected only on a Windows
    /// host, matching the options the select renders there. It also clears the password, the error
    /// and any earlier test result.
    /// </summary>
    private void AddNew()
    {
        editingDataSource = new ConfigDataSource
        {
            ProviderType = "SqlServer",
            UseWindowsAuth = !IsLinux
        };
        sqlPassword = "";
        formError = "";
        testResult = "";
        showForm = true;
    }

    /// <summary>
    /// Copies the row into a new object so form edits do not touch the listed record until Save
    /// succeeds; Cancel simply drops the copy. PasswordHash is copied so that testing and saving
    /// with a blank password box can fall back to it.
    /// </summary>
    private void EditDataSource(ConfigDataSource ds)
    {
        editingDataSource = new ConfigDataSource
        {
            DataSourceKey = ds.DataSourceKey,
            Name = ds.Name,
            ProviderType = ds.ProviderType,
            ServerName = ds.ServerName,
            Port = ds.Port,
            DatabaseName = ds.DatabaseName,
            UseWindowsAuth = ds.UseWindowsAuth,
            Username = ds.Username,
            PasswordHash = ds.PasswordHash,
            CreatedByUserKey = ds.CreatedByUserKey,
            CreatedDate = ds.CreatedDate
        };

        sqlPassword = "";
        formError = "";
        testResult = "";
        showForm = true;
    }

    /// <summary>
    /// Record waiting for confirmation in the delete modal. It is set by DeleteDataSource and read
    /// by ConfirmDelete.
    /// </summary>
    private ConfigDataSource? deletingDataSource;

    /// <summary>
    /// Clears the row's previous result and forces a render in the validating state before the
    /// connection attempt. Opening the connection through the factory counts as success, any
    /// exception's message is stored as the failure, and the finally block clears validatingKey and
    /// renders again either way.
    /// </summary>
    private async Task ValidateDataSource(ConfigDataSource ds)
    {
        validatingKey = ds.DataSourceKey;
        validationResults.Remove(ds.DataSourceKey);
        StateHasChanged();

        try
        {
            // await using disposes the connection at the end of the try block, so it is opened
            // only to prove it works.
            await using var conn = await ConnectionFactory.CreateConnectionAsync(ds);
            validationResults[ds.DataSourceKey] = (true, "Connected");
        }
        catch (Exception ex)
        {
            validationResults[ds.DataSourceKey] = (false, ex.Message);
        }
        finally
        {
            validatingKey = null;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Only opens the confirmation modal; nothing is deleted until ConfirmDelete runs.
    /// </summary>
    private void DeleteDataSource(ConfigDataSource ds)
    {
        deletingDataSource = ds;
        showDeleteConfirm = true;
    }

    /// <summary>
    /// DeleteDataSourceAsync returns null on success or an error message. On error, the modal
    /// closes and the message appears above the table, since the form is closed. On success, the
    /// deletion is audited and the list is reloaded.
    /// </summary>
    private async Task ConfirmDelete()
    {
        if (deletingDataSource != null)
        {
            var error = await ConfigService.DeleteDataSourceAsync(deletingDataSource.DataSourceKey);

            if (error != null)
            {
                showDeleteConfirm = false;
                formError = error;
                return;
            }

            // Falls back to "unknown" when there is no current user, so the audit entry is still
            // written.
            var username = AuthState.CurrentUser?.Username ?? "unknown";
            AuditService.Log("DATASOURCE_DELETED", username,
                $"{deletingDataSource.Name} ({deletingDataSource.ServerName}/{deletingDataSource.DatabaseName})");

            dataSources = await ConfigService.GetDataSourcesAsync();
        }

        showDeleteConfirm = false;
    }

    /// <summary>
    /// Checks run in order: server and database, then username, then password, and the first
    /// failure sets formError and returns before any connection is tried. After that, the flags are
    /// set, the page re-renders, and a connection of the chosen provider's type is opened straight
    /// from the form values.
    /// </summary>
    private async Task TestConnection()
    {
        if (string.IsNullOrWhiteSpace(editingDataSource.ServerName) ||
            string.IsNullOrWhiteSpace(editingDataSource.DatabaseName))
        {
            // Oracle and PostgreSQL are worded as "host"; SQL Server is worded as "server".
            var isNetworkDb = editingDataSource.ProviderType is "Oracle" or "PostgreSQL";
            formError = isNetworkDb
                ? "Please enter host and database name before testing."
                : "Please enter server and database name before testing.";
            return;
        }

        // A username is required under the same condition that shows the Username field. SQL
        // Server with Windows authentication needs none.
        if (string.IsNullOrWhiteSpace(editingDataSource.Username) &&
            (editingDataSource.ProviderType is "Oracle" or "PostgreSQL" || !editingDataSource.UseWindowsAuth))
        {
            formError = "Please enter a username before testing.";
            return;
        }

        // A password counts as present if one is typed or if the record already has a
        // PasswordHash. For example, editing a saved record with the box left blank passes this
        // check, and the builder decrypts the stored hash.
        if ((editingDataSource.ProviderType is "Oracle" or "PostgreSQL" || !editingDataSource.UseWindowsAuth) &&
            string.IsNullOrWhiteSpace(sqlPassword) &&
            string.IsNullOrEmpty(editingDataSource.PasswordHash))
        {
            formError = "Please enter a password before testing.";
            return;
        }

        isTesting = true;
        testResult = "";
        formError = "";
        // Forces a render so the button shows "Testing..." and is disabled while the connection
        // opens.
        StateHasChanged();

        try
        {
            if (editingDataSource.ProviderType == "Oracle")
            {
                var connectionString = BuildTestOracleConnectionString();
                // using var disposes the connection at the end of this block, closing it right
                // after a successful open.
                using var conn = new Oracle.ManagedDataAccess.Client.OracleConnection(connectionString);
                await conn.OpenAsync();
                testResult = "✓ Connection successful!";
            }
            else if (editingDataSource.ProviderType == "PostgreSQL")
            {
                var connectionString = BuildTestPostgresConnectionString();
                using var conn = new NpgsqlConnection(connectionString);
                await conn.OpenAsync();
                testResult = "✓ Connection successful!";
            }
            else
            {
                var connectionString = BuildTestSqlServerConnectionString();
                using var conn = new Microsoft.Data.SqlClient.SqlConnection(connectionString);
                await conn.OpenAsync();
                testResult = "✓ Connection successful!";
            }
            // Reached only when OpenAsync did not throw in whichever branch ran.
            testSuccess = true;
        }
        catch (Exception ex)
        {
            // Any exception, including a failure to decrypt the stored password, ends up here as
            // the message shown in the form.
            testResult = $"Connection failed: {ex.Message}";
            testSuccess = false;
        }
        finally
        {
            isTesting = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Checks required fields in order: name, server or host, database or service name, then
    /// credentials. Only a new record must have a typed password; an edit with a blank box keeps
    /// its existing hash.
    /// </summary>
    private async Task SaveDataSource()
    {
        if (string.IsNullOrWhiteSpace(editingDataSource.Name))
        {
            formError = "Please enter a name for this data source.";
            return;
        }

        if (string.IsNullOrWhiteSpace(editingDataSource.ServerName))
        {
            var isNetworkDb = editingDataSource.ProviderType is "Oracle" or "PostgreSQL";
            formError = isNetworkDb ? "Please enter a host." : "Please enter a server name.";
            return;
        }

        if (string.IsNullOrWhiteSpace(editingDataSource.DatabaseName))
        {
            // Only Oracle calls the DatabaseName field a service name; the other providers call it
            // a database name.
            formError = editingDataSource.ProviderType == "Oracle"
                ? "Please enter a service name."
                : "Please enter a database name.";
            return;
        }

        if ((editingDataSource.ProviderType is "Oracle" or "PostgreSQL" || !editingDataSource.UseWindowsAuth))
        {
            if (string.IsNullOrWhiteSpace(editingDataSource.Username))
            {
                formError = "Please enter a username.";
                return;
            }
            if (editingDataSource.DataSourceKey == 0 && string.IsNullOrWhiteSpace(sqlPassword))
            {
                formError = "Please enter a password.";
                return;
            }
        }

        // Forces the flag off for Oracle and PostgreSQL, so a value selected earlier under SQL
        // Server is not saved with these providers.
        if (editingDataSource.ProviderType is "Oracle" or "PostgreSQL")
        {
            editingDataSource.UseWindowsAuth = false;
        }

        var currentUser = AuthState.CurrentUser;
        // Checked before isSaving is set, so this early return never leaves the Save button
        // disabled.
        if (currentUser == null) { formError = "Session expired — please log in again."; return; }

        isSaving = true;
        formError = "";

        // Only new records are stamped with a creator and creation time. Edits keep the values
        // copied in EditDataSource.
        if (editingDataSource.DataSourceKey == 0)
        {
            editingDataSource.CreatedByUserKey = currentUser.UserKey;
            editingDataSource.CreatedDate = DateTime.Now;
        }

        // Re-encrypts only when a password was typed; otherwise PasswordHash keeps its copied
        // value. SQL Server records using Windows authentication skip this step and keep any hash
        // they already had.
        if ((editingDataSource.ProviderType is "Oracle" or "PostgreSQL") || !editingDataSource.UseWindowsAuth)
        {
            if (!string.IsNullOrWhiteSpace(sqlPassword))
            {
                editingDataSource.PasswordHash = Encryption.Encrypt(sqlPassword);
            }
        }

        // Captured before SaveDataSourceAsync runs, so the audit action depends on the key as it
        // stood when Save was clicked.
        var isNew = editingDataSource.DataSourceKey == 0;
        // If the save throws, the error is shown in the form, isSaving is cleared and the form
        // stays open.
        try
        {
            await ConfigService.SaveDataSourceAsync(editingDataSource);
            // Reloads the table from the service so it shows what was actually stored.
            dataSources = await ConfigService.GetDataSourcesAsync();
        }
        catch (Exception ex)
        {
            formError = $"Save failed: {ex.Message}";
            isSaving = false;
            return;
        }

        // Written only after a successful save, because a failed save returns from the catch block
        // first.
        AuditService.Log(isNew ? "DATASOURCE_CREATED" : "DATASOURCE_MODIFIED", currentUser.Username,
            $"{editingDataSource.Name} ({editingDataSource.ProviderType}: {editingDataSource.ServerName}/{editingDataSource.DatabaseName})");

        isSaving = false;
        // Closing the form is the last step. formError was already cleared, so nothing lingers
        // above the table.
        showForm = false;
    }

    /// <summary>
    /// Windows authentication produces a trusted connection with no credentials. Otherwise a typed
    /// password takes priority over the decrypted stored one, giving for example
    /// "Server=db1;Database=Sales;User Id=app;Password=…;TrustServerCertificate=True;".
    /// </summary>
    private string BuildTestSqlServerConnectionString()
    {
        if (editingDataSource.UseWindowsAuth)
        {
            return $"Server={editingDataSource.ServerName};Database={editingDataSource.DatabaseName};" +
                   "Trusted_Connection=True;TrustServerCertificate=True;";
        }
        else
        {
            var password = !string.IsNullOrWhiteSpace(sqlPassword)
                ? sqlPassword
                : Encryption.Decrypt(editingDataSource.PasswordHash);
            return $"Server={editingDataSource.ServerName};Database={editingDataSource.DatabaseName};" +
                   $"User Id={editingDataSource.Username};Password={password};TrustServerCertificate=True;";
        }
    }

    private string BuildTestOracleConnectionString()
    {
        var password = !string.IsNullOrWhiteSpace(sqlPassword)
            ? sqlPassword
            : Encryption.Decrypt(editingDataSource.PasswordHash);
        var port = editingDataSource.Port ?? 1521;
        return $"Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)" +
               $"(HOST={editingDataSource.ServerName})(PORT={port}))" +
               $"(CONNECT_DATA=(SERVICE_NAME={editingDataSource.DatabaseName})));" +
               $"User Id={editingDataSource.Username};Password={password};";
    }

    /// <summary>
    /// Uses NpgsqlConnectionStringBuilder to assemble the string from its parts rather than
    /// concatenating them. Port falls back to 5432, as in the pgPort field.
    /// </summary>
    private string BuildTestPostgresConnectionString()
    {
        var password = !string.IsNullOrWhiteSpace(sqlPassword)
            ? sqlPassword
            : Encryption.Decrypt(editingDataSource.PasswordHash);
        var port = editingDataSource.Port ?? 5432;
        var connStr = new NpgsqlConnectionStringBuilder
        {
            Host = editingDataSource.ServerName,
            Port = port,
            Database = editingDataSource.DatabaseName,
            Username = editingDataSource.Username,
            Password = password
        };
        return connStr.ConnectionString;
    }

    /// <summary>
    /// Hides the form and clears its messages. editingDataSource and sqlPassword stay as they are
    /// until the next AddNew or EditDataSource resets them.
    /// </summary>
    private void CancelForm()
    {
        showForm = false;
        formError = "";
        testResult = "";
    }

    /// <summary>
    /// Leaves for the admin landing route; no unsaved form state is kept.
    /// </summary>
    private void GoBack()
    {
        Navigation.NavigateTo("/admin");
    }

    /// <summary>
    /// Any unrecognised provider string, null included, falls through to "SQL Server", the same
    /// default the form and TestConnection apply.
    /// </summary>
    private static string ProviderDisplayName(string providerType) =>
        providerType switch
        {
            "Oracle" => "Oracle",
            "PostgreSQL" => "PostgreSQL",
            _ => "SQL Server"
        };

    /// <summary>
    /// Returns a fragment rather than rendering at once, so it can be passed to AddContent. An
    /// empty or missing tooltip text renders nothing at all.
    /// </summary>
    private RenderFragment InfoIcon(string key) => builder =>
    {
        var text = TooltipTextSvc.Get(key);
        if (string.IsNullOrEmpty(text)) return;
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "admin-th-info");
        builder.AddAttribute(2, "data-info", text);
        builder.AddContent(3, "ⓘ");
        builder.CloseElement();
    };

    /// <summary>
    /// True on any host that is not Windows, macOS included, not only on Linux.
    /// </summary>
    private bool IsLinux => !OperatingSystem.IsWindows();

    // Bound to the <select> for Windows/SQL auth mode
    // Windows auth is only valid for SQL Server
    private string useWindowsAuth
    {
        // Any value other than exactly "true" sets the flag to false.
        get => editingDataSource.UseWindowsAuth ? "true" : "false";
        set => editingDataSource.UseWindowsAuth = value == "true";
    }

    // Helper properties for network database ports with defaults
    private int oraclePort
    {
        // oraclePort and pgPort both read and write the same Port field. For example, if 1521 is
        // typed under Oracle and the provider is then switched to PostgreSQL, the form shows 1521
        // rather than 5432.
        get => editingDataSource.Port ?? 1521;
        set => editingDataSource.Port = value;
    }

    private int pgPort
    {
        get => editingDataSource.Port ?? 5432;
        set => editingDataSource.Port = value;
    }

    /// <summary>
    /// Results keyed by DataSourceKey. Entries last for the component's lifetime, so they survive
    /// list reloads after saves and deletes.
    /// </summary>
    private Dictionary<int, (bool success, string message)> validationResults = new();
    /// <summary>
    /// Key of the row currently being validated, or null when no validation is running.
    /// </summary>
    private int? validatingKey;
}
