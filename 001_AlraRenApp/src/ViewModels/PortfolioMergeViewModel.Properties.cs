/*
 * Holds user-editable settings for drawdown limits, spread limits, execution retries, win and loss
 * adjustments and sessions as fields of this partial view model. For each [ObservableProperty]
 * field, the CommunityToolkit source generator emits a public property named without the
 * underscore and with a capital first letter, such as EnhDdDailyPct. That property raises
 * PropertyChanged when its value changes, so bound views update. The initializers are starting
 * defaults, and fields without one start at zero or false.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlraRen.App.Services;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;

namespace AlraRen.App.ViewModels;

public partial class PortfolioMergeViewModel : ObservableObject
{
    // ---- DD/Spread/Exec input properties ----
    [ObservableProperty] private double _enhDdFactor = 2.0;
    /// <summary>
    /// The daily, weekly, total and trail limits each come as a percent, an integer action and a
    /// factor.
    /// </summary>
    [ObservableProperty] private double _enhDdDailyPct = 4.0;
    [ObservableProperty] private int _enhDdDailyAction;
    [ObservableProperty] private double _enhDdDailyFactor = 0.5;
    [ObservableProperty] private double _enhDdWeeklyPct = 8.0;
    [ObservableProperty] private int _enhDdWeeklyAction;
    [ObservableProperty] private double _enhDdWeeklyFactor = 0.5;
    [ObservableProperty] private double _enhDdTotalPct = 15.0;
    [ObservableProperty] private int _enhDdTotalAction;
    [ObservableProperty] private double _enhDdTotalFactor = 0.3;
    /// <summary>
    /// With no initializer, the trail percent starts at 0 while its factor starts at 0.3.
    /// </summary>
    [ObservableProperty] private double _enhDdTrailPct;
    [ObservableProperty] private int _enhDdTrailAction;
    [ObservableProperty] private double _enhDdTrailFactor = 0.3;
    [ObservableProperty] private bool _enhDdNotify;
    [ObservableProperty] private bool _enhDdAlert;
    /// <summary>
    /// The cooldown mode starts at 1, with 4 hours and 0 bars.
    /// </summary>
    [ObservableProperty] private int _enhDdCooldownMode = 1;
    [ObservableProperty] private double _enhDdCooldownHrs = 4.0;
    [ObservableProperty] private int _enhDdCooldownBars;

    [ObservableProperty] private bool _enhSpread;
    [ObservableProperty] private double _enhSpreadMaxPts = 30.0;
    [ObservableProperty] private bool _mmSpreadDefOn;

    [ObservableProperty] private bool _enhExecRetry;
    /// <summary>
    /// The count of 3 and the 250 ms wait are only defaults, and nothing here bounds them.
    /// </summary>
    [ObservableProperty] private int _enhExecRetryCount = 3;
    [ObservableProperty] private int _enhExecRetryWaitMs = 250;
    [ObservableProperty] private bool _enhExecRetryTransientOnly = true;

    [ObservableProperty] private bool _enhWin;
    /// <summary>
    /// The explicit false equals the default bool value; the win and loss groups mirror each other,
    /// each with a 20 percent step and a cap or floor of zero.
    /// </summary>
    [ObservableProperty] private bool _enhWinDefOn = false;
    [ObservableProperty] private double _enhWinBoostPct = 20.0;
    [ObservableProperty] private double _enhWinMaxBoost = 0.0;

    [ObservableProperty] private bool _enhLoss;
    [ObservableProperty] private bool _enhLossDefOn = false;
    [ObservableProperty] private double _enhLossReducePct = 20.0;
    [ObservableProperty] private double _enhLossMinFloor = 0.0;
    [ObservableProperty] private int _enhLossMaxConsec = 0;

    // ---- Session plus (enhancer side) ----
    [ObservableProperty] private bool _enhSession;
    /// <summary>
    /// The generated property is EnhSessDailyEnable, which starts false.
    /// </summary>
    [ObservableProperty] private bool _enhSessDailyEnable;
}
