/*
 * Holds bindable settings for the portfolio merge view model as private backing fields, which the
 * CommunityToolkit source generator turns into public properties that raise change notifications.
 * Each generated property name drops the underscore and capitalizes the first letter, so
 * _enhTimeStart becomes EnhTimeStart. The one rule between fields links the EnhDd flag to
 * EnhDdDefOn through a generated change hook.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AlraRen.App.ViewModels;

public partial class PortfolioMergeViewModel : ObservableObject
{
    /// <summary>
    /// All these fields start at zero or false when the view model is created.
    /// </summary>
    [ObservableProperty] private int _enhTimeStart;
    [ObservableProperty] private int _enhTimeEnd;
    [ObservableProperty] private double _enhTimeFactor;

    [ObservableProperty] private double _mmMartLotsStart;
    [ObservableProperty] private double _mmMartMultiplier;
    [ObservableProperty] private double _mmMartMaxRiskReset;
    [ObservableProperty] private int _mmMartMaxSteps;
    [ObservableProperty] private int _mmMartSlPtsFallback;
    [ObservableProperty] private bool _mmMartSeparateByDir;
    [ObservableProperty] private int _mmMartScopeMode;
    [ObservableProperty] private bool _mmAllowMartingale;

    [ObservableProperty] private bool _enhDd;
    [ObservableProperty] private bool _enhDdDefOn;
    [ObservableProperty] private bool _enhSpreadDefOn;
    [ObservableProperty] private bool _enhSessDailyDefOn;
    [ObservableProperty] private bool _enhSessWeekDefOn;
    [ObservableProperty] private bool _enhNewsDefOn;
    [ObservableProperty] private bool _enhLotCapDefOn;
    [ObservableProperty] private bool _enhProfitTargetDefOn;
    [ObservableProperty] private bool _enhDailyLossDefOn;
    [ObservableProperty] private bool _enhConsecHaltDefOn;
    [ObservableProperty] private bool _enhGlobalNBarsDefOn;
    [ObservableProperty] private bool _enhGlobalExitsDefOn;
    [ObservableProperty] private bool _enhAtrSlDefOn;
    [ObservableProperty] private bool _enhAtrTpDefOn;
    [ObservableProperty] private bool _enhAtrBeDefOn;
    [ObservableProperty] private bool _enhAtrTslDefOn;
    [ObservableProperty] private bool _enhDailyTradeLimitDefOn;
    [ObservableProperty] private bool _enhCooldownDefOn;
    [ObservableProperty] private bool _enhNewsNamedDefOn;
    [ObservableProperty] private bool _enhCsvLoggerDefOn;
    [ObservableProperty] private bool _enhSessionLotCapDefOn;
    [ObservableProperty] private bool _enhEnrichCommentDefOn;
    [ObservableProperty] private double _enhDdMaxPct;
    [ObservableProperty] private double _enhDdHalt;

    /// <summary>
    /// The generated EnhDd setter calls this after storing a new value, and skips it when the value
    /// is unchanged. Setting EnhDd to false leaves EnhDdDefOn as it was. Assigning EnhDdDefOn
    /// through its property raises its own change notification.
    /// </summary>
    partial void OnEnhDdChanged(bool value)
    {
        // Picking "DD % guard" locks "Default DD on" on (it is the same guard).
        if (value)
            EnhDdDefOn = true;
    }
}
