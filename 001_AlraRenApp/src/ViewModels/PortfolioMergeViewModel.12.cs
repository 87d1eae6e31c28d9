/*
 * Keeps grid-ATR and per-strategy position-cap settings as observable fields. The CommunityToolkit
 * source generator turns each field into a public property (for example, gridAtrVolumeScale
 * becomes GridAtrVolumeScale) that raises PropertyChanged when its value changes, so bound
 * controls stay in step.
 */
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlraRen.Engine;

namespace AlraRen.App.ViewModels;

public partial class PortfolioMergeViewModel : ObservableObject
{
    /// <summary>
    /// Starts at 1.0, the only double here with a non-zero default; every other double starts at
    /// 0.0.
    /// </summary>
    [ObservableProperty] double gridAtrVolumeScale = 1.0;

    [ObservableProperty] double gridAtrInitialLotOverride;

    /// <summary>
    /// Starts at 8; apart from perStrategyMaxPositions, every other int field starts at 0.
    /// </summary>
    [ObservableProperty] int gridAtrMaxPositions = 8;

    [ObservableProperty] double gridAtrMinIntervalHours;

    [ObservableProperty] bool gridAtrPairClosing;

    [ObservableProperty] double gridAtrTpCurrency;

    [ObservableProperty] double gridAtrSlCurrency;

    [ObservableProperty] double gridAtrSlPctEquity;

    [ObservableProperty] double gridAtrTrailArmCurrency;

    [ObservableProperty] double gridAtrTrailStepCurrency;

    [ObservableProperty] bool gridAtrPortfolioScope;

    /// <summary>
    /// The mode fields are plain ints, and the fields themselves place no range limit on the values
    /// they accept.
    /// </summary>
    [ObservableProperty] int gridAtrLegSltpMode;

    [ObservableProperty] double gridAtrMaxLotPerLeg;

    [ObservableProperty] bool gridAtrTrailStepWarn;

    [ObservableProperty] int gridAtrLayerMode;

    [ObservableProperty] int gridAtrEntryMode;

    [ObservableProperty] double gridAtrPendingOffsetPips;

    [ObservableProperty] int gridAtrPendingExpiryMode;

    [ObservableProperty] int gridAtrPendingExpiryBars;

    [ObservableProperty] int gridAtrPendingExpiryMinutes;

    [ObservableProperty] int gridAtrPortfolioMaxTotalPositions;

    [ObservableProperty] int gridAtrMaxConcurrentLosingBaskets;

    [ObservableProperty] double gridAtrMaxSymbolExposureLots;

    [ObservableProperty] bool gridAtrBasketDdEnable;

    [ObservableProperty] double gridAtrBasketDdPct;

    [ObservableProperty] int gridAtrBasketDdAction;

    [ObservableProperty] int gridAtrBasketDdCooldownMode;

    [ObservableProperty] double gridAtrBasketDdCooldownHours;

    [ObservableProperty] int gridAtrBasketDdCooldownBars;

    [ObservableProperty] int gridAtrRrMode;

    [ObservableProperty] double gridAtrRrRatio;

    /// <summary>
    /// Every bool field here starts false, so this cap begins switched off.
    /// </summary>
    [ObservableProperty] bool perStrategyPositionCapEnabled;

    [ObservableProperty] bool perStrategyPositionCapDefOn;

    /// <summary>
    /// Starts at 1.
    /// </summary>
    [ObservableProperty] int perStrategyMaxPositions = 1;
}
