/*
 * Declares bindable settings for the Portfolio Merge tab, grouped by enhancement: on/off flags,
 * numeric parameters and text values. Each partial property carries the CommunityToolkit MVVM
 * ObservableProperty attribute, so its source generator supplies the implementing part, which
 * stores the value and raises property-change notifications when it changes, keeping a bound view
 * in step. Values without an initializer start at the type default: false, 0 or 0.0.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AlraRen.App.ViewModels;

/// <summary>
/// View-model for the Portfolio Merge & Dashboard tab.
/// </summary>
public partial class PortfolioMergeViewModel : ObservableObject
{
    // E2: ATR-Dynamic TSL
    [ObservableProperty] public partial double EnhAtrTslMultiplier { get; set; }
    [ObservableProperty] public partial int EnhAtrTslTimeframe { get; set; }
    /// <summary>
    /// This and the maximum below both start at 0.0, and nothing here checks their range or orders
    /// them, so any double can be stored.
    /// </summary>
    [ObservableProperty] public partial double EnhAtrTslMinPts { get; set; }
    [ObservableProperty] public partial double EnhAtrTslMaxPts { get; set; }
    [ObservableProperty] public partial bool MmAtrTslDefOn { get; set; }

    // E4: Daily Trade Limit
    [ObservableProperty] public partial bool EnhDailyTradeLimit { get; set; }
    [ObservableProperty] public partial int EnhDailyTradeLimitMax { get; set; }
    [ObservableProperty] public partial bool MmDailyTradeLimitDefOn { get; set; }

    // E5: Orders Per Bar Cap
    [ObservableProperty] public partial bool EnhOrdersPerBar { get; set; }
    [ObservableProperty] public partial bool EnhOrdersPerBarDefOn { get; set; }
    [ObservableProperty] public partial int EnhOrdersPerBarMax { get; set; }
    [ObservableProperty] public partial bool EnhOrdersPerBarNetLongShort { get; set; }
    [ObservableProperty] public partial bool MmOrdersPerBarDefOn { get; set; }

    // E6: Subsequent Trade Cooldown
    [ObservableProperty] public partial bool EnhCooldown { get; set; }
    [ObservableProperty] public partial int EnhCooldownSecs { get; set; }
    [ObservableProperty] public partial bool MmCooldownDefOn { get; set; }

    // E7: News-Filter Event Whitelist
    [ObservableProperty] public partial bool EnhNewsNamed { get; set; }
    /// <summary>
    /// The empty-string initializer means a binding reads an empty value rather than null before
    /// anything assigns it; the same holds for the other two string properties.
    /// </summary>
    [ObservableProperty] public partial string EnhNewsNamedEvents { get; set; } = string.Empty;
    [ObservableProperty] public partial bool MmNewsNamedDefOn { get; set; }

    // E8: Trade-Decision CSV Logger
    [ObservableProperty] public partial bool EnhCsvLogger { get; set; }
    [ObservableProperty] public partial string EnhCsvLoggerFile { get; set; } = string.Empty;
    [ObservableProperty] public partial bool MmCsvLoggerDefOn { get; set; }

    // E9: Session-Averaging Lot Cap
    [ObservableProperty] public partial bool EnhSessionLotCap { get; set; }
    [ObservableProperty] public partial double EnhSessionLotCapBaseLots { get; set; }
    [ObservableProperty] public partial double EnhSessionLotCapFactor { get; set; }
    /// <summary>
    /// The start and end hour both begin at 0, and this code does not limit them to any hour range.
    /// </summary>
    [ObservableProperty] public partial int EnhSessionLotCapStartH { get; set; }
    [ObservableProperty] public partial int EnhSessionLotCapEndH { get; set; }
    [ObservableProperty] public partial bool MmSessionLotCapDefOn { get; set; }

    // E10: Trade-Decision Comment Logger
    [ObservableProperty] public partial bool EnhEnrichComment { get; set; }
    [ObservableProperty] public partial string EnhEnrichCommentPrefix { get; set; } = string.Empty;
    [ObservableProperty] public partial bool MmEnrichCommentDefOn { get; set; }
    [ObservableProperty] public partial bool EnhVerbose { get; set; }

    /// <summary>
    /// Like every flag here, this starts false until something assigns it.
    /// </summary>
    [ObservableProperty] public partial bool PortfolioDashboardEnabled { get; set; }

    [ObservableProperty] public partial bool PortfolioDashboardDefaultOn { get; set; }
}
