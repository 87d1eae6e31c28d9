/*
 * Reacts to property changes on the portfolio merge view model through the toolkit's generated
 * partial On...Changed hooks. Most enhancement toggles go to OnEnhancementModuleChanged, and the
 * metadata settings go to UpdateMetadataPreview. The main rule keeps a single lot-sizing source:
 * enabling Money Management, Grid Points or Grid ATR turns off the other two and zeros a positive
 * martingale multiplier, and a positive multiplier is reset while any of them is on. The shared
 * _lotSizingGuard flag marks these cascaded writes, so the handlers they trigger return early
 * instead of running the exclusion again.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlraRen.App.Services;
using AlraRen.Engine;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using System.Linq;
using System.Windows;
using EAEnhancer.Licensing;

namespace AlraRen.App.ViewModels;

public partial class PortfolioMergeViewModel : ObservableObject
{
    /// <summary>
    /// Keeps only letters and digits and lowercases them with the invariant culture, so "Grid-ATR
    /// 2" becomes "gridatr2". Input with no letters or digits gives an empty string.
    /// </summary>
    internal static string NormalizeKey(string text) => new string(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Matches by ordinal, case-sensitive prefix, so "GridAtrEnabled" counts but "gridAtr" does
    /// not.
    /// </summary>
    internal static bool IsGridOrPositionCapProperty(System.Reflection.PropertyInfo p) => p.Name.StartsWith("GridPoints", StringComparison.Ordinal)
        || p.Name.StartsWith("GridAtr", StringComparison.Ordinal)
        || p.Name.StartsWith("PerStrategyPositionCap", StringComparison.Ordinal);

    /// <summary>
    /// Produces the same result as NormalizeKey for the same input.
    /// </summary>
    internal static string NormalizeLabel(string text) => new string(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    partial void OnBaseMagicChanged(int value) => ReassignMagic();

    partial void OnSymbolOverridesChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnPeriodOverridesChanged(bool value) => OnEnhancementModuleChanged(value);

    /// <summary>
    /// Keeps OutputVisible in step with HasOutput. It also raises change notifications for the
    /// dependent display properties and has the toggle command re-query whether it can run.
    /// </summary>
    partial void OnHasOutputChanged(bool value)
    {
        OutputVisible = value;
        OnPropertyChanged("ShowGeneratedSource");
        OnPropertyChanged("ShowGeneratedCode");
        OnPropertyChanged("OutputToggleLabel");
        ToggleOutputCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The toggle command is re-queried on busy changes so its enabled state follows IsBusy.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => ToggleOutputCommand.NotifyCanExecuteChanged();

    partial void OnMartingaleMultiplierChanged(double value)
    {
        // Set while a lot-sizing handler is writing properties. Returning here stops cascaded
        // writes from re-entering this check or warning twice.
        if (_lotSizingGuard)
            return;
        // A zero or negative multiplier never conflicts, so it is left as is. This also ends the
        // callback raised by the reset to 0 below.
        if (value <= 0d)
            return;
        // With none of the three modules on, the multiplier stands and Portfolio Inputs drive
        // sizing.
        if (!MmEnable && !GridPointsEnabled && !GridAtrEnabled)
            return;

        // The guard must be raised before the property write below, because that write raises this
        // handler again.
        _lotSizingGuard = true;
        try
        {
            var activeSources = new List<string>();
            if (MmEnable)
                activeSources.Add("Money Management Suite");
            if (GridPointsEnabled)
                activeSources.Add("Grid Points");
            if (GridAtrEnabled)
                activeSources.Add("Grid ATR");

            // Example: with MmEnable and GridAtrEnabled on, entering 1.5 resets the multiplier to
            // 0. Status then names "Money Management Suite / Grid ATR" as the owners.
            MartingaleMultiplier = 0d;
            Status = "SELNOTO Martingale blocked while " + string.Join(" / ", activeSources) + " owns lot sizing. Set multiplier only with Portfolio Inputs alone.";
            WarnLotSizing("SELNOTO Martingale blocked",
                "SELNOTO Martingale multiplier cannot be used while another lot-sizing source is active:\n• " + string.Join("\n• ", activeSources) +
                "\n\nTurn those off first, or leave Martingale at 0 and use the active module only.");
        }
        finally
        {
            // The finally block clears the guard even if the warning throws, so later changes are
            // not silently ignored.
            _lotSizingGuard = false;
        }
    }

    partial void OnHideSelnotoInputsChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnHideStrategyInputsChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnMetadataDescriptionEnabledChanged(bool value) => UpdateMetadataPreview();

    partial void OnMetadataDescriptionModeChanged(string value) => UpdateMetadataPreview();

    partial void OnMmEnableChanged(bool value)
    {
        // Here MmEnable was switched off by another handler's cascade, so only the summary is
        // refreshed.
        if (_lotSizingGuard)
        {
            RefreshSummary();
            return;
        }

        // Only enabling claims lot sizing. Disabling just refreshes the summary below.
        if (value)
        {
            _lotSizingGuard = true;
            try
            {
                var disabled = new List<string>();
                if (GridPointsEnabled)
                {
                    // Each write here fires the matching handler. That handler sees the guard and
                    // only refreshes the summary.
                    GridPointsEnabled = false;
                    disabled.Add("Grid Points");
                }
                if (GridAtrEnabled)
                {
                    GridAtrEnabled = false;
                    disabled.Add("Grid ATR");
                }
                if (MartingaleMultiplier > 0d)
                {
                    // Writing 0 here fires OnMartingaleMultiplierChanged, which returns at once
                    // because of the guard.
                    MartingaleMultiplier = 0d;
                    disabled.Add("SELNOTO Martingale mult. (set to 0)");
                }

                Status = disabled.Count > 0
                    ? "Money Management Suite is now the lot-sizing source. Disabled: " + string.Join(", ", disabled) + "."
                    : "Money Management Suite enabled as the lot-sizing source.";
                // Status is always updated, but the warning dialog appears only when something was
                // actually switched off.
                if (disabled.Count > 0)
                {
                    WarnLotSizing("Lot sizing — one source only",
                        "Money Management Suite is now the primary lot-sizing source.\n\nThese were turned off to avoid stacking:\n• " + string.Join("\n• ", disabled) +
                        "\n\nNHS MM replaces SELNOTO Entry/Max sizing at runtime. Do not stack with Grid or SELNOTO Martingale.");
                }
            }
            finally
            {
                _lotSizingGuard = false;
            }
        }

        // The summary is refreshed after both enabling and disabling.
        RefreshSummary();
    }

    partial void OnEnhDdChanged(bool value)
    {
        // Picking "DD % guard" locks "Default DD on" on (it is the same guard).
        if (value)
            EnhDdDefOn = true;
        OnEnhancementModuleChanged(value);
    }

    partial void OnEnhSpreadChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnEnhExecRetryChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnEnhWinChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnEnhLossChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnEnhSessionChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnEnhNewsChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnEnhLotCapChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnEnhDailyPlChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnEnhConsecHaltChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnEnhGlobalNBarsChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnEnhGlobalExitsChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnEnhAtrSlChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnEnhAtrTpChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnEnhAtrBeChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnEnhAtrTslChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnEnhDailyTradeLimitChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnEnhOrdersPerBarChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnEnhCooldownChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnEnhNewsNamedChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnEnhCsvLoggerChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnEnhSessionLotCapChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnEnhEnrichCommentChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnEnhVerboseChanged(bool value) => OnEnhancementModuleChanged(value);

    partial void OnPortfolioDashboardEnabledChanged(bool value) => OnEnhancementModuleChanged(value);

    /// <summary>
    /// Follows the same exclusion pattern as OnMmEnableChanged, clearing Grid ATR, Money Management
    /// and the martingale multiplier.
    /// </summary>
    partial void OnGridPointsEnabledChanged(bool value)
    {
        if (_lotSizingGuard)
        {
            RefreshSummary();
            return;
        }

        if (value)
        {
            _lotSizingGuard = true;
            try
            {
                // Enabling a grid forces EnhEnable on. Disabling the grid later does not turn
                // EnhEnable back off.
                EnhEnable = true;
                var disabled = new List<string>();
                if (GridAtrEnabled)
                {
                    GridAtrEnabled = false;
                    disabled.Add("Grid ATR");
                }
                if (MmEnable)
                {
                    MmEnable = false;
                    disabled.Add("Money Management Suite");
                }
                if (MartingaleMultiplier > 0d)
                {
                    MartingaleMultiplier = 0d;
                    disabled.Add("SELNOTO Martingale mult. (set to 0)");
                }

                Status = disabled.Count > 0
                    ? "Grid Points is now the lot-sizing source. Disabled: " + string.Join(", ", disabled) + "."
                    : "Grid Points enabled as the lot-sizing source.";
                if (disabled.Count > 0)
                {
                    WarnLotSizing("Lot sizing — one source only",
                        "Grid (Points) is now the primary lot-sizing source.\n\nThese were turned off to avoid stacking:\n• " + string.Join("\n• ", disabled) +
                        "\n\nUse Portfolio Inputs for baseline SELNOTO lots, or Money Management, or one Grid — not together.");
                }
            }
            finally
            {
                _lotSizingGuard = false;
            }
        }

        RefreshSummary();
    }

    /// <summary>
    /// Mirrors OnGridPointsEnabledChanged, with Grid Points being cleared instead of Grid ATR.
    /// </summary>
    partial void OnGridAtrEnabledChanged(bool value)
    {
        if (_lotSizingGuard)
        {
            RefreshSummary();
            return;
        }

        if (value)
        {
            _lotSizingGuard = true;
            try
            {
                // Enabling EnhEnable happens under the guard, before any other source is cleared.
                EnhEnable = true;
                var disabled = new List<string>();
                if (GridPointsEnabled)
                {
                    GridPointsEnabled = false;
                    disabled.Add("Grid Points");
                }
                if (MmEnable)
                {
                    MmEnable = false;
                    disabled.Add("Money Management Suite");
                }
                if (MartingaleMultiplier > 0d)
                {
                    MartingaleMultiplier = 0d;
                    disabled.Add("SELNOTO Martingale mult. (set to 0)");
                }

                // Example: turning Grid ATR on while Grid Points is on and the multiplier is 2
                // disables both. Status lists "Grid Points, SELNOTO Martingale mult. (set to 0)".
                Status = disabled.Count > 0
                    ? "Grid ATR is now the lot-sizing source. Disabled: " + string.Join(", ", disabled) + "."
                    : "Grid ATR enabled as the lot-sizing source.";
                if (disabled.Count > 0)
                {
                    WarnLotSizing("Lot sizing — one source only",
                        "Grid (ATR) is now the primary lot-sizing source.\n\nThese were turned off to avoid stacking:\n• " + string.Join("\n• ", disabled) +
                        "\n\nUse Portfolio Inputs for baseline SELNOTO lots, or Money Management, or one Grid — not together.");
                }
            }
            finally
            {
                _lotSizingGuard = false;
            }
        }

        RefreshSummary();
    }

    partial void OnPerStrategyPositionCapEnabledChanged(bool value) => OnEnhancementModuleChanged(value);

    /// <summary>
    /// Changing the multi-symbol setting also changes the text of DimensionModeSummary, so its
    /// notification is raised here.
    /// </summary>
    partial void OnMultiSymbolEnabledChanged(bool value)
    {
        OnEnhancementModuleChanged(value);
        OnPropertyChanged("DimensionModeSummary");
    }

    /// <summary>
    /// Multi-timeframe changes affect the same DimensionModeSummary text, so they raise the same
    /// notification.
    /// </summary>
    partial void OnMultiTimeframeEnabledChanged(bool value)
    {
        OnEnhancementModuleChanged(value);
        OnPropertyChanged("DimensionModeSummary");
    }
}
