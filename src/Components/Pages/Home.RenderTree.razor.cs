/*
 * Builds the whole dashboard page as a Blazor render tree in one pass over the component's fields:
 * a breadcrumb toolbar, two collapsible filter panels, then a data view, any error or detail
 * message, and a shared alert popup. The view is chosen from isManhattan and listView: the
 * Manhattan grid goes to a child component through parameters and delegates, while the list table
 * and the tile grid are drawn here row by row. Each button, link and input calls back into handler
 * methods on this Home instance through EventCallback, so a click changes component state and the
 * next render reads it again. Alert dots store element references in alertDotRefs while rendering,
 * and their hover handlers read them to anchor the popup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages;

public partial class Home : ComponentBase, IDisposable
{
    /// <summary>
    /// Renders top to bottom in a fixed order: page title, toolbar, indicator panel, filter panel,
    /// then the loading, missing-template or main content branch, and finally the alert popup. The
    /// first integer of each builder call is the sequence number that Blazor's diff uses to match
    /// frames between renders. A given frame keeps its number on every render, including repeats
    /// inside loops, so new markup needs fresh numbers of its own, and reusing a number for a
    /// different element would make the diff pair unrelated frames.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Sets the browser tab title through the PageTitle component; the text is a fixed string
        // and does not change with the level or template.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddContent(2, "Visual Dashboard");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\r\n\r\n");
        // Opens the toolbar row. The left half holds the Expand All button, the template picker,
        // the current level name and the drill path; the right half holds the size slider and the
        // panel toggles. Both halves are closed further down, so any element added between them
        // must keep the open and close calls balanced.
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "breadcrumb-bar");
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "breadcrumb-left");

        // Expand All applies only to the Manhattan view, only while it is not already active, and
        // only when a level exists below the current one. With three levels and currentLevelIndex
        // 2 the test 2 < 2 fails and no button appears, because the bottom level has no children
        // to expand.
        if (isManhattan && !_expandAllActive && currentLevelIndex < levels.Count - 1)
        {
            // When the precomputed child total exceeds ExpandAllChildLimit, the button is still
            // drawn so the user can see it, but it is disabled and carries no click handler. The
            // title text reports both numbers, so the user learns why it cannot be pressed.
            if (_totalChildCount > ExpandAllChildLimit)
            {
                __builder.OpenElement(8, "button");
                __builder.AddAttribute(9, "class", "toolbar-btn breadcrumb-expand-btn");
                // An attribute added with no value renders as a bare boolean attribute, so the
                // browser treats the button as disabled.
                __builder.AddAttribute(10, "disabled");
                __builder.AddAttribute(11, "title", "Expand All unavailable — " + _totalChildCount + " children exceed the limit of " + ExpandAllChildLimit);
                __builder.AddMarkupContent(12, "\r\n                    ⤵ Expand All\r\n                ");
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(13, "button");
                __builder.AddAttribute(14, "class", "toolbar-btn breadcrumb-expand-btn");
                // The enabled variant binds ExpandAllChildren directly. Because the handler comes
                // from EventCallback.Factory bound to this component, the page re-renders after it
                // finishes and the outer condition then hides the button while _expandAllActive is
                // true.
                __builder.AddAttribute(15, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ExpandAllChildren));
                __builder.AddAttribute(16, "title", "Show all children of all visible tiles");
                __builder.AddMarkupContent(17, "\r\n                    ⤵ Expand All\r\n                ");
                __builder.CloseElement();
            }
        }

        // Template dropdown — shown only when there are multiple published templates
        if (TemplateState.PublishedTemplates.Count > 1)
        {
            // The picker's onchange hands the raw ChangeEventArgs to OnTemplateChanged, which
            // receives the chosen option's TemplateKey as its value.
            __builder.OpenElement(18, "select");
            __builder.AddAttribute(19, "class", "toolbar-select");
            __builder.AddAttribute(20, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, OnTemplateChanged));
            foreach (var t in TemplateState.PublishedTemplates)
            {
                __builder.OpenElement(21, "option");
                __builder.AddAttribute(22, "value", t.TemplateKey);
                // Blazor leaves a boolean attribute out of the markup when the value is false, so
                // only the option whose key equals the current template's key is marked selected.
                // When CurrentTemplate is null the comparison is against null, no option is
                // marked, and the browser shows the first one.
                __builder.AddAttribute(23, "selected", t.TemplateKey == TemplateState.CurrentTemplate?.TemplateKey);
                __builder.AddContent(24, t.Name);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\r\n            ");
            // The vertical-bar separator is emitted only inside this block, so it appears only
            // when the picker is shown and never sits next to nothing.
            __builder.AddMarkupContent(26, "<span class=\"breadcrumb-separator\">|</span>");
        }

        // Shows the current level's name, and repeats it in the title attribute so the full text
        // is available on hover even when the styled span is narrow.
        __builder.OpenElement(27, "span");
        __builder.AddAttribute(28, "class", "breadcrumb-current-level");
        __builder.AddAttribute(29, "title", currentLevelName);
        __builder.AddContent(30, currentLevelName);
        __builder.CloseElement();

        // Breadcrumb bar for drill-in path
        if (breadcrumbRows.Any() && levels.Any())
        {
            // The root link is drawn only when a drill path exists and at least one level is
            // loaded; the levels check protects the levels[0] lookup below from an empty list.
            __builder.OpenElement(31, "span");
            __builder.AddAttribute(32, "class", "breadcrumb-link");
            __builder.AddAttribute(33, "role", "button");
            __builder.AddAttribute(34, "tabindex", "0");
            // GoToLevel(0, null) returns to the top level with no parent row. The keyboard handler
            // wraps the same call in OnActivateKey, which decides which keys count as activation,
            // so clicking and the keyboard reach the same navigation.
            __builder.AddAttribute(35, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => GoToLevel(0, null)));
            __builder.AddAttribute(36, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (e) => OnActivateKey(e, () => GoToLevel(0, null))));
            __builder.AddContent(37, levels[0].Level.DisplayName);
            __builder.CloseElement();
        }
        // Each breadcrumb row is the record that was drilled into at that depth, and index i pairs
        // with levels[i], whose tile fields supply the label. With two rows the output is: root
        // link, then row 0 as a link that calls GoToLevel(1, row0), then row 1 as plain text
        // because it is the deepest one.
        for (var bcIdx = 0; bcIdx < breadcrumbRows.Count; bcIdx++)
        {
            // Skips rows that have no matching level, so a drill path longer than the level list
            // cannot index past the end of levels.
            if (bcIdx >= levels.Count) continue;
            var bcBreadcrumbRow = breadcrumbRows[bcIdx];
            // C# shares one for-loop variable across all iterations. Lambdas that captured bcIdx
            // directly would all see its final value, equal to breadcrumbRows.Count, when clicked
            // later. These per-iteration copies fix the index and row at the moment each link is
            // built.
            var bcLevelIdx = bcIdx;
            var bcCapturedIdx = bcIdx;
            var bcCapturedRow = bcBreadcrumbRow;
            var bcLevel = levels[bcLevelIdx];
            // Joins the display values of title fields 1 and 2 with a space, dropping missing
            // fields and empty values. For example "Smith" and "" gives "Smith", while "Smith" and
            // "Jane" gives "Smith Jane".
            var bcLabel = string.Join(" ",
                new[] { bcLevel.TileFields.FirstOrDefault(f => f.IsTitleField1), bcLevel.TileFields.FirstOrDefault(f => f.IsTitleField2) }
                .Where(f => f != null).Select(f => bcBreadcrumbRow.GetDisplayString(f!))
                .Where(v => !string.IsNullOrEmpty(v)));
            // When neither title field gives any text, the label falls back to the level's first
            // tile field. It ends up empty only when the level has no tile fields or that field's
            // value is also empty.
            if (string.IsNullOrEmpty(bcLabel))
            {
                var bcField = bcLevel.TileFields.FirstOrDefault();
                bcLabel = bcField is not null ? bcBreadcrumbRow.GetDisplayString(bcField) : string.Empty;
            }

            // The chevron separator goes before every row, including the first, so it always
            // divides the root link or the previous crumb from this one.
            __builder.AddMarkupContent(38, "<span>›</span>");
            // Every row except the last is a link back to the level just below it; the last row is
            // the level being shown now, so it renders as plain, non-interactive text.
            if (bcCapturedIdx < breadcrumbRows.Count - 1)
            {
                __builder.OpenElement(39, "span");
                __builder.AddAttribute(40, "class", "breadcrumb-link");
                __builder.AddAttribute(41, "role", "button");
                __builder.AddAttribute(42, "tabindex", "0");
                // GoToLevel receives bcCapturedIdx + 1 because clicking the crumb for a row should
                // show that row's children, which live one level below where the row itself was
                // picked.
                __builder.AddAttribute(43, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => GoToLevel(bcCapturedIdx + 1, bcCapturedRow)));
                __builder.AddAttribute(44, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (e) => OnActivateKey(e, () => GoToLevel(bcCapturedIdx + 1, bcCapturedRow))));
                __builder.AddContent(45, bcLabel);
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(46, "span");
                __builder.AddContent(47, bcLabel);
                __builder.CloseElement();
            }
        }
        // Closes breadcrumb-left before the right-hand controls begin.
        __builder.CloseElement();
        __builder.AddMarkupContent(48, "\r\n    ");
        __builder.OpenElement(49, "div");
        __builder.AddAttribute(50, "class", "breadcrumb-right");
        // The size slider serves both views with one element. In Manhattan mode it edits
        // _manhattanSize on a fixed 100 to 400 range; otherwise it edits _tileSize up to
        // _sliderMax. The minimum of 100 holds in both modes.
        __builder.OpenElement(51, "input");
        __builder.AddAttribute(52, "type", "range");
        __builder.AddAttribute(53, "min", "100");
        __builder.AddAttribute(54, "max", isManhattan ? 400 : _sliderMax);
        __builder.AddAttribute(55, "value", isManhattan ? _manhattanSize : _tileSize);
        // oninput, unlike onchange, fires on every step while the thumb is dragged, so
        // OnSliderInput gets each intermediate value and the view resizes live.
        __builder.AddAttribute(56, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, OnSliderInput));
        __builder.AddAttribute(57, "class", "breadcrumb-slider");
        __builder.CloseElement();

        // The Indicators toggle exists only when HasAnyIndicators reports something to filter on,
        // and the panel below uses the same check before it opens, so the panel cannot be open
        // with no button to close it.
        if (HasAnyIndicators())
        {
            __builder.OpenElement(58, "button");
            // Adds the active class while the indicator panel is open; otherwise an empty string
            // is appended, leaving only the base class and a trailing space.
            __builder.AddAttribute(59, "class", "toolbar-btn " + (showIndicatorPanel ? "toolbar-btn-active" : string.Empty));
            __builder.AddAttribute(60, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleIndicatorPanel));
            __builder.AddMarkupContent(61, "\r\n                ● Indicators\r\n");
            // The badge counts the selected indicator keys and is hidden at zero, so it shows only
            // while an indicator filter is in effect.
            if (indicatorKeyFilters.Count > 0)
            {
                __builder.OpenElement(62, "span");
                __builder.AddAttribute(63, "class", "filter-badge");
                __builder.AddContent(64, indicatorKeyFilters.Count);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }

        // The Filters toggle appears only when the current level defines filters, matching the
        // open condition of the filter panel below.
        if (currentLevelFilters.Any())
        {
            __builder.OpenElement(65, "button");
            __builder.AddAttribute(66, "class", "toolbar-btn " + (showFilterPanel ? "toolbar-btn-active" : string.Empty));
            __builder.AddAttribute(67, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleFilterPanel));
            __builder.AddMarkupContent(68, "\r\n                🔍 Filters\r\n");
            // The badge totals active filters across every level in levelActiveFilters, not just
            // the current one. For example, two filters on level 0 and one on level 1 show 3 while
            // viewing either level, which tells the user that filters from other levels still
            // apply.
            if (levelActiveFilters.Any(l => l.Value.Any()))
            {
                __builder.OpenElement(69, "span");
                __builder.AddAttribute(70, "class", "filter-badge");
                __builder.AddContent(71, levelActiveFilters.Sum(l => l.Value.Count));
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        // Closes breadcrumb-right, then the breadcrumb bar itself.
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(72, "\r\n\r\n");
        // The indicator panel is rendered on every pass and only gains filter-panel-open when the
        // toggle is on and indicators exist, so opening and closing changes a class rather than
        // adding or removing the element.
        __builder.OpenElement(73, "div");
        __builder.AddAttribute(74, "class", "filter-panel " + (showIndicatorPanel && HasAnyIndicators() ? "filter-panel-open" : string.Empty));
        __builder.OpenElement(75, "div");
        __builder.AddAttribute(76, "class", "filter-panel-inner");
        // GetDistinctIndicatorEntries yields key, color and display name tuples, which are
        // deconstructed straight into loop variables. Each entry becomes one toggle button.
        foreach ((int indKey, string indColor, string indDisplayName) in GetDistinctIndicatorEntries())
        {
            var capturedKey = indKey;
            var capturedColor = indColor;
            var capturedName = indDisplayName;
            // isOn is read once per entry while rendering, so the style and title reflect the
            // filter set as it was at render time. A click changes it through
            // OnIndicatorKeyToggled, and the next render redraws the button.
            var isOn = indicatorKeyFilters.Contains(capturedKey);
            __builder.OpenElement(77, "button");
            __builder.AddAttribute(78, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnIndicatorKeyToggled(capturedKey)));
            __builder.AddAttribute(79, "class", "ind-filter-btn");
            // A selected indicator gets a background made of its color string with "22" appended
            // and a border in its plain color; an unselected one has no background and a
            // transparent border, so only the color bar marks it.
            __builder.AddAttribute(80, "style", "background:" + (isOn ? capturedColor + "22" : "none") + "; border-color:" + (isOn ? capturedColor : "transparent") + ";");
            // The tooltip describes what a click will do: "Add X filter" when off and "Remove X
            // filter" when on.
            __builder.AddAttribute(81, "title", (isOn ? "Remove" : "Add") + " " + capturedName + " filter");
            __builder.OpenElement(82, "span");
            __builder.AddAttribute(83, "class", "ind-color-bar");
            // The small bar always shows the indicator's color, whether or not it is selected, so
            // the user can match it to the stripes on tiles and rows.
            __builder.AddAttribute(84, "style", "background-color:" + capturedColor + ";");
            __builder.CloseElement();
            __builder.AddMarkupContent(85, "\r\n                ");
            __builder.OpenElement(86, "span");
            __builder.AddAttribute(87, "class", "ind-filter-name");
            __builder.AddContent(88, capturedName);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The ALL/ANY switch appears only with two or more keys selected, because with a single
        // key both modes keep the same tiles. Its label shows the current mode and its title
        // explains what a click switches to.
        if (indicatorKeyFilters.Count > 1)
        {
            __builder.OpenElement(89, "button");
            __builder.AddAttribute(90, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleIndicatorMatchMode));
            __builder.AddAttribute(91, "class", "ind-match-btn");
            __builder.AddAttribute(92, "title", indicatorFilterMatchAll
                ? "Tiles must match ALL selected indicators — click to switch to ANY"
                : "Tiles must match ANY selected indicator — click to switch to ALL");
            __builder.AddContent(93, indicatorFilterMatchAll ? "ALL" : "ANY");
            __builder.CloseElement();
        }
        // Clear appears once any key is selected and hands off to ClearIndicatorKeyFilter, which
        // resets the selection.
        if (indicatorKeyFilters.Count > 0)
        {
            __builder.OpenElement(94, "button");
            __builder.AddAttribute(95, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ClearIndicatorKeyFilter));
            __builder.AddAttribute(96, "class", "ind-clear-btn");
            __builder.AddAttribute(97, "title", "Clear indicator filters");
            __builder.AddMarkupContent(98, "✕ Clear");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(99, "\r\n\r\n");
        __builder.OpenElement(100, "div");
        // Like the indicator panel, the filter panel is always rendered and only gets the open
        // class when toggled on and the current level has filters.
        __builder.AddAttribute(101, "class", "filter-panel " + (showFilterPanel && currentLevelFilters.Any() ? "filter-panel-open" : string.Empty));
        __builder.OpenElement(102, "div");
        __builder.AddAttribute(103, "class", "filter-panel-inner");
        // One labelled control per filter of the current level, chosen by the FilterType string. A
        // type that matches none of the branches renders just its label with no input.
        foreach (var filter in currentLevelFilters)
        {
            __builder.OpenElement(104, "div");
            __builder.AddAttribute(105, "class", "filter-item");
            __builder.OpenElement(106, "label");
            __builder.AddContent(107, filter.DisplayName);
            __builder.CloseElement();
            // The select's value comes from GetFilterValue, and each option also sets its own
            // selected flag from activeFilters. Both paths point at the same stored value, so the
            // displayed choice follows component state after a re-render.
            if (filter.FilterType == "Dropdown")
            {
                __builder.OpenElement(108, "select");
                __builder.AddAttribute(109, "value", GetFilterValue(filter.FilterKey));
                // A null event value becomes an empty string before OnFilterChanged runs, so
                // choosing "All" (whose value is empty) and a missing value reach the handler the
                // same way.
                __builder.AddAttribute(110, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnFilterChanged(filter, e.Value?.ToString() ?? string.Empty)));
                __builder.OpenElement(111, "option");
                // A value attribute with no argument renders as value="", which makes "All" the
                // option that submits an empty string.
                __builder.AddAttribute(112, "value");
                __builder.AddContent(113, "All");
                __builder.CloseElement();
                // Options come from dropdownValues keyed by FilterKey. When the key has no entry
                // yet, only "All" is offered instead of throwing.
                if (dropdownValues.TryGetValue(filter.FilterKey, out var options))
                {
                    foreach (var opt in options)
                    {
                        // An option is marked selected when an active filter exists for this key
                        // and its value, converted with ToString, equals the option text exactly;
                        // the comparison is ordinal and case-sensitive.
                        var isSelected = activeFilters.TryGetValue(filter.FilterKey, out var af) && af.Value?.ToString() == opt;
                        __builder.OpenElement(114, "option");
                        __builder.AddAttribute(115, "value", opt);
                        __builder.AddAttribute(116, "selected", isSelected);
                        __builder.AddContent(117, opt);
                        __builder.CloseElement();
                    }
                }
                __builder.CloseElement();
            }
            else if (filter.FilterType == "Text")
            {
                // The text box reads its value from GetFilterValue and reports through oninput, so
                // OnFilterTextInput runs on every keystroke rather than on blur.
                __builder.OpenElement(118, "input");
                __builder.AddAttribute(119, "type", "text");
                __builder.AddAttribute(120, "placeholder", "Search...");
                __builder.AddAttribute(121, "value", GetFilterValue(filter.FilterKey));
                __builder.AddAttribute(122, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnFilterTextInput(filter, e.Value?.ToString() ?? string.Empty)));
                __builder.CloseElement();
            }
            else if (filter.FilterType == "Boolean")
            {
                // The boolean filter has three states read from the stored value's string form:
                // "true" is on, "false" is off, and no entry or any other string counts as unset.
                // OnBoolFilterToggle decides how a click moves between them.
                var boolRaw = activeFilters.TryGetValue(filter.FilterKey, out var bf) ? bf.Value?.ToString() : null;
                var isOn = boolRaw == "true";
                var isOff = boolRaw == "false";
                __builder.OpenElement(123, "div");
                // The class names one of three visual states; unset is distinct from off, so "no
                // filter" and "filter to false" look different.
                __builder.AddAttribute(124, "class", "bool-toggle " + (isOn ? "bool-toggle-on" : (isOff ? "bool-toggle-off" : "bool-toggle-unset")));
                __builder.AddAttribute(125, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnBoolFilterToggle(filter)));
                __builder.AddMarkupContent(126, "<div class=\"bool-toggle-thumb\"></div>\r\n                        ");
                __builder.OpenElement(127, "span");
                __builder.AddAttribute(128, "class", "bool-toggle-label");
                // The label reads ON or OFF and stays empty while unset, leaving only the thumb
                // visible.
                __builder.AddContent(129, isOn ? "ON" : (isOff ? "OFF" : ""));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (filter.FilterType == "DateRange")
            {
                // Date and numeric ranges store two values under one FilterKey: GetFilterValue
                // returns the lower bound and GetFilterValueTo the upper. Each input reports to
                // its own handler, so either end can change alone.
                var fromVal = GetFilterValue(filter.FilterKey);
                var toVal = GetFilterValueTo(filter.FilterKey);
                __builder.OpenElement(130, "input");
                __builder.AddAttribute(131, "type", "date");
                __builder.AddAttribute(132, "value", fromVal);
                // onchange on a date input fires once a full date is committed, not on each
                // keystroke; a cleared input arrives as an empty string.
                __builder.AddAttribute(133, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnFilterFromChanged(filter, e.Value?.ToString() ?? string.Empty)));
                __builder.CloseElement();
                __builder.AddMarkupContent(134, "\r\n                    ");
                __builder.AddMarkupContent(135, "<span class=\"filter-range-sep\">to</span>\r\n                    ");
                __builder.OpenElement(136, "input");
                __builder.AddAttribute(137, "type", "date");
                __builder.AddAttribute(138, "value", toVal);
                __builder.AddAttribute(139, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnFilterToChanged(filter, e.Value?.ToString() ?? string.Empty)));
                __builder.CloseElement();
            }
            else if (filter.FilterType == "NumericRange")
            {
                // The numeric range works like the date range but uses number inputs with Min and
                // Max placeholders, and the two values are still passed on as strings for the
                // handlers to parse.
                var fromVal = GetFilterValue(filter.FilterKey);
                var toVal = GetFilterValueTo(filter.FilterKey);
                __builder.OpenElement(140, "input");
                __builder.AddAttribute(141, "type", "number");
                __builder.AddAttribute(142, "placeholder", "Min");
                __builder.AddAttribute(143, "value", fromVal);
                __builder.AddAttribute(144, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnFilterFromChanged(filter, e.Value?.ToString() ?? string.Empty)));
                __builder.CloseElement();
                __builder.AddMarkupContent(145, "\r\n                    ");
                __builder.AddMarkupContent(146, "<span class=\"filter-range-sep\">to</span>\r\n                    ");
                __builder.OpenElement(147, "input");
                __builder.AddAttribute(148, "type", "number");
                __builder.AddAttribute(149, "placeholder", "Max");
                __builder.AddAttribute(150, "value", toVal);
                __builder.AddAttribute(151, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => OnFilterToChanged(filter, e.Value?.ToString() ?? string.Empty)));
                __builder.CloseElement();
            }
            // Closes the filter-item wrapper for this filter.
            __builder.CloseElement();
        }

        // ⚙ Options dropdown — owns the "Clear This Level" and "Clear All Levels" buttons plus the
        // save / clear saved filter value actions.
        __builder.OpenElement(152, "div");
        // The actions row follows the filter controls inside the same panel, so the options menu
        // is only reachable while the filter panel is open.
        __builder.AddAttribute(153, "class", "filter-actions-row");
        // While the menu is open, a backdrop element is rendered first; clicking anywhere on it
        // sets filterActionsOpen to false and the next render removes both the backdrop and the
        // menu.
        if (filterActionsOpen)
        {
            __builder.OpenElement(154, "div");
            __builder.AddAttribute(155, "class", "filter-backdrop");
            // Assigning the field inside an EventCallback lambda still triggers a re-render,
            // because the factory binds the callback to this component.
            __builder.AddAttribute(156, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => filterActionsOpen = false));
            __builder.CloseElement();
        }
        __builder.OpenElement(157, "div");
        __builder.AddAttribute(158, "class", "filter-actions-dropdown");
        __builder.OpenElement(159, "button");
        __builder.AddAttribute(160, "class", "filter-actions-btn");
        // The gear button flips filterActionsOpen, and aria-expanded mirrors that flag as "true"
        // or "false" so assistive tools can tell whether the popup menu is showing.
        __builder.AddAttribute(161, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => filterActionsOpen = !filterActionsOpen));
        __builder.AddAttribute(162, "title", "Filter options");
        __builder.AddAttribute(163, "aria-label", "Filter options");
        __builder.AddAttribute(164, "aria-haspopup", "true");
        __builder.AddAttribute(165, "aria-expanded", filterActionsOpen ? "true" : "false");
        __builder.AddMarkupContent(166, "\r\n                    ⚙ Options\r\n                ");
        __builder.CloseElement();
        // The menu body exists only while open; its items appear by condition, and Save is the
        // only item present every time.
        if (filterActionsOpen)
        {
            __builder.OpenElement(167, "div");
            __builder.AddAttribute(168, "class", "filter-actions-menu");
            // Clear This Level is offered only when the current level has active filters, so the
            // item never appears with nothing to clear.
            if (activeFilters.Any())
            {
                __builder.OpenElement(169, "div");
                __builder.AddAttribute(170, "class", "filter-actions-item");
                __builder.AddAttribute(171, "role", "button");
                __builder.AddAttribute(172, "tabindex", "0");
                __builder.AddAttribute(173, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () =>
                {
                    // The flag is reset before the await so the menu is already closed when
                    // ClearThisLevel's work yields and the component re-renders, instead of
                    // staying visible until the clear completes.
                    filterActionsOpen = false;
                    await ClearThisLevel();
                }));
                // The keyboard path repeats the same close-then-clear steps through OnActivateKey,
                // so mouse and keyboard give identical results.
                __builder.AddAttribute(174, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e) => OnActivateKey(e, async () =>
                {
                    filterActionsOpen = false;
                    await ClearThisLevel();
                })));
                __builder.AddMarkupContent(175, "\r\n                                ✕ Clear This Level\r\n                            ");
                __builder.CloseElement();
            }
            // Clear All Levels needs at least one level with a non-empty filter set. It can appear
            // without Clear This Level when only other levels are filtered.
            if (levelActiveFilters.Any(l => l.Value.Any()))
            {
                __builder.OpenElement(176, "div");
                __builder.AddAttribute(177, "class", "filter-actions-item");
                __builder.AddAttribute(178, "role", "button");
                __builder.AddAttribute(179, "tabindex", "0");
                __builder.AddAttribute(180, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () =>
                {
                    filterActionsOpen = false;
                    await ClearAllLevels();
                }));
                __builder.AddAttribute(181, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e) => OnActivateKey(e, async () =>
                {
                    filterActionsOpen = false;
                    await ClearAllLevels();
                })));
                __builder.AddMarkupContent(182, "\r\n                                ✕ Clear All Levels\r\n                            ");
                __builder.CloseElement();
            }
            // The divider separates the clear actions from the save actions and is drawn only when
            // at least one clear item was drawn above it, so the menu never starts with a bare
            // line.
            if (activeFilters.Any() || levelActiveFilters.Any(l => l.Value.Any()))
            {
                __builder.AddMarkupContent(183, "<div class=\"filter-actions-divider\"></div>");
            }
            __builder.OpenElement(184, "div");
            __builder.AddAttribute(185, "class", "filter-actions-item");
            __builder.AddAttribute(186, "role", "button");
            __builder.AddAttribute(187, "tabindex", "0");
            // Save is always available; SaveAndCloseFilterActions performs the save and closes the
            // menu in one handler.
            __builder.AddAttribute(188, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveAndCloseFilterActions));
            __builder.AddAttribute(189, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e) => OnActivateKey(e, SaveAndCloseFilterActions)));
            __builder.AddMarkupContent(190, "\r\n                            💾 Save Filter Values\r\n                        ");
            __builder.CloseElement();
            // Clearing saved values is offered only while hasSavedPreferences is true and is
            // styled as a danger item because it removes the stored values rather than the
            // on-screen filters.
            if (hasSavedPreferences)
            {
                __builder.OpenElement(191, "div");
                __builder.AddAttribute(192, "class", "filter-actions-item filter-actions-item-danger");
                __builder.AddAttribute(193, "role", "button");
                __builder.AddAttribute(194, "tabindex", "0");
                __builder.AddAttribute(195, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ClearSavedAndCloseFilterActions));
                __builder.AddAttribute(196, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e) => OnActivateKey(e, ClearSavedAndCloseFilterActions)));
                __builder.AddMarkupContent(197, "\r\n                                ✕ Clear Saved Values\r\n                            ");
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        // Closes, in order, the actions dropdown, the actions row, filter-panel-inner and the
        // filter panel. Everything after this point lies outside both panels.
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        // Loading takes priority over everything else, and a missing template over any data, so
        // views, errors and messages appear only once a template has loaded.
        if (isLoading)
        {
            __builder.AddMarkupContent(198, "<p>Loading...</p>");
        }
        else if (templateNotFound)
        {
            __builder.AddMarkupContent(199, "<div class=\"admin-empty\"><p>No published template found. Please ask an admin to configure and publish a template.</p></div>");
        }
        else
        {
            // Shown when the tile query was cut off at TileRowCeiling. The N0 format adds group
            // separators, for example 5000 becomes "5,000" in a culture that uses commas. The
            // inline link switches to the paged list so every record can be reached.
            if (_tileResultTruncated)
            {
                __builder.OpenElement(200, "p");
                __builder.AddAttribute(201, "class", "admin-empty list-view-nudge");
                __builder.AddMarkupContent(202, "\r\n            Showing the first ");
                __builder.AddContent(203, TileRowCeiling.ToString("N0"));
                __builder.AddMarkupContent(204, " records. Apply filters to narrow the results, or\r\n            ");
                __builder.OpenElement(205, "span");
                __builder.AddAttribute(206, "class", "breadcrumb-link");
                __builder.AddAttribute(207, "role", "button");
                __builder.AddAttribute(208, "tabindex", "0");
                __builder.AddAttribute(209, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleListView));
                __builder.AddAttribute(210, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (e) => OnActivateKey(e, ToggleListView)));
                __builder.AddContent(211, "switch to list view");
                __builder.CloseElement();
                __builder.AddMarkupContent(212, " to page through them all.\r\n        ");
                __builder.CloseElement();
            }
            // The plain record-count nudge is suppressed while the truncation notice is showing,
            // so at most one nudge appears; showListViewNudge is set elsewhere.
            if (showListViewNudge && !_tileResultTruncated)
            {
                __builder.OpenElement(213, "p");
                __builder.AddAttribute(214, "class", "admin-empty list-view-nudge");
                // Prints currentRows.Count, the rows loaded for this level, rather than the
                // filtered count.
                __builder.AddContent(215, currentRows.Count);
                __builder.AddMarkupContent(216, " records — ");
                __builder.OpenElement(217, "span");
                __builder.AddAttribute(218, "class", "breadcrumb-link");
                __builder.AddAttribute(219, "role", "button");
                __builder.AddAttribute(220, "tabindex", "0");
                __builder.AddAttribute(221, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleListView));
                __builder.AddAttribute(222, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (e) => OnActivateKey(e, ToggleListView)));
                __builder.AddContent(223, "switch to list view");
                __builder.CloseElement();
                __builder.AddMarkupContent(224, " for easier scanning.\r\n        ");
                __builder.CloseElement();
            }
            // The Manhattan grid is used when isManhattan is on and list view is off. With both
            // on, this block is skipped and the list table below is drawn instead.
            if (isManhattan && !listView)
            {
                __builder.OpenElement(225, "div");
                __builder.AddAttribute(226, "class", "manhattan-outer");
                // Leaving the whole grid hides the tooltip, which covers the case where the
                // pointer exits a square without its own mouseout firing first.
                __builder.AddAttribute(227, "onmouseleave", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => HideTooltip()));
                __builder.OpenComponent<VisualNavigator.Components.Pages.Home_ManhattanView>(228);
                // The child component receives rows and sizing values, plus delegates back into
                // this component, so per-row lookups such as indicators, tile state, fill values
                // and keys run against this page's state while the child iterates.
                __builder.AddComponentParameter(229, "FilteredRows", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<VisualNavigator.Services.DynamicRow>>(filteredRows));
                __builder.AddComponentParameter(230, "SquareSize", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(manhattanSquareSize));
                __builder.AddComponentParameter(231, "SquaresPerColumn", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(SquaresPerColumn));
                __builder.AddComponentParameter(232, "ProgressMode", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(progressMode));
                __builder.AddComponentParameter(233, "ShowDots", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(manhattanShowDots));
                __builder.AddComponentParameter(234, "ShowTitle", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(manhattanShowTitle));
                __builder.AddComponentParameter(235, "DotSize", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(manhattanDotSize));
                // The fill aggregate may be null; the child then has no measure to draw progress
                // with.
                __builder.AddComponentParameter(236, "FillAggregate", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<VisualNavigator.ConfigModels.ConfigTemplateMeasure?>(currentFillAggregate));
                __builder.AddComponentParameter(237, "BuildTooltip", ((System.Func<VisualNavigator.Services.DynamicRow,global::System.String>)((row) => BuildManhattanTooltip(row))));
                __builder.AddComponentParameter(238, "GetIndicators", ((System.Func<VisualNavigator.Services.DynamicRow,global::System.Collections.Generic.List<global::System.ValueTuple<int, global::System.String, global::System.String>>>)((row) => GetActiveIndicators(row))));
                __builder.AddComponentParameter(239, "GetTileState", ((System.Func<VisualNavigator.Services.DynamicRow,VisualNavigator.Services.TileState?>)((row) => GetTileStateForRow(row))));
                // Fill values are read from rowFillValues through GetAggregateValue, the same
                // source the list and tile views use, so all three views show the same progress
                // for a row.
                __builder.AddComponentParameter(240, "GetFillValue", ((System.Func<VisualNavigator.Services.DynamicRow,global::System.Decimal>)((row) => GetAggregateValue(row, rowFillValues))));
                // A row whose key cannot be resolved is passed on as an empty string, so the child
                // never receives a null key.
                __builder.AddComponentParameter(241, "GetRowKey", ((System.Func<VisualNavigator.Services.DynamicRow,global::System.String>)((row) => GetRowStringKey(row) ?? "")));
                __builder.AddComponentParameter(242, "GetSquareTitleText", ((System.Func<VisualNavigator.Services.DynamicRow,global::System.String>)((row) => GetManhattanSquareTitleText(row))));
                __builder.AddComponentParameter(243, "GetColumnCount", ((System.Func<global::System.Int32,global::System.Int32>)((squaresPerColumn) => GetColumnCount(squaresPerColumn))));
                // While Expand All is active and a level exists below, the grid shows children, so
                // relationships come from the next level; otherwise they come from the current
                // level. A null value, or one that is not an IReadOnlyList, becomes an empty
                // array, so the child never receives null.
                __builder.AddComponentParameter(244, "Relationships", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<VisualNavigator.ConfigModels.ConfigTemplateLevelRelationship>>(_expandAllActive && currentLevelIndex + 1 < levels.Count ? levels[currentLevelIndex + 1].Relationships as System.Collections.Generic.IReadOnlyList<VisualNavigator.ConfigModels.ConfigTemplateLevelRelationship> ?? System.Array.Empty<VisualNavigator.ConfigModels.ConfigTemplateLevelRelationship>() : (currentDynamicLevel?.Relationships as System.Collections.Generic.IReadOnlyList<VisualNavigator.ConfigModels.ConfigTemplateLevelRelationship> ?? System.Array.Empty<VisualNavigator.ConfigModels.ConfigTemplateLevelRelationship>())));
                // The child calls GetAlertDots with the tile state and row key it already holds,
                // the same call the list and tile views make, so dot placement and overflow rules
                // stay in one place.
                __builder.AddComponentParameter(245, "GetAlertDots", ((System.Func<VisualNavigator.Services.TileState?,global::System.String,global::System.Collections.Generic.List<VisualNavigator.ConfigModels.AlertDotEntry>>)((tileState, k) => GetAlertDots(tileState, k))));
                // Tooltip and drill-down callbacks are EventCallbacks bound to this component, so
                // when the child invokes them this page re-renders, not just the child.
                __builder.AddComponentParameter(246, "ShowTooltip", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.String>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, (tip) => ShowTooltip(tip))));
                __builder.AddComponentParameter(247, "HideTooltip", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => HideTooltip())));
                __builder.AddComponentParameter(248, "DrillDown", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<VisualNavigator.Services.DynamicRow>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<VisualNavigator.Services.DynamicRow>(this, (row) => DrillDown(row))));
                // The popup callback carries a four-part tuple of the dot's element, its alert
                // details, the row and the color, and unpacks it positionally into ShowAlertPopup,
                // so the tuple order must match that method's parameters.
                __builder.AddComponentParameter(249, "ShowAlertPopup", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<(Microsoft.AspNetCore.Components.ElementReference el, List<AlertDetail> details, DynamicRow row, string color)>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<(
            global::Microsoft.AspNetCore.Components.ElementReference,
            global::System.Collections.Generic.List<global::VisualNavigator.ConfigModels.AlertDetail>,
            VisualNavigator.Services.DynamicRow,
            System.String)>(this, ((args) => ShowAlertPopup(args.Item1, args.Item2, args.Item3, args.Item4)))));
                // The child schedules a delayed hide instead of hiding at once, which leaves time
                // for the pointer to reach the popup, where CancelHideAlertPopup stops the hide.
                __builder.AddComponentParameter(250, "ScheduleHideAlertPopup", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => ScheduleHideAlertPopup())));
                __builder.AddComponentParameter(251, "HasDetailLayout", ((System.Func<VisualNavigator.Services.DynamicRow,global::System.Boolean>)((row) => GetManhattanHasDetailLayout(row))));
                __builder.AddComponentParameter(252, "GetNoteCount", ((System.Func<VisualNavigator.Services.DynamicRow,global::System.Int32>)((row) => GetManhattanNoteCount(row))));
                __builder.AddComponentParameter(253, "GoToDetail", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<VisualNavigator.Services.DynamicRow>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<VisualNavigator.Services.DynamicRow>(this, ((row) => GoToDetail(row)))));
                // Group labels exist only in Expand All mode: the prefix is the current level's
                // display name, and ResolveExpandAllGroupLabel is passed as the resolver;
                // otherwise the prefix is empty and the resolver null.
                __builder.AddComponentParameter(254, "ShowGroupLabels", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(_expandAllActive));
                __builder.AddComponentParameter(255, "GroupLabelPrefix", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(_expandAllActive ? (currentDynamicLevel?.Level.DisplayName ?? string.Empty) : string.Empty));
                __builder.AddComponentParameter(256, "GroupLabelResolver", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Func<System.String,System.String>?>(_expandAllActive ? ((System.Func<string, string>)ResolveExpandAllGroupLabel) : null));
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            // List view wins over both other views. Its body also depends on displayLevel, which
            // can differ from currentDynamicLevel, the source of tile fields in the tile grid.
            if (listView)
            {
                __builder.OpenElement(257, "div");
                __builder.AddAttribute(258, "class", "lv-container");
                __builder.OpenElement(259, "div");
                __builder.AddAttribute(260, "class", "report-grid-wrapper");
                __builder.OpenElement(261, "table");
                __builder.AddAttribute(262, "class", "report-grid");
                __builder.OpenElement(263, "thead");
                __builder.OpenElement(264, "tr");
                // The first header cell sits above the indicator color bar and has no text.
                __builder.AddMarkupContent(265, "<th class=\"lv-color-bar-th\"></th>");
                // When displayLevel is null the collection expression supplies an empty list,
                // leaving just the fixed columns.
                foreach (var f in displayLevel?.ListFields ?? [])
                {
                    __builder.OpenElement(266, "th");
                    __builder.AddContent(267, f.DisplayName);
                    __builder.CloseElement();
                }
                // The progress column appears under the same two conditions used for each row's
                // progress cell below; header and body must keep matching conditions or the
                // columns will shift.
                if (progressMode != "off" && currentFillAggregate != null)
                {
                    __builder.OpenElement(268, "th");
                    __builder.AddAttribute(269, "class", "lv-progress-th");
                    __builder.AddContent(270, currentFillAggregate.DisplayName);
                    __builder.CloseElement();
                }
                // Only measures whose visibility setting allows list display get a header. The row
                // loop applies the same GetMeasureVis filter in the same order, so header and
                // cells stay aligned.
                for (var v = 0; v < currentValueAggregates.Count; v++)
                {
                    var _renderedVagg = currentValueAggregates[v];
                    if (GetMeasureVis(_renderedVagg).ShowInList)
                    {
                        __builder.OpenElement(271, "th");
                        __builder.AddAttribute(272, "class", "lv-agg-th");
                        __builder.AddContent(273, _renderedVagg.DisplayName);
                        __builder.CloseElement();
                    }
                }
                // A trailing empty header sits above the detail-button column.
                __builder.AddMarkupContent(274, "<th class=\"lv-actions-th\"></th>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(275, "\r\n                ");
                __builder.OpenElement(276, "tbody");
                // Rows come from filteredRows, which already reflects filters and, in list view,
                // the current page. Each row's colors, fill, key and tile state are computed once
                // at the top of the iteration and then shared by every cell.
                foreach (var capturedRow in filteredRows)
                {
                    var capturedColor = GetIndicatorColor(capturedRow);
                    var capturedStripeColors = GetActiveIndicators(capturedRow);
                    var capturedFillValue = GetAggregateValue(capturedRow, rowFillValues);
                    // The fill value is clamped to 0 to 100 to serve as a percentage width. For
                    // example 130 gives 100 and -5 gives 0; with progress off or no fill measure
                    // it is 0.
                    var capturedFillPct = progressMode != "off" && currentFillAggregate != null ? Math.Min(100.0, Math.Max(0.0, (double)capturedFillValue)) : 0.0;
                    // Without a fill measure a fixed fallback color is used, so the style string
                    // is never built from null.
                    var capturedFillColor = currentFillAggregate?.FillColor ?? "#4CAF50";
                    var capturedKey = GetRowStringKey(capturedRow);
                    // Tile state is looked up in rowAlertDots by row key; a null key or a missing
                    // entry leaves it null, and the dot and detail code below handles that.
                    TileState? capturedTileState = capturedKey != null && rowAlertDots.TryGetValue(capturedKey, out var ts) ? ts : null;
                    // The single-color fallback uses the first indicator stripe when one exists,
                    // otherwise the row's indicator color, otherwise transparent.
                    var capturedBgColor = (capturedStripeColors.Any()) ? capturedStripeColors[0].Item2 : capturedColor ?? "transparent";

                    __builder.OpenElement(277, "tr");
                    __builder.AddAttribute(278, "class", "report-row tile");
                    // Clicking anywhere in the row drills into it. Cells and dots that should not
                    // drill stop click propagation.
                    __builder.AddAttribute(279, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => DrillDown(capturedRow)));
                    // BuildTooltip runs at hover time, not during render, so the tooltip text is
                    // computed only for rows the user actually points at.
                    __builder.AddAttribute(280, "onmouseover", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ShowTooltip(BuildTooltip(capturedRow))));
                    __builder.AddAttribute(281, "onmouseout", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => HideTooltip()));

                    __builder.OpenElement(282, "td");
                    __builder.AddAttribute(283, "class", "lv-color-bar-cell");
                    __builder.OpenElement(284, "div");
                    __builder.AddAttribute(285, "class", "lv-color-bar-inner");
                    // A row with active indicators gets one segment per indicator in the returned
                    // order; otherwise a single segment in the fallback color fills the bar.
                    if (capturedStripeColors.Any())
                    {
                        foreach (var dotColor in capturedStripeColors)
                        {
                            __builder.OpenElement(286, "div");
                            __builder.AddAttribute(287, "class", "lv-color-segment");
                            __builder.AddAttribute(288, "style", "background-color:" + dotColor.Item2 + ";");
                            __builder.CloseElement();
                        }
                    }
                    else
                    {
                        __builder.OpenElement(289, "div");
                        __builder.AddAttribute(290, "class", "lv-color-segment");
                        __builder.AddAttribute(291, "style", "background-color:" + capturedBgColor + ";");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();

                    foreach (var f in displayLevel?.ListFields ?? [])
                    {
                        // IndexOf finds the first list field, which gets the richer cell with
                        // alert dots, the ok dot and bold text; every other field gets a plain
                        // secondary cell.
                        if (displayLevel?.ListFields.IndexOf(f) == 0)
                        {
                            __builder.OpenElement(292, "td");
                            __builder.OpenElement(293, "div");
                            __builder.AddAttribute(294, "class", "lv-first-cell");

                            // A null key is passed as an empty string, so GetAlertDots always
                            // receives a non-null key. The list cell draws at most the first three
                            // dots it returns.
                            var listAlertDots = GetAlertDots(capturedTileState, capturedKey ?? "");
                            if (listAlertDots.Count > 0)
                            {
                                // The dot's reference key is entered in alertDotRefs with a
                                // default value before the element exists, so the hover handler's
                                // dictionary lookup cannot throw. The reference capture below
                                // replaces the default once the element has rendered.
                                var d0 = listAlertDots[0]; var d0rk = d0.RefKey;
                                if (!alertDotRefs.ContainsKey(d0rk)) alertDotRefs[d0rk] = default!;
                                __builder.OpenElement(295, "div");
                                __builder.AddAttribute(296, "class", "lv-dot lv-dot-alert");
                                __builder.AddAttribute(297, "style", "background-color:" + d0.Color + ";");
                                // Hovering a dot anchors the popup at the dot's captured element
                                // and then hides the row tooltip, so the two overlays do not show
                                // at once.
                                __builder.AddAttribute(298, "onmouseover", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async (Microsoft.AspNetCore.Components.Web.MouseEventArgs e) =>
                                {
                                    await ShowAlertPopup(alertDotRefs[d0rk], d0.Details, capturedRow, d0.Color);
                                    await HideTooltip();
                                }));
                                // Stopping mouseover propagation keeps the row's own mouseover
                                // from firing and replacing the alert popup with the row tooltip.
                                __builder.AddEventStopPropagationAttribute(299, "onmouseover", true);
                                __builder.AddAttribute(300, "onmouseout", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ScheduleHideAlertPopup()));
                                // Stopping click propagation means clicking a dot does not trigger
                                // the row's drill-down.
                                __builder.AddEventStopPropagationAttribute(301, "onclick", true);
                                // Blazor calls this after render with the live element, which
                                // overwrites the placeholder so later hovers anchor to the real
                                // dot.
                                __builder.AddElementReferenceCapture(302, (__value) => {
                                    alertDotRefs[d0rk] = __value;
                                }
                                );
                                __builder.CloseElement();
                            }
                            // The second and third dots repeat the first dot's pattern with their
                            // own reference keys and closures, so each hover opens the popup for
                            // its own details.
                            if (listAlertDots.Count > 1)
                            {
                                var d1 = listAlertDots[1]; var d1rk = d1.RefKey;
                                if (!alertDotRefs.ContainsKey(d1rk)) alertDotRefs[d1rk] = default!;
                                __builder.OpenElement(303, "div");
                                __builder.AddAttribute(304, "class", "lv-dot lv-dot-alert");
                                __builder.AddAttribute(305, "style", "background-color:" + d1.Color + ";");
                                __builder.AddAttribute(306, "onmouseover", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async (Microsoft.AspNetCore.Components.Web.MouseEventArgs e) =>
                                {
                                    await ShowAlertPopup(alertDotRefs[d1rk], d1.Details, capturedRow, d1.Color);
                                    await HideTooltip();
                                }));
                                __builder.AddEventStopPropagationAttribute(307, "onmouseover", true);
                                __builder.AddAttribute(308, "onmouseout", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ScheduleHideAlertPopup()));
                                __builder.AddEventStopPropagationAttribute(309, "onclick", true);
                                __builder.AddElementReferenceCapture(310, (__value) => {
                                    alertDotRefs[d1rk] = __value;
                                }
                                );
                                __builder.CloseElement();
                            }
                            if (listAlertDots.Count > 2)
                            {
                                var d2 = listAlertDots[2]; var d2rk = d2.RefKey;
                                if (!alertDotRefs.ContainsKey(d2rk)) alertDotRefs[d2rk] = default!;
                                __builder.OpenElement(311, "div");
                                __builder.AddAttribute(312, "class", "lv-dot lv-dot-alert");
                                __builder.AddAttribute(313, "style", "background-color:" + d2.Color + ";");
                                __builder.AddAttribute(314, "onmouseover", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async (Microsoft.AspNetCore.Components.Web.MouseEventArgs e) =>
                                {
                                    await ShowAlertPopup(alertDotRefs[d2rk], d2.Details, capturedRow, d2.Color);
                                    await HideTooltip();
                                }));
                                __builder.AddEventStopPropagationAttribute(315, "onmouseover", true);
                                __builder.AddAttribute(316, "onmouseout", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ScheduleHideAlertPopup()));
                                __builder.AddEventStopPropagationAttribute(317, "onclick", true);
                                __builder.AddElementReferenceCapture(318, (__value) => {
                                    alertDotRefs[d2rk] = __value;
                                }
                                );
                                __builder.CloseElement();
                            }

                            // The ok dot appears only when the state both flags it and carries ok
                            // details. Its hover shows the OkSummary strings joined with "|" in
                            // the normal tooltip instead of the alert popup.
                            if (capturedTileState?.HasOkDot == true && capturedTileState.OkDetails.Any())
                            {
                                var okSummaryText = string.Join("|", capturedTileState.OkSummary);
                                __builder.OpenElement(319, "div");
                                __builder.AddAttribute(320, "class", "lv-dot lv-dot-ok");
                                __builder.AddAttribute(321, "onmouseover", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ShowTooltip(okSummaryText)));
                                __builder.AddAttribute(322, "onmouseout", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => HideTooltip()));
                                __builder.AddEventStopPropagationAttribute(323, "onclick", true);
                                __builder.CloseElement();
                            }
                            // The bold first-cell text is the row's display string for the first
                            // list field, placed after any dots.
                            __builder.OpenElement(324, "strong");
                            __builder.AddAttribute(325, "class", "lv-first-cell-text");
                            __builder.AddContent(326, capturedRow.GetDisplayString(f));
                            __builder.CloseElement();

                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        else
                        {
                            // Other list fields render as plain text cells in ListFields order.
                            __builder.OpenElement(327, "td");
                            __builder.AddAttribute(328, "class", "lv-secondary-cell");
                            __builder.AddContent(329, capturedRow.GetDisplayString(f));
                            __builder.CloseElement();
                        }
                    }
                    // The progress cell is always present when the column is, keeping the table
                    // aligned; the bar inside is drawn only when the percentage is above zero.
                    if (progressMode != "off" && currentFillAggregate != null)
                    {
                        __builder.OpenElement(330, "td");
                        __builder.AddAttribute(331, "class", "lv-progress-cell");
                        if (capturedFillPct > 0)
                        {
                            __builder.OpenElement(332, "div");
                            __builder.AddAttribute(333, "class", "list-progress-track");
                            __builder.OpenElement(334, "div");
                            __builder.AddAttribute(335, "class", "list-progress-fill");
                            // The clamped percentage sets the inner bar's width, for example 42.5
                            // gives width:42.5%.
                            __builder.AddAttribute(336, "style", "width:" + capturedFillPct + "%; background-color:" + capturedFillColor + ";");
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                    // currentValueAggregates and rowValueValuesList are read at the same index vi,
                    // so the two lists must have the same length and order.
                    for (int vi = 0; vi < currentValueAggregates.Count; vi++)
                    {
                        var agg = currentValueAggregates[vi];
                        if (GetMeasureVis(agg).ShowInList)
                        {
                            // Each shown measure's value is read from its own value map at the
                            // same index as the measure.
                            var val = GetAggregateValue(capturedRow, rowValueValuesList[vi]);
                            // Any measure whose AggregationType is not exactly "Sum" gets a
                            // percent sign. With the "0.##" format, 3 shows as "3" and 12.5 as
                            // "12.5" (or "12.5%" for a non-Sum measure).
                            var suffix = agg.AggregationType != "Sum" ? "%" : string.Empty;
                            __builder.OpenElement(337, "td");
                            __builder.AddAttribute(338, "class", "lv-agg-cell");
                            __builder.AddContent(339, val.ToString("0.##"));
                            __builder.AddContent(340, suffix);
                            __builder.CloseElement();
                        }
                    }
                    // The detail cell stops click propagation for the whole cell, so even a click
                    // beside the button does not drill into the row.
                    __builder.OpenElement(341, "td");
                    __builder.AddAttribute(342, "class", "lv-detail-cell");
                    __builder.AddEventStopPropagationAttribute(343, "onclick", true);
                    // The detail button exists only when the current level has a detail layout;
                    // the cell itself is always drawn to keep columns aligned.
                    if (currentLevelHasDetailLayout)
                    {
                        // The note count comes from tileNoteCounts by row key and is 0 when the
                        // key is null or has no entry.
                        int listNoteCount = capturedKey != null && tileNoteCounts.TryGetValue(capturedKey, out var lnc) ? lnc : 0;
                        __builder.OpenElement(344, "div");
                        __builder.AddAttribute(345, "class", "lv-detail-btn");
                        __builder.AddAttribute(346, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => GoToDetail(capturedRow)));
                        // The title includes the note count when there is at least one, for
                        // example "View detail (3 note(s))".
                        __builder.AddAttribute(347, "title", listNoteCount > 0 ? "View detail (" + listNoteCount + " note(s))" : "View detail");
                        __builder.AddMarkupContent(348, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 16 16\" class=\"lv-detail-icon\" xmlns=\"http://www.w3.org/2000/svg\"><rect x=\"2\" y=\"1\" width=\"10\" height=\"13\" rx=\"1.5\" fill=\"#006bb7\"></rect>\r\n                                            <line x1=\"4.5\" y1=\"5\" x2=\"9.5\" y2=\"5\" stroke=\"white\" stroke-width=\"1.2\" stroke-linecap=\"round\"></line>\r\n                                            <line x1=\"4.5\" y1=\"7.5\" x2=\"9.5\" y2=\"7.5\" stroke=\"white\" stroke-width=\"1.2\" stroke-linecap=\"round\"></line>\r\n                                            <line x1=\"4.5\" y1=\"10\" x2=\"7.5\" y2=\"10\" stroke=\"white\" stroke-width=\"1.2\" stroke-linecap=\"round\"></line></svg>");
                        // The badge caps its text at "9+", so counts of 10 or more show as "9+"
                        // while 1 to 9 show exactly.
                        if (listNoteCount > 0)
                        {
                            __builder.OpenElement(349, "div");
                            __builder.AddAttribute(350, "class", "tile-note-badge");
                            __builder.AddContent(351, listNoteCount > 9 ? "9+" : listNoteCount.ToString());
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                // The footer appears when there is more than one page or at least one row; with
                // zero rows and a single page it is hidden, which avoids a "1–0 of 0" range.
                if (totalPages > 1 || totalRows > 0)
                {
                    __builder.OpenElement(352, "div");
                    __builder.AddAttribute(353, "class", "lv-footer");
                    __builder.OpenElement(354, "span");
                    __builder.AddAttribute(355, "class", "lv-count");
                    // The range shown is the first and last row number on this page. Page 3 with
                    // 25 per page and 60 rows gives 51, then min(75, 60) = 60, printed as "51–60
                    // of 60".
                    __builder.AddContent(356, (currentPage - 1) * pageSize + 1);
                    __builder.AddMarkupContent(357, "–");
                    __builder.AddContent(358, Math.Min(currentPage * pageSize, totalRows));
                    __builder.AddContent(359, " of ");
                    __builder.AddContent(360, totalRows);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(361, "\r\n\r\n                ");
                    __builder.OpenElement(362, "div");
                    __builder.AddAttribute(363, "class", "lv-pager");
                    __builder.OpenElement(364, "button");
                    __builder.AddAttribute(365, "class", "lv-page-btn");
                    // First and previous are disabled on page 1, and next and last on the final
                    // page, so GoToPage is only called with in-range targets from these buttons.
                    __builder.AddAttribute(366, "disabled", currentPage == 1);
                    __builder.AddAttribute(367, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => GoToPage(1)));
                    __builder.AddMarkupContent(368, "«");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(369, "\r\n                    ");
                    __builder.OpenElement(370, "button");
                    __builder.AddAttribute(371, "class", "lv-page-btn");
                    __builder.AddAttribute(372, "disabled", currentPage == 1);
                    __builder.AddAttribute(373, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => GoToPage(currentPage - 1)));
                    __builder.AddMarkupContent(374, "‹");
                    __builder.CloseElement();
                    // Shows a window of up to five page numbers around the current one. The window
                    // starts two before the current page, ends four after its start but not past
                    // totalPages, then shifts back so five fit. With 10 pages on page 9: start 7,
                    // end 10, start becomes 6, giving 6 to 10; on page 1 it shows 1 to 5.
                    var startPage = Math.Max(1, currentPage - 2);
                    var endPage = Math.Min(totalPages, startPage + 4);
                    startPage = Math.Max(1, endPage - 4);
                    for (int p = startPage; p <= endPage; p++)
                    {
                        // Copying the for-loop variable fixes each button's page number; without
                        // it every button would jump to the value p holds after the loop.
                        var capturedPg = p;
                        __builder.OpenElement(375, "button");
                        __builder.AddAttribute(376, "class", "lv-page-btn " + (capturedPg == currentPage ? "lv-page-btn-active" : string.Empty));
                        __builder.AddAttribute(377, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => GoToPage(capturedPg)));
                        __builder.AddContent(378, capturedPg);
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(379, "button");
                    __builder.AddAttribute(380, "class", "lv-page-btn");
                    __builder.AddAttribute(381, "disabled", currentPage == totalPages);
                    __builder.AddAttribute(382, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => GoToPage(currentPage + 1)));
                    __builder.AddMarkupContent(383, "›");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(384, "\r\n                    ");
                    __builder.OpenElement(385, "button");
                    __builder.AddAttribute(386, "class", "lv-page-btn");
                    __builder.AddAttribute(387, "disabled", currentPage == totalPages);
                    __builder.AddAttribute(388, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => GoToPage(totalPages)));
                    __builder.AddMarkupContent(389, "»");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(390, "\r\n\r\n                ");
                    __builder.OpenElement(391, "div");
                    __builder.AddAttribute(392, "class", "lv-controls");
                    __builder.OpenElement(393, "div");
                    __builder.AddAttribute(394, "class", "lv-page-size");
                    __builder.AddMarkupContent(395, "<span class=\"lv-page-size-label\">Per page</span>\r\n                        ");
                    // The page-size select offers four fixed sizes and marks the current one;
                    // OnPageSizeChanged receives the chosen value as a string.
                    __builder.OpenElement(396, "select");
                    __builder.AddAttribute(397, "class", "lv-page-size-select");
                    __builder.AddAttribute(398, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, OnPageSizeChanged));
                    __builder.OpenElement(399, "option");
                    __builder.AddAttribute(400, "value", "25");
                    __builder.AddAttribute(401, "selected", pageSize == 25);
                    __builder.AddContent(402, "25");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(403, "\r\n                            ");
                    __builder.OpenElement(404, "option");
                    __builder.AddAttribute(405, "value", "50");
                    __builder.AddAttribute(406, "selected", pageSize == 50);
                    __builder.AddContent(407, "50");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(408, "\r\n                            ");
                    __builder.OpenElement(409, "option");
                    __builder.AddAttribute(410, "value", "100");
                    __builder.AddAttribute(411, "selected", pageSize == 100);
                    __builder.AddContent(412, "100");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(413, "\r\n                            ");
                    __builder.OpenElement(414, "option");
                    __builder.AddAttribute(415, "value", "200");
                    __builder.AddAttribute(416, "selected", pageSize == 200);
                    __builder.AddContent(417, "200");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(418, "\r\n                    ");
                    __builder.OpenElement(419, "button");
                    __builder.AddAttribute(420, "class", "lv-export-btn");
                    // Export Excel sits in the same footer, so it is shown only when the footer
                    // is.
                    __builder.AddAttribute(421, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ExportListViewExcel));
                    __builder.AddMarkupContent(422, "\r\n                        ↓ Export Excel\r\n                    ");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            else if (!isManhattan)
            {
                // The tile grid is the fallback view, used only when neither list view nor
                // Manhattan mode is on.
                __builder.OpenElement(423, "div");
                __builder.AddAttribute(424, "class", "tile-container");
                foreach (var capturedRow in filteredRows)
                {
                    // Every tile gets the same fixed width from _tileSize in pixels, which the
                    // slider changes.
                    var minWidth = _tileSize.ToString() + "px";
                    var widthStyle = "width:" + minWidth + ";";
                    var capturedFillValue = GetAggregateValue(capturedRow, rowFillValues);
                    // The fill percentage is clamped to 0 to 100 exactly as in the list rows, so
                    // both views agree.
                    var capturedFillPct = progressMode != "off" && currentFillAggregate != null ? Math.Min(100.0, Math.Max(0.0, (double)capturedFillValue)) : 0.0;
                    var capturedFillColor = currentFillAggregate?.FillColor ?? "#4CAF50";
                    var capturedKey = GetRowStringKey(capturedRow);
                    var capturedColor = GetIndicatorColor(capturedRow);
                    var capturedStripeColors = GetActiveIndicators(capturedRow);
                    TileState? capturedTileState = capturedKey != null && rowAlertDots.TryGetValue(capturedKey, out var ts) ? ts : null;

                    __builder.OpenElement(425, "div");
                    __builder.AddAttribute(426, "class", "tile");
                    // The left border takes the indicator color only when there are no stripes;
                    // with stripes it stays transparent and the stripe bar shows the indicators.
                    __builder.AddAttribute(427, "style", widthStyle + "; border-left: 4px solid " + (!capturedStripeColors.Any() ? capturedColor ?? "transparent" : "transparent") + ";");
                    __builder.AddAttribute(428, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => DrillDown(capturedRow)));
                    __builder.AddAttribute(429, "onmouseover", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ShowTooltip(BuildTooltip(capturedRow))));
                    __builder.AddAttribute(430, "onmouseout", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => HideTooltip()));

                    // One stripe bar holds one segment per active indicator, in the returned
                    // order.
                    if (capturedStripeColors.Any())
                    {
                        __builder.OpenElement(431, "div");
                        __builder.AddAttribute(432, "class", "tile-indicator-bar");
                        foreach (var dotColor in capturedStripeColors)
                        {
                            __builder.OpenElement(433, "div");
                            __builder.AddAttribute(434, "class", "tile-indicator-segment");
                            __builder.AddAttribute(435, "style", "background-color:" + dotColor.Item2 + ";");
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                    // progressMode picks the visual: "fill" draws an overlay whose height is the
                    // percentage, and "bar" draws a horizontal bar whose width is the percentage.
                    // Any other mode, including "off", draws neither, and a zero percentage draws
                    // nothing.
                    if (progressMode == "fill" && capturedFillPct > 0)
                    {
                        __builder.OpenElement(436, "div");
                        __builder.AddAttribute(437, "class", "tile-fill-overlay");
                        __builder.AddAttribute(438, "style", "height:" + capturedFillPct + "%; background-color:" + capturedFillColor + ";");
                        __builder.CloseElement();
                    }
                    if (progressMode == "bar" && capturedFillPct > 0)
                    {
                        __builder.OpenElement(439, "div");
                        __builder.AddAttribute(440, "class", "tile-bar-wrap");
                        __builder.OpenElement(441, "div");
                        __builder.AddAttribute(442, "class", "tile-bar-fill");
                        __builder.AddAttribute(443, "style", "width:" + capturedFillPct + "%; background-color:" + capturedFillColor + ";");
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    // A marker is drawn when the tile state says the row has children; a null
                    // state counts as having none.
                    if (capturedTileState?.HasChildren == true)
                    {
                        __builder.AddMarkupContent(444, "<div class=\"tile-child-dot\"></div>");
                    }

                    var alertDots = GetAlertDots(capturedTileState, capturedKey ?? "");
                    // The ok dot sits to the right of the last alert dot: its Left plus 14 pixels,
                    // or 5 when there are no alert dots. For example a last dot at Left 33 puts
                    // the ok dot at 47.
                    var okDotOffset = alertDots.Any() ? alertDots.Last().Left + 14 : 5;

                    // Tiles draw up to six alert dots, each at the Left offset GetAlertDots gave
                    // it; the list draws only three.
                    if (alertDots.Count > 0)
                    {
                        var d0 = alertDots[0]; var d0rk = d0.RefKey;
                        // A placeholder reference is registered before render, so the hover
                        // handler's alertDotRefs lookup succeeds even if it runs before the
                        // capture below has stored the element.
                        if (!alertDotRefs.ContainsKey(d0rk)) alertDotRefs[d0rk] = default!;
                        __builder.OpenElement(445, "div");
                        __builder.AddAttribute(446, "class", "tile-dot tile-dot-alert");
                        __builder.AddAttribute(447, "style", "left:" + d0.Left + "px; background-color:" + d0.Color + ";");
                        __builder.AddAttribute(448, "onmouseover", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async (Microsoft.AspNetCore.Components.Web.MouseEventArgs e) =>
                        {
                            await ShowAlertPopup(alertDotRefs[d0rk], d0.Details, capturedRow, d0.Color);
                            await HideTooltip();
                        }));
                        // As in the list, stopping mouseover and click propagation keeps the
                        // tile's tooltip and drill-down from firing when a dot is used.
                        __builder.AddEventStopPropagationAttribute(449, "onmouseover", true);
                        __builder.AddAttribute(450, "onmouseout", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ScheduleHideAlertPopup()));
                        __builder.AddEventStopPropagationAttribute(451, "onclick", true);
                        // After render the captured element replaces the placeholder, giving
                        // ShowAlertPopup a real element to position against.
                        __builder.AddElementReferenceCapture(452, (__value) => {
                            alertDotRefs[d0rk] = __value;
                        }
                        );
                        __builder.CloseElement();
                    }
                    if (alertDots.Count > 1)
                    {
                        var d1 = alertDots[1]; var d1rk = d1.RefKey;
                        if (!alertDotRefs.ContainsKey(d1rk)) alertDotRefs[d1rk] = default!;
                        __builder.OpenElement(453, "div");
                        __builder.AddAttribute(454, "class", "tile-dot tile-dot-alert");
                        __builder.AddAttribute(455, "style", "left:" + d1.Left + "px; background-color:" + d1.Color + ";");
                        __builder.AddAttribute(456, "onmouseover", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async (Microsoft.AspNetCore.Components.Web.MouseEventArgs e) =>
                        {
                            await ShowAlertPopup(alertDotRefs[d1rk], d1.Details, capturedRow, d1.Color);
                            await HideTooltip();
                        }));
                        __builder.AddEventStopPropagationAttribute(457, "onmouseover", true);
                        __builder.AddAttribute(458, "onmouseout", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ScheduleHideAlertPopup()));
                        __builder.AddEventStopPropagationAttribute(459, "onclick", true);
                        __builder.AddElementReferenceCapture(460, (__value) => {
                            alertDotRefs[d1rk] = __value;
                        }
                        );
                        __builder.CloseElement();
                    }
                    if (alertDots.Count > 2)
                    {
                        var d2 = alertDots[2]; var d2rk = d2.RefKey;
                        if (!alertDotRefs.ContainsKey(d2rk)) alertDotRefs[d2rk] = default!;
                        __builder.OpenElement(461, "div");
                        __builder.AddAttribute(462, "class", "tile-dot tile-dot-alert");
                        __builder.AddAttribute(463, "style", "left:" + d2.Left + "px; background-color:" + d2.Color + ";");
                        __builder.AddAttribute(464, "onmouseover", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async (Microsoft.AspNetCore.Components.Web.MouseEventArgs e) =>
                        {
                            await ShowAlertPopup(alertDotRefs[d2rk], d2.Details, capturedRow, d2.Color);
                            await HideTooltip();
                        }));
                        __builder.AddEventStopPropagationAttribute(465, "onmouseover", true);
                        __builder.AddAttribute(466, "onmouseout", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ScheduleHideAlertPopup()));
                        __builder.AddEventStopPropagationAttribute(467, "onclick", true);
                        __builder.AddElementReferenceCapture(468, (__value) => {
                            alertDotRefs[d2rk] = __value;
                        }
                        );
                        __builder.CloseElement();
                    }
                    if (alertDots.Count > 3)
                    {
                        var d3 = alertDots[3]; var d3rk = d3.RefKey;
                        if (!alertDotRefs.ContainsKey(d3rk)) alertDotRefs[d3rk] = default!;
                        __builder.OpenElement(469, "div");
                        __builder.AddAttribute(470, "class", "tile-dot tile-dot-alert");
                        __builder.AddAttribute(471, "style", "left:" + d3.Left + "px; background-color:" + d3.Color + ";");
                        __builder.AddAttribute(472, "onmouseover", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async (Microsoft.AspNetCore.Components.Web.MouseEventArgs e) =>
                        {
                            await ShowAlertPopup(alertDotRefs[d3rk], d3.Details, capturedRow, d3.Color);
                            await HideTooltip();
                        }));
                        __builder.AddEventStopPropagationAttribute(473, "onmouseover", true);
                        __builder.AddAttribute(474, "onmouseout", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ScheduleHideAlertPopup()));
                        __builder.AddEventStopPropagationAttribute(475, "onclick", true);
                        __builder.AddElementReferenceCapture(476, (__value) => {
                            alertDotRefs[d3rk] = __value;
                        }
                        );
                        __builder.CloseElement();
                    }
                    if (alertDots.Count > 4)
                    {
                        var d4 = alertDots[4]; var d4rk = d4.RefKey;
                        if (!alertDotRefs.ContainsKey(d4rk)) alertDotRefs[d4rk] = default!;
                        // The fifth dot is styled as an overflow dot and shows "+" only when its
                        // reference key ends in "_overflow"; otherwise it is an ordinary alert
                        // dot.
                        var isOverflow = d4.RefKey.EndsWith("_overflow");
                        var dotClass = isOverflow ? "tile-dot tile-dot-alert tile-dot-overflow" : "tile-dot tile-dot-alert";
                        __builder.OpenElement(477, "div");
                        __builder.AddAttribute(478, "class", dotClass);
                        __builder.AddAttribute(479, "style", "left:" + d4.Left + "px; background-color:" + d4.Color + ";");
                        __builder.AddAttribute(480, "onmouseover", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async (Microsoft.AspNetCore.Components.Web.MouseEventArgs e) =>
                        {
                            await ShowAlertPopup(alertDotRefs[d4rk], d4.Details, capturedRow, d4.Color);
                            await HideTooltip();
                        }));
                        __builder.AddEventStopPropagationAttribute(481, "onmouseover", true);
                        __builder.AddAttribute(482, "onmouseout", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ScheduleHideAlertPopup()));
                        __builder.AddEventStopPropagationAttribute(483, "onclick", true);
                        __builder.AddElementReferenceCapture(484, (__value) => {
                            alertDotRefs[d4rk] = __value;
                        }
                        );
                        __builder.AddContent(485, d4.RefKey.EndsWith("_overflow") ? "+" : "");
                        __builder.CloseElement();
                    }
                    // A sixth dot, when present, is always styled as overflow with a "+" label.
                    if (alertDots.Count > 5)
                    {
                        var d5 = alertDots[5]; var d5rk = d5.RefKey;
                        if (!alertDotRefs.ContainsKey(d5rk)) alertDotRefs[d5rk] = default!;
                        __builder.OpenElement(486, "div");
                        __builder.AddAttribute(487, "class", "tile-dot tile-dot-alert tile-dot-overflow");
                        __builder.AddAttribute(488, "style", "left:" + d5.Left + "px; background-color:" + d5.Color + ";");
                        __builder.AddAttribute(489, "onmouseover", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async (Microsoft.AspNetCore.Components.Web.MouseEventArgs e) =>
                        {
                            await ShowAlertPopup(alertDotRefs[d5rk], d5.Details, capturedRow, d5.Color);
                            await HideTooltip();
                        }));
                        __builder.AddEventStopPropagationAttribute(490, "onmouseover", true);
                        __builder.AddAttribute(491, "onmouseout", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ScheduleHideAlertPopup()));
                        __builder.AddEventStopPropagationAttribute(492, "onclick", true);
                        __builder.AddElementReferenceCapture(493, (__value) => {
                            alertDotRefs[d5rk] = __value;
                        }
                        );
                        __builder.AddContent(494, "+");
                        __builder.CloseElement();
                    }

                    // The ok dot uses the offset computed above and a fixed color, and its hover
                    // shows the OkSummary strings joined with "|" in the normal tooltip.
                    if (capturedTileState?.HasOkDot == true && capturedTileState.OkDetails.Any())
                    {
                        var okSummaryText = string.Join("|", capturedTileState.OkSummary);
                        __builder.OpenElement(495, "div");
                        __builder.AddAttribute(496, "class", "tile-dot tile-dot-ok");
                        __builder.AddAttribute(497, "style", "left:" + okDotOffset + "px; background-color:#4CAF50;");
                        __builder.AddAttribute(498, "onmouseover", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ShowTooltip(okSummaryText)));
                        __builder.AddAttribute(499, "onmouseout", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => HideTooltip()));
                        __builder.AddEventStopPropagationAttribute(500, "onclick", true);
                        __builder.CloseElement();
                    }

                    // The detail button and note badge follow the same rules as in the list: the
                    // count comes from tileNoteCounts and defaults to 0, and the badge caps at
                    // "9+".
                    if (currentLevelHasDetailLayout)
                    {
                        int tileNoteCount = capturedKey != null && tileNoteCounts.TryGetValue(capturedKey, out var tnc) ? tnc : 0;
                        __builder.OpenElement(501, "div");
                        __builder.AddAttribute(502, "class", "tile-detail-btn");
                        __builder.AddAttribute(503, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => GoToDetail(capturedRow)));
                        // Stopping click propagation here keeps the tile's drill-down from running
                        // along with GoToDetail.
                        __builder.AddEventStopPropagationAttribute(504, "onclick", true);
                        __builder.AddAttribute(505, "title", tileNoteCount > 0 ? "View detail (" + tileNoteCount + " note(s))" : "View detail");
                        __builder.AddMarkupContent(506, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 16 16\" class=\"tile-detail-icon\" xmlns=\"http://www.w3.org/2000/svg\"><rect x=\"2\" y=\"1\" width=\"10\" height=\"13\" rx=\"1.5\" fill=\"#006bb7\"></rect>\r\n                                <line x1=\"4.5\" y1=\"5\" x2=\"9.5\" y2=\"5\" stroke=\"white\" stroke-width=\"1.2\" stroke-linecap=\"round\"></line>\r\n                                <line x1=\"4.5\" y1=\"7.5\" x2=\"9.5\" y2=\"7.5\" stroke=\"white\" stroke-width=\"1.2\" stroke-linecap=\"round\"></line>\r\n                                <line x1=\"4.5\" y1=\"10\" x2=\"7.5\" y2=\"10\" stroke=\"white\" stroke-width=\"1.2\" stroke-linecap=\"round\"></line></svg>");
                        if (tileNoteCount > 0)
                        {
                            __builder.OpenElement(507, "div");
                            __builder.AddAttribute(508, "class", "tile-note-badge");
                            __builder.AddContent(509, tileNoteCount > 9 ? "9+" : tileNoteCount.ToString());
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }

                    __builder.OpenElement(510, "div");
                    __builder.AddAttribute(511, "class", "tile-content-wrap");

                    // Fields with no DisplayStyle of their own fall back to the level's default
                    // style, which is "inline" when the level sets none or there is no current
                    // level.
                    var levelDefaultStyle = currentDynamicLevel?.Level.DefaultFieldDisplayStyle ?? "inline";
                    var tileFields = currentDynamicLevel?.TileFields ?? [];
                    // Tiles 175 pixels wide or wider use the large layout: labels are shown,
                    // two-column grids are allowed and boolean fields appear. Narrower tiles show
                    // values only, in single lines with truncation.
                    var isLargeOrExtraLarge = _tileSize >= 175;
                    var titleField1 = tileFields.FirstOrDefault(f => f.IsTitleField1);
                    var titleField2 = tileFields.FirstOrDefault(f => f.IsTitleField2);
                    var hasTitleFields = titleField1 is not null || titleField2 is not null;
                    // The tile title joins the non-empty display values of title fields 1 and 2
                    // with a space, the same rule the breadcrumb labels use.
                    var capturedTileTitle = string.Join(" ",
                        new[] { titleField1, titleField2 }
                        .Where(f => f != null)
                        .Select(f => capturedRow.GetDisplayString(f!))
                        .Where(v => !string.IsNullOrEmpty(v))
                    );
                    // The fallback to the first tile field happens only when no title fields are
                    // configured. Unlike the breadcrumb, a tile whose configured title fields are
                    // all empty keeps an empty title and shows none.
                    if (!hasTitleFields)
                    {
                        var f = tileFields.FirstOrDefault();
                        capturedTileTitle = f is not null ? capturedRow.GetDisplayString(f) : string.Empty;
                    }
                    // Title fields are left out of the body fields so their values are not shown
                    // twice.
                    var nonTitleFields = tileFields.Where(f => !f.IsTitleField1 && !f.IsTitleField2).ToList();
                    // The two-column grid is wanted when any body field, or any measure allowed on
                    // tiles, resolves to the "twocol" style after the level default is applied.
                    var anyTwoColField = nonTitleFields.Any(tf => (string.IsNullOrEmpty(tf.DisplayStyle) ? levelDefaultStyle : tf.DisplayStyle) == "twocol")
                        || currentValueAggregates.Any(a => GetMeasureVis(a).ShowOnTile && (string.IsNullOrEmpty(a.DisplayStyle) ? levelDefaultStyle : a.DisplayStyle) == "twocol");
                    if (!string.IsNullOrEmpty(capturedTileTitle))
                    {
                        // The title gets a label above it only when title fields exist, the
                        // level's ShowTitleLabel is set and title field 1 is present. The label is
                        // always field 1's name, even when field 2's value is part of the title.
                        if (hasTitleFields && (currentDynamicLevel?.Level.ShowTitleLabel ?? false) && titleField1 != null)
                        {
                            __builder.OpenElement(512, "div");
                            __builder.AddAttribute(513, "class", "tile-field-stacked");
                            __builder.OpenElement(514, "span");
                            __builder.AddAttribute(515, "class", "tile-field-label");
                            __builder.AddContent(516, titleField1.DisplayName);
                            __builder.CloseElement();
                            __builder.AddMarkupContent(517, "\r\n                                    ");
                            __builder.OpenElement(518, "span");
                            __builder.AddAttribute(519, "class", "tile-field-title");
                            __builder.AddAttribute(520, "style", "font-size:" + tileFontSize + ";");
                            __builder.AddContent(521, capturedTileTitle);
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        else
                        {
                            __builder.OpenElement(522, "span");
                            __builder.AddAttribute(523, "class", "tile-field-title");
                            __builder.AddAttribute(524, "style", "font-size:" + tileFontSize + ";");
                            __builder.AddContent(525, capturedTileTitle);
                            __builder.CloseElement();
                        }
                    }
                    __builder.OpenElement(526, "div");
                    // The body wrapper uses the grid class only when some entry is twocol and the
                    // tile is large, so small tiles never get the grid layout.
                    __builder.AddAttribute(527, "class", anyTwoColField && isLargeOrExtraLarge ? "tile-field-twocol-grid" : string.Empty);
                    // BuildTileRenderList gives the order of body entries as tuples. Item1 true
                    // means a field in Item2; false means a measure whose index in Item3 points
                    // into both currentValueAggregates and rowValueValuesList.
                    foreach (var entry in BuildTileRenderList())
                    {
                        if (entry.Item1)
                        {
                            var tileField = entry.Item2!;
                            var stringValue = capturedRow.GetDisplayString(tileField);
                            // A field counts as boolean when the row's raw value under its
                            // FieldName is a bool; missing fields are not treated as boolean.
                            var isBoolField = capturedRow.Fields.TryGetValue(tileField.FieldName, out var fieldRawVal) && fieldRawVal is bool;
                            var capturedDisplayStyle = string.IsNullOrEmpty(tileField.DisplayStyle) ? levelDefaultStyle : tileField.DisplayStyle;

                            // Empty values are skipped, and boolean fields appear only on large
                            // tiles, so small tiles show no true or false text.
                            if (!string.IsNullOrEmpty(stringValue) && (!isBoolField || isLargeOrExtraLarge))
                            {
                                // "stacked" puts the label above the value at every tile size.
                                if (capturedDisplayStyle == "stacked")
                                {
                                    __builder.OpenElement(528, "div");
                                    __builder.AddAttribute(529, "class", "tile-field-stacked");
                                    __builder.OpenElement(530, "span");
                                    __builder.AddAttribute(531, "class", "tile-field-label");
                                    __builder.AddContent(532, tileField.DisplayName);
                                    __builder.CloseElement();
                                    __builder.AddMarkupContent(533, "\r\n                                                ");
                                    __builder.OpenElement(534, "span");
                                    __builder.AddAttribute(535, "class", "tile-field-value");
                                    __builder.AddAttribute(536, "style", "font-size:" + tileSubFontSize + ";");
                                    __builder.AddContent(537, stringValue);
                                    __builder.CloseElement();
                                    __builder.CloseElement();
                                }
                                else if (capturedDisplayStyle == "twocol")
                                {
                                    // On large tiles a twocol field emits a label span and a value
                                    // span with no wrapper, so each becomes its own cell in the
                                    // surrounding grid; on small tiles the value alone is shown on
                                    // one line with an ellipsis.
                                    if (isLargeOrExtraLarge)
                                    {
                                        __builder.OpenElement(538, "span");
                                        __builder.AddAttribute(539, "class", "tile-field-label");
                                        __builder.AddContent(540, tileField.DisplayName);
                                        __builder.CloseElement();
                                        __builder.AddMarkupContent(541, "\r\n                                                ");
                                        __builder.OpenElement(542, "span");
                                        __builder.AddAttribute(543, "class", "tile-field-value");
                                        __builder.AddAttribute(544, "style", "font-size:" + tileSubFontSize + ";");
                                        __builder.AddContent(545, stringValue);
                                        __builder.CloseElement();
                                    }
                                    else
                                    {
                                        __builder.OpenElement(546, "div");
                                        __builder.AddAttribute(547, "style", "font-size:" + tileSubFontSize + "; overflow:hidden; text-overflow:ellipsis; white-space:nowrap;");
                                        __builder.AddContent(548, stringValue);
                                        __builder.CloseElement();
                                    }
                                }
                                else if (isLargeOrExtraLarge)
                                {
                                    // Any other style, including the "inline" default, shows label
                                    // and value on one line on large tiles, and just the truncated
                                    // value on small tiles.
                                    __builder.OpenElement(549, "p");
                                    __builder.AddAttribute(550, "style", "font-size:" + tileSubFontSize + ";");
                                    __builder.OpenElement(551, "span");
                                    __builder.AddAttribute(552, "class", "tile-field-label-inline");
                                    __builder.AddContent(553, tileField.DisplayName);
                                    __builder.CloseElement();
                                    __builder.AddContent(554, " ");
                                    __builder.AddContent(555, stringValue);
                                    __builder.CloseElement();
                                }
                                else
                                {
                                    __builder.OpenElement(556, "div");
                                    __builder.AddAttribute(557, "style", "font-size:" + tileSubFontSize + "; overflow:hidden; text-overflow:ellipsis; white-space:nowrap;");
                                    __builder.AddContent(558, stringValue);
                                    __builder.CloseElement();
                                }
                            }
                        }
                        else
                        {
                            // Measure entry
                            var capturedAgg = currentValueAggregates[entry.Item3];
                            // The measure's value is read from the value map at the same index as
                            // the measure.
                            var val = GetAggregateValue(capturedRow, rowValueValuesList[entry.Item3]);
                            // A measure is shown only when it is allowed on tiles and its value is
                            // above zero, so zero and negative values leave no line on the tile.
                            if (GetMeasureVis(capturedAgg).ShowOnTile && val > 0)
                            {
                                var suffix = string.Empty;
                                // Tile measures use "N2" and no suffix: 1234.5 shows as "1,234.50"
                                // with comma grouping. The list adds "%" for non-Sum measures, so
                                // the same value can read differently in the two views.
                                var format = "N2";
                                // Measures resolve their display style against the level default
                                // the same way fields do, and take the same four layout paths.
                                var capturedDisplayStyle = string.IsNullOrEmpty(capturedAgg.DisplayStyle) ? levelDefaultStyle : capturedAgg.DisplayStyle;
                                if (capturedDisplayStyle == "stacked")
                                {
                                    __builder.OpenElement(559, "div");
                                    __builder.AddAttribute(560, "class", "tile-field-stacked");
                                    __builder.OpenElement(561, "span");
                                    __builder.AddAttribute(562, "class", "tile-field-label");
                                    __builder.AddContent(563, capturedAgg.DisplayName);
                                    __builder.CloseElement();
                                    __builder.AddMarkupContent(564, "\r\n                                                ");
                                    __builder.OpenElement(565, "span");
                                    __builder.AddAttribute(566, "class", "tile-field-value");
                                    __builder.AddAttribute(567, "style", "font-size:" + tileSubFontSize + ";");
                                    __builder.AddContent(568, val.ToString(format));
                                    __builder.AddContent(569, suffix);
                                    __builder.CloseElement();
                                    __builder.CloseElement();
                                }
                                else if (capturedDisplayStyle == "twocol")
                                {
                                    // On large tiles a twocol measure gives the grid a label cell
                                    // and a value cell; on small tiles it is a single truncated
                                    // line.
                                    if (isLargeOrExtraLarge)
                                    {
                                        __builder.OpenElement(570, "span");
                                        __builder.AddAttribute(571, "class", "tile-field-label");
                                        __builder.AddContent(572, capturedAgg.DisplayName);
                                        __builder.CloseElement();
                                        __builder.AddMarkupContent(573, "\r\n                                                ");
                                        __builder.OpenElement(574, "span");
                                        __builder.AddAttribute(575, "class", "tile-field-value");
                                        __builder.AddAttribute(576, "style", "font-size:" + tileSubFontSize + ";");
                                        __builder.AddContent(577, val.ToString(format));
                                        __builder.AddContent(578, suffix);
                                        __builder.CloseElement();
                                    }
                                    else
                                    {
                                        __builder.OpenElement(579, "div");
                                        __builder.AddAttribute(580, "style", "font-size:" + tileSubFontSize + "; overflow:hidden; text-overflow:ellipsis; white-space:nowrap;");
                                        __builder.AddContent(581, val.ToString(format));
                                        __builder.AddContent(582, suffix);
                                        __builder.CloseElement();
                                    }
                                }
                                else if (isLargeOrExtraLarge)
                                {
                                    // The inline paragraph for measures sets margin:0, unlike the
                                    // one for fields, which keeps the browser's default paragraph
                                    // margin.
                                    __builder.OpenElement(583, "p");
                                    __builder.AddAttribute(584, "style", "font-size:" + tileSubFontSize + "; margin:0;");
                                    __builder.OpenElement(585, "span");
                                    __builder.AddAttribute(586, "class", "tile-field-label-inline");
                                    __builder.AddContent(587, capturedAgg.DisplayName);
                                    __builder.CloseElement();
                                    __builder.AddContent(588, " ");
                                    __builder.AddContent(589, val.ToString(format));
                                    __builder.AddContent(590, suffix);
                                    __builder.CloseElement();
                                }
                                else
                                {
                                    __builder.OpenElement(591, "div");
                                    __builder.AddAttribute(592, "style", "font-size:" + tileSubFontSize + "; overflow:hidden; text-overflow:ellipsis; white-space:nowrap;");
                                    __builder.AddContent(593, val.ToString(format));
                                    __builder.AddContent(594, suffix);
                                    __builder.CloseElement();
                                }
                            }
                        }
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            // A level error is shown after whichever view rendered, so rows still on screen stay
            // visible above the message.
            if (!string.IsNullOrEmpty(levelError))
            {
                __builder.OpenElement(595, "div");
                __builder.AddAttribute(596, "class", "home-level-error");
                __builder.AddMarkupContent(597, "<p class=\"home-level-error-heading\">An error occurred loading this level.</p>\r\n            ");
                __builder.OpenElement(598, "p");
                __builder.AddAttribute(599, "class", "home-level-error-detail");
                __builder.AddContent(600, levelError);
                __builder.CloseElement();
                __builder.AddMarkupContent(601, "\r\n            ");
                __builder.AddMarkupContent(602, "<p class=\"home-level-error-hint\">Check the template field configuration, or review the audit log for details.</p>");
                __builder.CloseElement();
            }
            // detailMessage appears below the view with a hint that the breadcrumb leads back,
            // since there may be no rows here to click.
            if (!string.IsNullOrEmpty(detailMessage))
            {
                __builder.OpenElement(603, "div");
                __builder.AddAttribute(604, "class", "admin-empty home-detail-message");
                __builder.OpenElement(605, "p");
                __builder.AddContent(606, detailMessage);
                __builder.CloseElement();
                __builder.AddMarkupContent(607, "\r\n            ");
                __builder.AddMarkupContent(608, "<p>Click a breadcrumb above to navigate back.</p>");
                __builder.CloseElement();
            }
        }
        // The alert popup is one shared element outside every view. It exists while there are
        // details to show and is moved to popupX and popupY for the hovered dot.
        if (popupAlertDetails.Any())
        {
            __builder.OpenElement(609, "div");
            __builder.AddAttribute(610, "class", "adp-popup");
            // Visibility is a separate flag from existence, so the popup can be in the page with
            // its position set while still hidden.
            __builder.AddAttribute(611, "style", "left:" + popupX + "px; top:" + popupY + "px; visibility:" + (popupVisible ? "visible" : "hidden") + ";");
            __builder.AddAttribute(612, "id", "alert-dot-popup");
            // Hovering the popup cancels a pending hide that the dot's mouseout scheduled, so the
            // pointer can move from a dot into the popup; leaving the popup schedules the hide
            // again.
            __builder.AddAttribute(613, "onmouseover", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CancelHideAlertPopup));
            __builder.AddAttribute(614, "onmouseout", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ScheduleHideAlertPopup));
            __builder.AddMarkupContent(615, "<div class=\"adp-header\">Alerts</div>");
            // Only the first five details get rows; the overflow line below counts the rest.
            foreach (var detail in popupAlertDetails.Take(5))
            {
                var capturedDetail = detail;
                __builder.OpenElement(616, "div");
                // The hover highlight uses reference equality with hoveredDetail, so only this
                // exact detail object counts, not an equal copy.
                __builder.AddAttribute(617, "class", "adp-row " + (ReferenceEquals(hoveredDetail, capturedDetail) ? "adp-row-hovered" : string.Empty));
                __builder.AddAttribute(618, "onmouseover", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetPopupRowHover(capturedDetail, true)));
                __builder.AddAttribute(619, "onmouseout", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetPopupRowHover(capturedDetail, false)));
                // Clicking a row goes to that alert's target through NavigateToAlertDetail.
                __builder.AddAttribute(620, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => NavigateToAlertDetail(capturedDetail)));
                __builder.OpenElement(621, "div");
                __builder.AddAttribute(622, "class", "adp-dot");
                // Each row's marker uses popupAlertColor, the color of the dot that opened the
                // popup, so every row shares one color.
                __builder.AddAttribute(623, "style", "background-color:" + popupAlertColor + ";");
                __builder.CloseElement();
                __builder.AddMarkupContent(624, "\r\n                ");
                __builder.OpenElement(625, "div");
                __builder.AddAttribute(626, "class", "adp-body");
                __builder.OpenElement(627, "div");
                __builder.AddAttribute(628, "class", "adp-title");
                __builder.AddContent(629, capturedDetail.DisplayName);
                __builder.AddMarkupContent(630, "\r\n                        ");
                __builder.OpenElement(631, "span");
                __builder.AddAttribute(632, "class", "adp-level");
                __builder.AddContent(633, " (");
                __builder.AddContent(634, capturedDetail.LevelName);
                __builder.AddContent(635, ")");
                __builder.CloseElement();
                __builder.CloseElement();
                // The source line appears only when the detail has a key field display value.
                if (!string.IsNullOrEmpty(capturedDetail.KeyFieldDisplayValue))
                {
                    __builder.OpenElement(636, "div");
                    __builder.AddAttribute(637, "class", "adp-source");
                    __builder.AddContent(638, capturedDetail.KeyFieldDisplayValue);
                    __builder.CloseElement();
                }
                __builder.OpenElement(639, "div");
                __builder.AddAttribute(640, "class", "adp-summary");
                // A check-based alert shows the Summary of its first triggered check, and nothing
                // if none triggered. Any other alert compares two totals.
                if (capturedDetail.IsCheckBased)
                {
                    var triggered = capturedDetail.CheckResults.FirstOrDefault(c => c.Triggered);
                    if (triggered != null) __builder.AddContent(641, triggered.Summary());
                }
                else
                {
                    // The "0.#" format keeps at most one decimal. For example totals 12.34 and 10
                    // with labels Actual and Target read "Actual: 12.3 vs Target: 10", with Value2
                    // first.
                    __builder.AddContent(642, $"{capturedDetail.Value2Label}: {capturedDetail.Value2Total:0.#} vs {capturedDetail.Value1Label}: {capturedDetail.Value1Total:0.#}");
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(643, "\r\n                ");
                __builder.AddMarkupContent(644, "<div class=\"adp-nav\">View →</div>");
                __builder.CloseElement();
            }
            // With more than five details the overflow line names the rest, for example 8 details
            // show five rows and "and 3 more".
            if (popupAlertDetails.Count > 5)
            {
                __builder.OpenElement(645, "div");
                __builder.AddAttribute(646, "class", "adp-overflow");
                __builder.AddContent(647, "and ");
                __builder.AddContent(648, popupAlertDetails.Count - 5);
                __builder.AddMarkupContent(649, " more — see Alert Summary report");
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
    }
}
