using System.Windows;
using System.Windows.Controls;

namespace AlraRen.App.Services;

/// <summary>
/// Application-wide tooltip behaviour, set once at start-up: tooltips also show on disabled
/// controls (where they say why a command is unavailable) and stay up long enough to read.
/// </summary>
public static class UiTooltipService
{
    public static void Initialize()
    {
        ToolTipService.ShowOnDisabledProperty.OverrideMetadata(typeof(DependencyObject), new FrameworkPropertyMetadata(true));
        ToolTipService.ShowDurationProperty.OverrideMetadata(typeof(DependencyObject), new FrameworkPropertyMetadata(30000));
    }
}
