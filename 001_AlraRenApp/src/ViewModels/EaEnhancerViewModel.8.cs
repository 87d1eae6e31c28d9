using System.Diagnostics.CodeAnalysis;
using AlraRen.Engine.DashboardRuntime;
using AlraRen.App.Services;
using Trading.Common.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlraRen.Engine;
using AlraRen.Engine.Compiler;
using AlraRen.Engine.Diagnostics;
using AlraRen.Engine.Models;
using SkiaSharp;

namespace AlraRen.App.ViewModels;

/// <summary>
/// Main ViewModel for the EA Enhancer application.
/// </summary>
public partial class EaEnhancerViewModel
{
    /// <summary>
    /// Gets or sets the developer name for the Portfolio Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial string PortfolioDashboardDeveloperName { get; set; }

    /// <summary>
    /// Gets or sets the daily loss limit for the Portfolio Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial double PortfolioDashboardDailyLoss { get; set; }

    /// <summary>
    /// Gets or sets the maximum drawdown limit for the Portfolio Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial double PortfolioDashboardMaxDd { get; set; }

    /// <summary>
    /// Gets or sets the warning threshold for margin usage on the Portfolio Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial double PortfolioDashboardMarginWarn { get; set; }

    /// <summary>
    /// Gets or sets the margin lock threshold for the Portfolio Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial double PortfolioDashboardMarginLock { get; set; }

    /// <summary>
    /// Gets or sets the maximum risk percentage for the Portfolio Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial double PortfolioDashboardMaxRisk { get; set; }

    /// <summary>
    /// Gets or sets the X position of the Portfolio Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial int PortfolioDashboardPosX { get; set; }

    /// <summary>
    /// Gets or sets the Y position of the Portfolio Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial int PortfolioDashboardPosY { get; set; }

    /// <summary>
    /// Gets or sets the width of the Portfolio Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial int PortfolioDashboardWidth { get; set; }

    /// <summary>
    /// Gets or sets the timer interval for the Portfolio Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial int PortfolioDashboardTimer { get; set; }

    /// <summary>
    /// Gets or sets the theme selection for the Portfolio Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial int PortfolioDashboardTheme { get; set; }

    /// <summary>
    /// Gets or sets the default tab selection for the Portfolio Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial int PortfolioDashboardDefaultTab { get; set; }

    /// <summary>
    /// Gets or sets the status duration for the Portfolio Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial int PortfolioDashboardStatusDuration { get; set; }

    /// <summary>
    /// Gets or sets whether the kill switch is enabled for the Portfolio Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial bool PortfolioDashboardKillSwitch { get; set; }

    /// <summary>
    /// Gets or sets whether the Portfolio Dashboard state persists.
    /// </summary>
    [ObservableProperty]
    public partial bool PortfolioDashboardPersist { get; set; }

    /// <summary>
    /// Gets or sets whether the Portfolio Dashboard status bar is enabled.
    /// </summary>
    [ObservableProperty]
    public partial bool PortfolioDashboardStatusBar { get; set; }

    /// <summary>
    /// Gets or sets whether the Portfolio Dashboard starts tiled.
    /// </summary>
    [ObservableProperty]
    public partial bool PortfolioDashboardTiledStart { get; set; }

    /// <summary>
    /// Gets or sets whether the MM Dashboard is enabled.
    /// </summary>
    [ObservableProperty]
    public partial bool MmDashboardEnabled { get; set; }

    /// <summary>
    /// Gets or sets whether the MM Dashboard is on by default.
    /// </summary>
    [ObservableProperty]
    public partial bool MmDashboardDefaultOn { get; set; }

    /// <summary>
    /// Gets or sets the display name of the MM Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial string MmDashboardDisplayName { get; set; }

    /// <summary>
    /// Gets or sets the fallback name of the MM Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial string MmDashboardNameFallback { get; set; }

    /// <summary>
    /// Gets or sets the daily loss limit for the MM Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial double MmDashboardDailyLoss { get; set; }

    /// <summary>
    /// Gets or sets the maximum drawdown limit for the MM Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial double MmDashboardMaxDd { get; set; }

    /// <summary>
    /// Gets or sets the warning threshold for margin usage on the MM Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial double MmDashboardMarginWarn { get; set; }

    /// <summary>
    /// Gets or sets the margin lock threshold for the MM Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial double MmDashboardMarginLock { get; set; }

    /// <summary>
    /// Gets or sets the maximum risk percentage for the MM Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial double MmDashboardMaxRisk { get; set; }

    /// <summary>
    /// Gets or sets the X position of the MM Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial int MmDashboardPosX { get; set; }

    /// <summary>
    /// Gets or sets the Y position of the MM Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial int MmDashboardPosY { get; set; }

    /// <summary>
    /// Gets or sets the width of the MM Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial int MmDashboardWidth { get; set; }

    /// <summary>
    /// Gets or sets the timer interval for the MM Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial int MmDashboardTimer { get; set; }

    /// <summary>
    /// Gets or sets the theme selection for the MM Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial int MmDashboardTheme { get; set; }

    /// <summary>
    /// Gets or sets the default tab selection for the MM Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial int MmDashboardDefaultTab { get; set; }

    /// <summary>
    /// Gets or sets the status duration for the MM Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial int MmDashboardStatusDuration { get; set; }

    /// <summary>
    /// Gets or sets whether the kill switch is enabled for the MM Dashboard.
    /// </summary>
    [ObservableProperty]
    public partial bool MmDashboardKillSwitch { get; set; }

    /// <summary>
    /// Gets or sets whether the MM Dashboard state persists.
    /// </summary>
    [ObservableProperty]
    public partial bool MmDashboardPersist { get; set; }
}
