/*
 * Positional record bundling what an alert popup needs: an element reference, the alert details,
 * and the row it anchors to.
 */
using Microsoft.AspNetCore.Components;
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

public record ShowAlertPopupArgs(
    ElementReference DotRef,
    List<AlertDetail> Details,
    DynamicRow AnchorRow);
