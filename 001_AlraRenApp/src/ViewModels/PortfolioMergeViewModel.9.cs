/*
 * Holds the settings of several filters as observable fields. For each private field marked with
 * ObservableProperty, the CommunityToolkit generator creates a public property, so
 * _enhConsecHaltCount becomes EnhConsecHaltCount. Setting that property raises property-changed
 * notifications, which lets bound views pick up edits. Every bool here starts false, so each group
 * begins switched off.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using AlraRen.Engine;

namespace AlraRen.App.ViewModels;

public partial class PortfolioMergeViewModel : ObservableObject
{
    // -- Consecutive-Halt filter -----------------------------------------------------

    [ObservableProperty] private int _enhConsecHaltCount = 2;
    /// <summary>
    /// The cooldown is a double, so fractional values are allowed, such as 1.5 beside the default
    /// of 24.0.
    /// </summary>
    [ObservableProperty] private double _enhConsecHaltCooldownHrs = 24.0;
    /// <summary>
    /// Each group keeps its Mm...DefOn flag apart from its Enh switch, and both start false.
    /// </summary>
    [ObservableProperty] private bool _mmConsecHaltDefOn = false;

    // -- N-Bars-Total filter ---------------------------------------------------------

    [ObservableProperty] private bool _enhGlobalNBars = false;
    [ObservableProperty] private int _enhGlobalNBarsCount = 2000;
    [ObservableProperty] private bool _mmGlobalNBarsDefOn = false;

    // -- TP/BE Consecutive Exits filter ----------------------------------------------

    [ObservableProperty] private bool _enhGlobalExits = false;
    /// <summary>
    /// These are three separate integer counts with defaults of 3, 15 and 20, one for each kind of
    /// exit.
    /// </summary>
    [ObservableProperty] private int _enhGlobalExitsSl = 3;
    [ObservableProperty] private int _enhGlobalExitsTp = 20;
    [ObservableProperty] private int _enhGlobalExitsBe = 15;
    [ObservableProperty] private bool _mmGlobalExitsDefOn = false;

    // -- Dynamic ATR SL filter -------------------------------------------------------

    [ObservableProperty] private bool _enhAtrSl = false;
    [ObservableProperty] private int _enhAtrSlPeriod = 14;
    [ObservableProperty] private double _enhAtrSlMultiplier = 1.0;
    /// <summary>
    /// The timeframe is an integer. The SL, TP and BE groups all default it to 60.
    /// </summary>
    [ObservableProperty] private int _enhAtrSlTimeframe = 60;
    [ObservableProperty] private double _enhAtrSlMinPts = 5.0;
    [ObservableProperty] private double _enhAtrSlMaxPts = 50.0;
    [ObservableProperty] private bool _mmAtrSlDefOn = false;

    // -- Dynamic ATR TP filter -------------------------------------------------------

    [ObservableProperty] private bool _enhAtrTp = false;
    [ObservableProperty] private int _enhAtrTpPeriod = 14;
    /// <summary>
    /// The TP defaults are twice the SL ones: a multiplier of 2.0 against 1.0, and a range of
    /// 10–100 against 5–50.
    /// </summary>
    [ObservableProperty] private double _enhAtrTpMultiplier = 2.0;
    [ObservableProperty] private int _enhAtrTpTimeframe = 60;
    [ObservableProperty] private double _enhAtrTpMinPts = 10.0;
    [ObservableProperty] private double _enhAtrTpMaxPts = 100.0;
    [ObservableProperty] private bool _mmAtrTpDefOn = false;

    // -- Dynamic ATR BE filter -------------------------------------------------------

    [ObservableProperty] private bool _enhAtrBe = false;
    [ObservableProperty] private int _enhAtrBePeriod = 14;
    [ObservableProperty] private double _enhAtrBeMultiplier = 1.0;
    /// <summary>
    /// Only the BE group has this extra buffer value, which defaults to 1.0.
    /// </summary>
    [ObservableProperty] private double _enhAtrBeBuffer = 1.0;
    [ObservableProperty] private int _enhAtrBeTimeframe = 60;
    [ObservableProperty] private double _enhAtrBeMinPts = 5.0;
    [ObservableProperty] private double _enhAtrBeMaxPts = 50.0;
    [ObservableProperty] private bool _mmAtrBeDefOn = false;

    // -- Dynamic ATR TSL filter ------------------------------------------------------

    [ObservableProperty] private bool _enhAtrTsl = false;
    /// <summary>
    /// The TSL group uses the same default period of 14 as the SL, TP and BE groups.
    /// </summary>
    [ObservableProperty] private int _enhAtrTslPeriod = 14;
}
