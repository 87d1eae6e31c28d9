/*
 * Holds the enhancer settings for the portfolio merge view: trading sessions, a weekly window,
 * news, lot cap and daily profit and loss. Each [ObservableProperty] field becomes a public
 * property with the underscore dropped and the first letter capitalised, such as EnhSessFilterOn.
 * The generated property raises change notifications, so bindings and the generated OnXxxChanged
 * hooks see every edit.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Windows;
using SkiaSharp;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using AlraRen.Engine;
namespace AlraRen.App.ViewModels
{
    // ══════════════════════════════════════════════════════════════════════════
    // PortfolioMergeViewModel  (#F5.3)
    // ══════════════════════════════════════════════════════════════════════════


    // ═══════════════════════════════════════════════════════════════════════════
    // PortfolioMergeViewModel partial — Enhancer block
    // ═══════════════════════════════════════════════════════════════════════════

    public partial class PortfolioMergeViewModel
    {
        // ── Sessions, news, lot cap, daily P/L ───────────────────────────────

        [ObservableProperty] private bool _enhSessFilterOn = true;
        /// <summary>
        /// The daily window's start and end are each split into an hour field and a minute field,
        /// so the defaults give 08:00 to 16:30. Nothing here keeps hours within 0–23 or minutes
        /// within 0–59, or checks that the start comes before the end.
        /// </summary>
        [ObservableProperty] private int _enhSessStartH = 8;
        [ObservableProperty] private int _enhSessStartM = 0;
        [ObservableProperty] private int _enhSessEndH = 16;
        [ObservableProperty] private int _enhSessEndM = 30;
        [ObservableProperty] private double _enhSessFactor = 0.5;
        [ObservableProperty] private bool _enhSessCloseAtEnd = false;
        [ObservableProperty] private bool _mmSessDailyDefOn = false;
        /// <summary>
        /// The weekly window pairs a day, an hour and a minute for each end, so the defaults run
        /// from day 1 at 00:00 to day 5 at 23:59.
        /// </summary>
        [ObservableProperty] private bool _enhSessWeekEnable = true;
        [ObservableProperty] private int _enhSessWeekStartDay = 1;
        [ObservableProperty] private int _enhSessWeekStartH = 0;
        [ObservableProperty] private int _enhSessWeekStartM = 0;
        [ObservableProperty] private int _enhSessWeekEndDay = 5;
        [ObservableProperty] private int _enhSessWeekEndH = 23;
        [ObservableProperty] private int _enhSessWeekEndM = 59;
        [ObservableProperty] private bool _enhSessWeekClose = false;
        [ObservableProperty] private bool _mmSessWeekDefOn = false;
        [ObservableProperty] private bool _enhNews = false;
        [ObservableProperty] private int _enhNewsImpact = 3;
        [ObservableProperty] private int _enhNewsBefore = 30;
        [ObservableProperty] private int _enhNewsAfter = 30;
        /// <summary>
        /// The currency list is one comma-separated string, and nothing here splits, trims or
        /// checks it.
        /// </summary>
        [ObservableProperty] private string _enhNewsCurrencies = "USD,EUR,GBP,JPY,AUD,NZD,CAD,CHF";
        [ObservableProperty] private bool _enhNewsClose = false;
        /// <summary>
        /// The scan interval is in seconds with a default of 60, and the field accepts zero or
        /// negative values.
        /// </summary>
        [ObservableProperty] private int _enhNewsScanSec = 60;
        [ObservableProperty] private bool _mmNewsDefOn = false;
        [ObservableProperty] private bool _enhLotCap = false;
        [ObservableProperty] private double _enhLotCapMaxLots = 10;
        [ObservableProperty] private bool _mmLotCapDefOn = false;
        [ObservableProperty] private bool _enhDailyPl = false;
        /// <summary>
        /// These percentages are plain doubles with no range enforced, so the defaults of 0 and 100
        /// are stored as they are.
        /// </summary>
        [ObservableProperty] private double _enhDailyPlProfitPct = 0;
        [ObservableProperty] private bool _enhDailyPlCloseAll = false;
        [ObservableProperty] private double _enhDailyPlLossPct = 100;
        [ObservableProperty] private int _enhDailyPlAction = 0;
        [ObservableProperty] private double _enhDailyPlFactor = 50;
        [ObservableProperty] private bool _mmProfitTargetDefOn = false;
        [ObservableProperty] private bool _mmDailyLossDefOn = false;
        [ObservableProperty] private bool _enhConsecHalt = false;
    }
}
