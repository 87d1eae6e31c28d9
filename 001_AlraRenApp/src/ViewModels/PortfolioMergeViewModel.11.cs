/*
 * Holds the editable settings of the merge view model as fields marked with the toolkit's
 * ObservableProperty attribute. At build time the toolkit's source generator turns each field into
 * a public property with a capitalized name (gridAtrPeriod becomes GridAtrPeriod) that raises
 * change notifications. Bindings and the other parts of this partial class read and write the
 * values through those generated properties, and the field initializers are only their starting
 * defaults.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlraRen.App.Services;
using AlraRen.Engine;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;

namespace AlraRen.App.ViewModels;

public partial class PortfolioMergeViewModel : ObservableObject
{
    /// <summary>
    /// The generator requires the enclosing class to be partial. Assigning a field directly skips
    /// change notification, so code should set the generated property instead.
    /// </summary>
    [ObservableProperty]
    private double gridPointsTrailArmCurrency = 20.0;

    [ObservableProperty]
    private double gridPointsTrailStepCurrency = 0.0;

    [ObservableProperty]
    private bool gridPointsTrailStepWarn = false;

    /// <summary>
    /// Mode selections are plain ints starting at 0, and nothing here limits their range, so every
    /// reader must agree on what each integer means.
    /// </summary>
    [ObservableProperty]
    private int gridPointsLayerMode = 0;

    [ObservableProperty]
    private int gridPointsEntryMode = 0;

    [ObservableProperty]
    private double gridPointsPendingOffsetPips = 0.0;

    [ObservableProperty]
    private int gridPointsPendingExpiryMode = 0;

    [ObservableProperty]
    private int gridPointsPendingExpiryBars = 0;

    [ObservableProperty]
    private int gridPointsPendingExpiryMinutes = 0;

    [ObservableProperty]
    private int gridPointsPortfolioMaxTotalPositions = 0;

    [ObservableProperty]
    private int gridPointsMaxConcurrentLosingBaskets = 0;

    [ObservableProperty]
    private double gridPointsMaxSymbolExposureLots = 0.0;

    /// <summary>
    /// This flag starts false while the percentage below already holds 10.0, so that value is in
    /// place before the flag is switched on.
    /// </summary>
    [ObservableProperty]
    private bool gridPointsBasketDdEnable = false;

    [ObservableProperty]
    private double gridPointsBasketDdPct = 10.0;

    [ObservableProperty]
    private int gridPointsBasketDdAction = 0;

    [ObservableProperty]
    private int gridPointsBasketDdCooldownMode = 0;

    [ObservableProperty]
    private double gridPointsBasketDdCooldownHours = 24.0;

    [ObservableProperty]
    private int gridPointsBasketDdCooldownBars = 0;

    [ObservableProperty]
    private int gridPointsRrMode = 0;

    [ObservableProperty]
    private double gridPointsRrRatio = 1.0;

    [ObservableProperty]
    private double gridPointsSlPctEquity = 0.25;

    [ObservableProperty]
    private double gridPointsMaxLotPerLeg = 0.0;

    [ObservableProperty]
    private bool gridPointsPortfolioScope = false;

    [ObservableProperty]
    private int gridPointsLegSltpMode = 0;

    [ObservableProperty]
    private bool gridAtrEnabled = false;

    [ObservableProperty]
    private bool gridAtrDefOn = false;

    [ObservableProperty]
    private int gridAtrPeriod = 14;

    [ObservableProperty]
    private double gridAtrStepMultiplier = 2.0;

    /// <summary>
    /// The integer literal 0 converts implicitly to 0.0 for this double field.
    /// </summary>
    [ObservableProperty]
    private double gridAtrStepEmaAlpha = 0;

    /// <summary>
    /// Sizing choices are free strings defaulting to "Equal", and nothing here restricts them to a
    /// fixed set.
    /// </summary>
    [ObservableProperty]
    private string gridAtrDistanceSizing = "Equal";

    [ObservableProperty]
    private double gridAtrDistanceIncrement = 1;

    [ObservableProperty]
    private double gridAtrDistanceScale = 1;

    [ObservableProperty]
    private string gridAtrVolumeSizing = "Equal";

    [ObservableProperty]
    private double gridAtrVolumeIncrement = 1;
}
