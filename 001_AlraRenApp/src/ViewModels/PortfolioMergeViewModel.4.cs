/*
 * Turns the view model's settings into the option objects used for generation, and loads grid
 * settings back from a loose key/value dictionary. ApplyAdvancedEnhancementsDictionary finds
 * writable public properties by reflection, matches them to "grid_"-prefixed keys after
 * normalization, converts each value to the property's type and then raises change notifications
 * for two summary properties. GetPortfolioGenerateOptions gathers the base settings and adds the
 * flat enhancement dictionary, dashboard settings and advanced grid options from the private
 * builders only when EnhEnable is true; otherwise it puts an empty dictionary, a disabled
 * dashboard and null in those slots. Metadata description lines are wired so that editing any
 * line's Value re-normalizes the list and refreshes the preview.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using AlraRen.Engine.EaEnhancement;

namespace AlraRen.App.ViewModels;

public partial class PortfolioMergeViewModel : ObservableObject
{
    /// <summary>
    /// Loads values by key into this instance's own properties. Only keys that start with "grid_",
    /// in any case, are considered. The prefix is removed, the rest is normalized and matched
    /// against writable public properties. Keys without the prefix, keys with no matching property
    /// and null values are all skipped without error. Each value goes through the property's
    /// setter, so whatever the setter does runs once per applied key. Keys are applied in the
    /// dictionary's enumeration order, so if two keys normalize to the same property, the later one
    /// wins.
    /// </summary>
    public void ApplyAdvancedEnhancementsDictionary(IReadOnlyDictionary<string, object> values)
    {
        // The lookup covers every public writable instance property of the runtime type, not only
        // grid ones. A key such as "grid_" plus another property's normalized name will therefore
        // set that property. ToDictionary throws ArgumentException if two property names normalize
        // to keys that differ only by case, because the comparer treats them as equal. That
        // exception happens before any value is applied.
        var settableProperties = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
            .Where(p => p.CanWrite)
            .ToDictionary(p => NormalizeKey(p.Name), p => p, StringComparer.OrdinalIgnoreCase);

        // An empty dictionary applies nothing, but the two notifications after the loop are still
        // raised.
        foreach (var kvp in values)
        {
            // Only the grid_ prefix is supported for advanced properties
            if (kvp.Key.StartsWith("grid_", StringComparison.OrdinalIgnoreCase))
            {
                // Substring(5) removes exactly the five characters of "grid_". For "grid_X", the
                // lookup uses NormalizeKey("X") and compares it with the normalized property
                // names, ignoring case.
                var normalizedKey = NormalizeKey(kvp.Key.Substring(5));
                // A null value is skipped rather than clearing the property, so a property can't
                // be reset to null through this path.
                if (settableProperties.TryGetValue(normalizedKey, out var prop) && kvp.Value is not null)
                {
                    // Any exception from conversion or from the setter is caught here. That
                    // property keeps its previous value and the loop goes on with the next key, so
                    // one bad entry never stops the rest.
                    try
                    {
                        // A Nullable property is converted to its underlying type. For an int?
                        // property the value is converted as int and then boxed, which SetValue
                        // accepts for int?.
                        var targetType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                        // Conversion depends on the target type, and all steps use the invariant
                        // culture, so a string "1.5" parses with a dot whatever the UI culture is.
                        // Booleans use Convert.ToBoolean, which accepts "true"/"False" strings and
                        // any number, where nonzero means true. Strings fall back to empty if the
                        // conversion yields null. Enums are parsed from the value's string form,
                        // ignoring case, so both a member name and a numeric value work; 2 becomes
                        // "2" and maps to the member with value 2. Every other type uses
                        // Convert.ChangeType, which needs an IConvertible source and rounds half
                        // to even, so 2.5 set on an int property becomes 2.
                        object? convertedValue = targetType == typeof(bool)
                            ? Convert.ToBoolean(kvp.Value, CultureInfo.InvariantCulture)
                            : targetType == typeof(string)
                                ? Convert.ToString(kvp.Value, CultureInfo.InvariantCulture) ?? string.Empty
                                : targetType.IsEnum
                                    ? Enum.Parse(targetType, Convert.ToString(kvp.Value, CultureInfo.InvariantCulture) ?? string.Empty, ignoreCase: true)
                                    : Convert.ChangeType(kvp.Value, targetType, CultureInfo.InvariantCulture);
                        prop.SetValue(this, convertedValue);
                    }
                    catch { }
                }
            }
        }
        
        // These two names are raised once after the whole batch, not once per key, and even if
        // nothing was applied. Views bound to them then re-read their values.
        OnPropertyChanged(nameof(EnabledEnhancementCount));
        OnPropertyChanged(nameof(EnabledSummary));
    }

    /// <summary>
    /// Builds a flat map from export key names to the current property values, read at call time.
    /// The map uses a case-insensitive comparer, so lookups by key ignore case. Because the
    /// initializer uses the indexer, two keys that differ only by case would overwrite each other
    /// rather than throw. The map also carries the mm_, nhsms_ and nhsmtf_ values, so those
    /// settings appear here as well as in the separate multi-symbol and multi-timeframe objects.
    /// Several entries repeat values found elsewhere: GridPointsDefOn, GridAtrDefOn,
    /// PerStrategyPositionCapDefOn and PortfolioDashboardDefaultOn also go into the advanced
    /// options or the dashboard settings.
    /// </summary>
    private Dictionary<string, object?> BuildEnhancementOptions()
    {
        return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["enhEnable"] = EnhEnable,
            ["enh_DD"] = EnhDd,
            ["enh_DD_MaxPct"] = EnhDdMaxPct,
            ["enh_DD_Halt"] = EnhDdHalt,
            ["enh_DD_Factor"] = EnhDdFactor,
            ["pbDD_DefOn"] = EnhDdDefOn,
            ["pbGridPoints_DefOn"] = GridPointsDefOn,
            ["pbGridATR_DefOn"] = GridAtrDefOn,
            ["ddDailyPct"] = EnhDdDailyPct,
            ["ddDailyAction"] = EnhDdDailyAction,
            ["ddDailyFactor"] = EnhDdDailyFactor,
            ["ddWeeklyPct"] = EnhDdWeeklyPct,
            ["ddWeeklyAction"] = EnhDdWeeklyAction,
            ["ddWeeklyFactor"] = EnhDdWeeklyFactor,
            ["ddTotalPct"] = EnhDdTotalPct,
            ["ddTotalAction"] = EnhDdTotalAction,
            ["ddTotalFactor"] = EnhDdTotalFactor,
            ["ddTrailPct"] = EnhDdTrailPct,
            ["ddTrailAction"] = EnhDdTrailAction,
            ["ddTrailFactor"] = EnhDdTrailFactor,
            ["ddCooldownMode"] = EnhDdCooldownMode,
            ["ddCooldownHrs"] = EnhDdCooldownHrs,
            ["ddCooldownBars"] = EnhDdCooldownBars,
            ["ddNotify"] = EnhDdNotify,
            ["ddAlert"] = EnhDdAlert,
            ["enh_Spread"] = EnhSpread,
            ["enh_Spread_MaxPts"] = EnhSpreadMaxPts,
            ["pbSpread_DefOn"] = EnhSpreadDefOn,
            ["mmSpread_DefOn"] = MmSpreadDefOn,
            ["enh_ExecRetry"] = EnhExecRetry,
            ["enh_ExecRetry_Count"] = EnhExecRetryCount,
            ["enh_ExecRetry_WaitMs"] = EnhExecRetryWaitMs,
            ["enh_ExecRetry_TransientOnly"] = EnhExecRetryTransientOnly,
            ["enh_Win"] = EnhWin,
            ["pbWinStreak_DefOn"] = EnhWinDefOn,
            ["enh_Win_BoostPct"] = EnhWinBoostPct,
            ["enh_Win_MaxBoost"] = EnhWinMaxBoost,
            ["enh_Loss"] = EnhLoss,
            ["pbLossStreak_DefOn"] = EnhLossDefOn,
            ["enh_Loss_ReducePct"] = EnhLossReducePct,
            ["enh_Loss_MinFloor"] = EnhLossMinFloor,
            ["enh_Loss_MaxConsec"] = EnhLossMaxConsec,
            ["enh_Session"] = EnhSession,
            ["pbSessDaily_DefOn"] = EnhSessDailyDefOn,
            ["enh_Sess_DailyEnable"] = EnhSessDailyEnable,
            ["enh_Sess_StartH"] = EnhSessStartH,
            ["enh_Sess_StartM"] = EnhSessStartM,
            ["enh_Sess_EndH"] = EnhSessEndH,
            ["enh_Sess_EndM"] = EnhSessEndM,
            ["enh_Sess_Factor"] = EnhSessFactor,
            ["enh_Sess_CloseAtEnd"] = EnhSessCloseAtEnd,
            ["mmSessDaily_DefOn"] = MmSessDailyDefOn,
            ["enh_Sess_WeekEnable"] = EnhSessWeekEnable,
            ["pbSessWeek_DefOn"] = EnhSessWeekDefOn,
            ["enh_Sess_WeekStartDay"] = EnhSessWeekStartDay,
            ["enh_Sess_WeekStartH"] = EnhSessWeekStartH,
            ["enh_Sess_WeekStartM"] = EnhSessWeekStartM,
            ["enh_Sess_WeekEndDay"] = EnhSessWeekEndDay,
            ["enh_Sess_WeekEndH"] = EnhSessWeekEndH,
            ["enh_Sess_WeekEndM"] = EnhSessWeekEndM,
            ["enh_Sess_WeekClose"] = EnhSessWeekClose,
            ["mmSessWeek_DefOn"] = MmSessWeekDefOn,
            ["enh_News"] = EnhNews,
            ["pbNews_DefOn"] = EnhNewsDefOn,
            ["enh_News_Impact"] = EnhNewsImpact,
            ["enh_News_Before"] = EnhNewsBefore,
            ["enh_News_After"] = EnhNewsAfter,
            ["enh_News_Currencies"] = EnhNewsCurrencies,
            ["enh_News_Close"] = EnhNewsClose,
            ["enh_News_ScanSec"] = EnhNewsScanSec,
            ["mmNews_DefOn"] = MmNewsDefOn,
            ["enh_LotCap"] = EnhLotCap,
            ["pbCap_DefOn"] = EnhLotCapDefOn,
            ["enh_LotCap_MaxLots"] = EnhLotCapMaxLots,
            ["mmLotCap_DefOn"] = MmLotCapDefOn,
            ["enh_DailyPL"] = EnhDailyPl,
            ["pbProfitTarget_DefOn"] = EnhProfitTargetDefOn,
            ["pbDailyLoss_DefOn"] = EnhDailyLossDefOn,
            ["enh_DailyPL_ProfitPct"] = EnhDailyPlProfitPct,
            ["enh_DailyPL_CloseAll"] = EnhDailyPlCloseAll,
            ["enh_DailyPL_LossPct"] = EnhDailyPlLossPct,
            ["enh_DailyPL_Action"] = EnhDailyPlAction,
            ["enh_DailyPL_Factor"] = EnhDailyPlFactor,
            ["mmProfitTarget_DefOn"] = MmProfitTargetDefOn,
            ["mmDailyLoss_DefOn"] = MmDailyLossDefOn,
            ["enh_ConsecHalt"] = EnhConsecHalt,
            ["pbConsecHalt_DefOn"] = EnhConsecHaltDefOn,
            ["enh_ConsecHalt_Count"] = EnhConsecHaltCount,
            ["enh_ConsecHalt_CooldownHrs"] = EnhConsecHaltCooldownHrs,
            ["mmConsecHalt_DefOn"] = MmConsecHaltDefOn,
            ["enh_GlobalNBars"] = EnhGlobalNBars,
            ["pbGlobalNBars_DefOn"] = EnhGlobalNBarsDefOn,
            ["enh_GlobalNBars_Count"] = EnhGlobalNBarsCount,
            ["mmGlobalNBars_DefOn"] = MmGlobalNBarsDefOn,
            ["enh_GlobalExits"] = EnhGlobalExits,
            ["pbGlobalExits_DefOn"] = EnhGlobalExitsDefOn,
            ["enh_GlobalExits_SL"] = EnhGlobalExitsSl,
            ["enh_GlobalExits_TP"] = EnhGlobalExitsTp,
            ["enh_GlobalExits_BE"] = EnhGlobalExitsBe,
            ["mmGlobalExits_DefOn"] = MmGlobalExitsDefOn,
            ["enh_ATRSL"] = EnhAtrSl,
            ["pbATRSL_DefOn"] = EnhAtrSlDefOn,
            ["enh_ATRSL_Period"] = EnhAtrSlPeriod,
            ["enh_ATRSL_Multiplier"] = EnhAtrSlMultiplier,
            ["enh_ATRSL_Timeframe"] = EnhAtrSlTimeframe,
            ["enh_ATRSL_MinPts"] = EnhAtrSlMinPts,
            ["enh_ATRSL_MaxPts"] = EnhAtrSlMaxPts,
            ["mmATRSL_DefOn"] = MmAtrSlDefOn,
            ["enh_ATRTP"] = EnhAtrTp,
            ["pbATRTP_DefOn"] = EnhAtrTpDefOn,
            ["enh_ATRTP_Period"] = EnhAtrTpPeriod,
            ["enh_ATRTP_Multiplier"] = EnhAtrTpMultiplier,
            ["enh_ATRTP_Timeframe"] = EnhAtrTpTimeframe,
            ["enh_ATRTP_MinPts"] = EnhAtrTpMinPts,
            ["enh_ATRTP_MaxPts"] = EnhAtrTpMaxPts,
            ["mmATRTP_DefOn"] = MmAtrTpDefOn,
            ["enh_ATRBE"] = EnhAtrBe,
            ["pbATRBE_DefOn"] = EnhAtrBeDefOn,
            ["enh_ATRBE_Period"] = EnhAtrBePeriod,
            ["enh_ATRBE_Multiplier"] = EnhAtrBeMultiplier,
            ["enh_ATRBE_Buffer"] = EnhAtrBeBuffer,
            ["enh_ATRBE_Timeframe"] = EnhAtrBeTimeframe,
            ["enh_ATRBE_MinPts"] = EnhAtrBeMinPts,
            ["enh_ATRBE_MaxPts"] = EnhAtrBeMaxPts,
            ["mmATRBE_DefOn"] = MmAtrBeDefOn,
            ["enh_ATRTSL"] = EnhAtrTsl,
            ["pbATRTSL_DefOn"] = EnhAtrTslDefOn,
            ["enh_ATRTSL_Period"] = EnhAtrTslPeriod,
            ["enh_ATRTSL_Multiplier"] = EnhAtrTslMultiplier,
            ["enh_ATRTSL_Timeframe"] = EnhAtrTslTimeframe,
            ["enh_ATRTSL_MinPts"] = EnhAtrTslMinPts,
            ["enh_ATRTSL_MaxPts"] = EnhAtrTslMaxPts,
            ["mmATRTSL_DefOn"] = MmAtrTslDefOn,
            ["enh_DailyTradeLimit"] = EnhDailyTradeLimit,
            ["pbDailyTradeLimit_DefOn"] = EnhDailyTradeLimitDefOn,
            ["enh_DailyTradeLimit_Max"] = EnhDailyTradeLimitMax,
            ["mmDailyTradeLimit_DefOn"] = MmDailyTradeLimitDefOn,
            ["enh_OrdersPerBar"] = EnhOrdersPerBar,
            ["pbOrdersPerBar_DefOn"] = EnhOrdersPerBarDefOn,
            ["enh_OrdersPerBar_Max"] = EnhOrdersPerBarMax,
            ["enh_OrdersPerBar_NetLongShort"] = EnhOrdersPerBarNetLongShort,
            ["mmOrdersPerBar_DefOn"] = MmOrdersPerBarDefOn,
            ["enh_Cooldown"] = EnhCooldown,
            ["pbCooldown_DefOn"] = EnhCooldownDefOn,
            ["enh_Cooldown_Secs"] = EnhCooldownSecs,
            ["mmCooldown_DefOn"] = MmCooldownDefOn,
            ["enh_NewsNamed"] = EnhNewsNamed,
            ["pbNewsNamed_DefOn"] = EnhNewsNamedDefOn,
            ["enh_NewsNamed_Events"] = EnhNewsNamedEvents,
            ["mmNewsNamed_DefOn"] = MmNewsNamedDefOn,
            ["enh_CSVLogger"] = EnhCsvLogger,
            ["pbCSVLogger_DefOn"] = EnhCsvLoggerDefOn,
            ["enh_CSVLogger_File"] = EnhCsvLoggerFile,
            ["mmCSVLogger_DefOn"] = MmCsvLoggerDefOn,
            ["enh_SessionLotCap"] = EnhSessionLotCap,
            ["pbSessionLotCap_DefOn"] = EnhSessionLotCapDefOn,
            ["enh_SessionLotCap_BaseLots"] = EnhSessionLotCapBaseLots,
            ["enh_SessionLotCap_Factor"] = EnhSessionLotCapFactor,
            ["enh_SessionLotCap_StartH"] = EnhSessionLotCapStartH,
            ["enh_SessionLotCap_EndH"] = EnhSessionLotCapEndH,
            ["mmSessionLotCap_DefOn"] = MmSessionLotCapDefOn,
            ["enh_EnrichComment"] = EnhEnrichComment,
            ["pbEnrichComment_DefOn"] = EnhEnrichCommentDefOn,
            ["enh_EnrichComment_Prefix"] = EnhEnrichCommentPrefix,
            ["mmEnrichComment_DefOn"] = MmEnrichCommentDefOn,
            ["enh_Verbose"] = EnhVerbose,
            ["enh_HideSELNOTO"] = HideSelnotoInputs,
            ["enh_HideStrat"] = HideStrategyInputs,
            ["pbPerStratCap_DefOn"] = PerStrategyPositionCapDefOn,
            ["pbDashboard_DefOn"] = PortfolioDashboardDefaultOn,
            ["mm_Enable"] = MmEnable,
            ["mm_Method"] = MmMethod,
            ["mm_FixedSize"] = MmFixedSize,
            ["mm_RiskPctEquity"] = MmRiskPctEquity,
            ["mm_RiskPctBalance"] = MmRiskPctBalance,
            ["mm_PropMode"] = MmPropMode,
            ["mm_LotsIfNoMM"] = MmLotsIfNoMm,
            ["mm_MinLots"] = MmMinLots,
            ["mm_MaxLots"] = MmMaxLots,
            ["mm_Decimals"] = MmDecimals,
            ["mm_BaseEquity"] = MmBaseEquity,
            ["mm_BaseLotSize"] = MmBaseLotSize,
            ["mm_SLPtsEquity"] = MmSlPtsEquity,
            ["mm_SLPtsBalance"] = MmSlPtsBalance,
            ["mm_MartLotsStart"] = MmMartLotsStart,
            ["mm_MartMultiplier"] = MmMartMultiplier,
            ["mm_MartMaxRiskReset"] = MmMartMaxRiskReset,
            ["mm_MartMaxSteps"] = MmMartMaxSteps,
            ["mm_MartSlPtsFallback"] = MmMartSlPtsFallback,
            ["mm_MartSeparateByDir"] = MmMartSeparateByDir,
            ["mm_MartScopeMode"] = MmMartScopeMode,
            ["mm_AllowMartingale"] = MmAllowMartingale,
            ["enh_OpenPricesOpt"] = OpenPricesOpt,
            ["enh_Time"] = EnhTime,
            ["enh_Time_Start"] = EnhTimeStart,
            ["enh_Time_End"] = EnhTimeEnd,
            ["enh_Time_Factor"] = EnhTimeFactor,
            ["nhsms_EnableMultiSymbol"] = MultiSymbolEnabled,
            ["nhsms_SymbolList"] = MultiSymbolSymbolList,
            ["nhsms_EnableResolution"] = MultiSymbolEnableResolution,
            ["nhsms_Deduplicate"] = MultiSymbolDeduplicate,
            ["nhsms_SkipUnresolved"] = MultiSymbolSkipUnresolved,
            ["nhsms_AutoAddChartSymbol"] = MultiSymbolAutoAddChartSymbol,
            ["nhsms_UseDerivedMagic"] = MultiSymbolUseDerivedMagic,
            ["nhsms_DashboardHedgingAware"] = MultiSymbolDashboardHedgingAware,
            ["nhsms_DashboardAware"] = MultiSymbolDashboardAware,
            ["nhsms_HedgingAware"] = MultiSymbolHedgingAware,
            ["nhsms_LogResolution"] = MultiSymbolLogResolution,
            ["nhsms_MaxBrokerExtraChars"] = MultiSymbolMaxBrokerExtraChars,
            ["nhsms_LogSizing"] = MultiSymbolLogSizing,
            ["nhsms_EnableTimer"] = MultiSymbolEnableTimer,
            ["nhsms_TimerMilliseconds"] = MultiSymbolTimerMilliseconds,
            ["nhsms_HistoryRetrySeconds"] = MultiSymbolHistoryRetrySeconds,
            ["nhsms_PendingHistoryLogSeconds"] = MultiSymbolPendingHistoryLogSeconds,
            ["nhsmtf_Enable"] = MultiTimeframeEnabled,
            ["nhsmtf_Timeframe1"] = MultiTimeframeSlot1,
            ["nhsmtf_Timeframe2"] = MultiTimeframeSlot2,
            ["nhsmtf_Timeframe3"] = MultiTimeframeSlot3,
            ["nhsmtf_Timeframe4"] = MultiTimeframeSlot4,
            ["nhsmtf_Timeframe5"] = MultiTimeframeSlot5,
            ["nhsmtf_Timeframe6"] = MultiTimeframeSlot6,
            ["nhsmtf_Timeframe7"] = MultiTimeframeSlot7,
            ["nhsmtf_Timeframe8"] = MultiTimeframeSlot8,
            ["nhsmtf_Timeframe9"] = MultiTimeframeSlot9,
            ["nhsmtf_UseDerivedMagic"] = MultiTimeframeUseDerivedMagic,
            ["nhsmtf_Deduplicate"] = MultiTimeframeDeduplicate,
            ["nhsmtf_DashboardAware"] = MultiTimeframeDashboardAware,
            ["nhsmtf_HedgingAware"] = MultiTimeframeHedgingAware,
            ["nhsmtf_LogSizing"] = MultiTimeframeLogSizing,
            ["nhsmtf_EnableTimer"] = MultiTimeframeEnableTimer,
            ["nhsmtf_TimerMilliseconds"] = MultiTimeframeTimerMilliseconds,
            ["nhsmtf_HistoryRetrySeconds"] = MultiTimeframeHistoryRetrySeconds,
            ["nhsmtf_PendingHistoryLogSeconds"] = MultiTimeframePendingHistoryLogSeconds,
        };
    }

    /// <summary>
    /// Copies the grid-points, grid-ATR and per-strategy position cap settings one-to-one into a
    /// new options object. The source and target member names match exactly, with no conversion or
    /// validation. The grid-points and grid-ATR groups list the same set of fields in the same
    /// order, so a field added to one group usually needs a matching line in the other.
    /// GetPortfolioGenerateOptions calls this only when EnhEnable is true; otherwise
    /// AdvancedEnhancements is left null.
    /// </summary>
    private PortfolioAdvancedEnhancementOptions BuildAdvanced()
    {
        return new PortfolioAdvancedEnhancementOptions
        {
            GridPointsEnabled = GridPointsEnabled,
            GridPointsDefOn = GridPointsDefOn,
            GridPointsDistancePips = GridPointsDistancePips,
            GridPointsDistanceSizing = GridPointsDistanceSizing,
            GridPointsDistanceIncrement = GridPointsDistanceIncrement,
            GridPointsDistanceScale = GridPointsDistanceScale,
            GridPointsVolumeSizing = GridPointsVolumeSizing,
            GridPointsVolumeIncrement = GridPointsVolumeIncrement,
            GridPointsVolumeScale = GridPointsVolumeScale,
            GridPointsInitialLotOverride = GridPointsInitialLotOverride,
            GridPointsMaxPositions = GridPointsMaxPositions,
            GridPointsMinIntervalHours = GridPointsMinIntervalHours,
            GridPointsPairClosing = GridPointsPairClosing,
            GridPointsTpCurrency = GridPointsTpCurrency,
            GridPointsSlCurrency = GridPointsSlCurrency,
            GridPointsSlPctEquity = GridPointsSlPctEquity,
            GridPointsTrailArmCurrency = GridPointsTrailArmCurrency,
            GridPointsTrailStepCurrency = GridPointsTrailStepCurrency,
            GridPointsPortfolioScope = GridPointsPortfolioScope,
            GridPointsLegSltpMode = GridPointsLegSltpMode,
            GridPointsMaxLotPerLeg = GridPointsMaxLotPerLeg,
            GridPointsTrailStepWarn = GridPointsTrailStepWarn,
            GridPointsLayerMode = GridPointsLayerMode,
            GridPointsEntryMode = GridPointsEntryMode,
            GridPointsPendingOffsetPips = GridPointsPendingOffsetPips,
            GridPointsPendingExpiryMode = GridPointsPendingExpiryMode,
            GridPointsPendingExpiryBars = GridPointsPendingExpiryBars,
            GridPointsPendingExpiryMinutes = GridPointsPendingExpiryMinutes,
            GridPointsPortfolioMaxTotalPositions = GridPointsPortfolioMaxTotalPositions,
            GridPointsMaxConcurrentLosingBaskets = GridPointsMaxConcurrentLosingBaskets,
            GridPointsMaxSymbolExposureLots = GridPointsMaxSymbolExposureLots,
            GridPointsBasketDdEnable = GridPointsBasketDdEnable,
            GridPointsBasketDdPct = GridPointsBasketDdPct,
            GridPointsBasketDdAction = GridPointsBasketDdAction,
            GridPointsBasketDdCooldownMode = GridPointsBasketDdCooldownMode,
            GridPointsBasketDdCooldownHours = GridPointsBasketDdCooldownHours,
            GridPointsBasketDdCooldownBars = GridPointsBasketDdCooldownBars,
            GridPointsRrMode = GridPointsRrMode,
            GridPointsRrRatio = GridPointsRrRatio,
            GridAtrEnabled = GridAtrEnabled,
            GridAtrDefOn = GridAtrDefOn,
            GridAtrPeriod = GridAtrPeriod,
            GridAtrStepMultiplier = GridAtrStepMultiplier,
            GridAtrStepEmaAlpha = GridAtrStepEmaAlpha,
            GridAtrDistanceSizing = GridAtrDistanceSizing,
            GridAtrDistanceIncrement = GridAtrDistanceIncrement,
            GridAtrDistanceScale = GridAtrDistanceScale,
            GridAtrVolumeSizing = GridAtrVolumeSizing,
            GridAtrVolumeIncrement = GridAtrVolumeIncrement,
            GridAtrVolumeScale = GridAtrVolumeScale,
            GridAtrInitialLotOverride = GridAtrInitialLotOverride,
            GridAtrMaxPositions = GridAtrMaxPositions,
            GridAtrMinIntervalHours = GridAtrMinIntervalHours,
            GridAtrPairClosing = GridAtrPairClosing,
            GridAtrTpCurrency = GridAtrTpCurrency,
            GridAtrSlCurrency = GridAtrSlCurrency,
            GridAtrSlPctEquity = GridAtrSlPctEquity,
            GridAtrTrailArmCurrency = GridAtrTrailArmCurrency,
            GridAtrTrailStepCurrency = GridAtrTrailStepCurrency,
            GridAtrPortfolioScope = GridAtrPortfolioScope,
            GridAtrLegSltpMode = GridAtrLegSltpMode,
            GridAtrMaxLotPerLeg = GridAtrMaxLotPerLeg,
            GridAtrTrailStepWarn = GridAtrTrailStepWarn,
            GridAtrLayerMode = GridAtrLayerMode,
            GridAtrEntryMode = GridAtrEntryMode,
            GridAtrPendingOffsetPips = GridAtrPendingOffsetPips,
            GridAtrPendingExpiryMode = GridAtrPendingExpiryMode,
            GridAtrPendingExpiryBars = GridAtrPendingExpiryBars,
            GridAtrPendingExpiryMinutes = GridAtrPendingExpiryMinutes,
            GridAtrPortfolioMaxTotalPositions = GridAtrPortfolioMaxTotalPositions,
            GridAtrMaxConcurrentLosingBaskets = GridAtrMaxConcurrentLosingBaskets,
            GridAtrMaxSymbolExposureLots = GridAtrMaxSymbolExposureLots,
            GridAtrBasketDdEnable = GridAtrBasketDdEnable,
            GridAtrBasketDdPct = GridAtrBasketDdPct,
            GridAtrBasketDdAction = GridAtrBasketDdAction,
            GridAtrBasketDdCooldownMode = GridAtrBasketDdCooldownMode,
            GridAtrBasketDdCooldownHours = GridAtrBasketDdCooldownHours,
            GridAtrBasketDdCooldownBars = GridAtrBasketDdCooldownBars,
            GridAtrRrMode = GridAtrRrMode,
            GridAtrRrRatio = GridAtrRrRatio,
            PerStrategyPositionCapEnabled = PerStrategyPositionCapEnabled,
            PerStrategyPositionCapDefOn = PerStrategyPositionCapDefOn,
            PerStrategyMaxPositions = PerStrategyMaxPositions
        };
    }

    /// <summary>
    /// Maps the PortfolioDashboard* properties onto a new DashboardSettings. Most names carry over
    /// after dropping the prefix, but PortfolioDashboardTheme goes to ThemeIndex and
    /// PortfolioDashboardDefaultOn goes to DashDefaultOn. Enabled comes from
    /// PortfolioDashboardEnabled, so a dashboard built here can still be disabled when enhancements
    /// are on.
    /// </summary>
    private DashboardSettings BuildDashboard()
    {
        return new DashboardSettings
        {
            Enabled = PortfolioDashboardEnabled,
            DashDefaultOn = PortfolioDashboardDefaultOn,
            Name = PortfolioDashboardName,
            DisplayName = PortfolioDashboardDisplayName,
            DeveloperName = PortfolioDashboardDeveloperName,
            DailyLoss = PortfolioDashboardDailyLoss,
            MaxDd = PortfolioDashboardMaxDd,
            MarginWarn = PortfolioDashboardMarginWarn,
            MarginLock = PortfolioDashboardMarginLock,
            MaxRisk = PortfolioDashboardMaxRisk,
            PosX = PortfolioDashboardPosX,
            PosY = PortfolioDashboardPosY,
            Width = PortfolioDashboardWidth,
            Timer = PortfolioDashboardTimer,
            ThemeIndex = PortfolioDashboardTheme,
            DefaultTab = PortfolioDashboardDefaultTab,
            StatusDuration = PortfolioDashboardStatusDuration,
            KillSwitch = PortfolioDashboardKillSwitch,
            Persist = PortfolioDashboardPersist,
            StatusBar = PortfolioDashboardStatusBar,
            TiledStart = PortfolioDashboardTiledStart
        };
    }

    /// <summary>
    /// Creates a new options object on each call from the view model's current state. The base
    /// settings, metadata, multi-symbol and multi-timeframe parts are always filled in. The three
    /// enhancement parts depend on EnhEnable. When it is false, EnhancementOptions is an empty
    /// case-insensitive dictionary, PortfolioDashboard is a DashboardSettings with only Enabled set
    /// to false, and AdvancedEnhancements is null, so consumers must handle that null.
    /// MetadataDescriptionLines is projected to a fresh string array with ToArray, so editing the
    /// lines afterwards doesn't change options already returned. MartingaleMultiplier comes from
    /// LotSizingSafeMartingale() rather than straight from a property.
    /// </summary>
    public PortfolioGenerateOptions GetPortfolioGenerateOptions()
    {
        var options = new PortfolioGenerateOptions
        {
            BaseMagic = BaseMagic,
            EntryAmount = EntryAmount,
            MaximumAmount = MaximumAmount,
            AddingAmount = AddingAmount,
            ReducingAmount = ReducingAmount,
            UsePercent = UsePercent,
            MartingaleMultiplier = LotSizingSafeMartingale(),
            BarCloseAdvance = BarCloseAdvance,
            ProtectionMinAccount = ProtectionMinAccount,
            EaCopyright = EaCopyright,
            EaVersion = EaVersion,
            ExposeIndicatorSymbols = SymbolOverrides,
            ExposeIndicatorPeriods = PeriodOverrides,
            HideSelnotoInputs = HideSelnotoInputs,
            HideStrategyInputs = HideStrategyInputs,

            MetadataIconEnabled = MetadataIconEnabled,
            MetadataIconFilename = MetadataIconFilename,
            MetadataIconPathMode = MetadataIconPathMode,
            MetadataDescriptionEnabled = MetadataDescriptionEnabled,
            MetadataDescriptionMode = MetadataDescriptionMode,
            MetadataDescriptionLines = MetadataDescriptionLines.Select(x => x.Value).ToArray(),

            EnhancementOptions = EnhEnable ? BuildEnhancementOptions() : new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase),
            PortfolioDashboard = EnhEnable ? BuildDashboard() : new DashboardSettings { Enabled = false },
            AdvancedEnhancements = EnhEnable ? BuildAdvanced() : null,
            MultiSymbol = GetMultiSymbolSettings(),
            MultiTimeframe = GetMultiTimeframeSettings()
        };

        return options;
    }

    /// <summary>
    /// Wraps a string in a MetadataDescriptionLine, subscribes to its PropertyChanged and appends
    /// it to MetadataDescriptionLines. Lines added through this method react to edits of their
    /// Value; a line added to the collection by any other route gets no handler and won't trigger
    /// normalization or a preview refresh.
    /// </summary>
    private void AddMetadataLine(string value)
    {
        var item = new MetadataDescriptionLine(value);
        item.PropertyChanged += MetadataLine_PropertyChanged;
        MetadataDescriptionLines.Add(item);
    }

    private void MetadataLine_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only changes to Value matter, checked by exact ordinal match on the property name; other
        // property notifications from a line are ignored.
        if (string.Equals(e.PropertyName, nameof(MetadataDescriptionLine.Value), StringComparison.Ordinal))
        {
            // Normalization runs before the preview update, so the preview is built from the
            // normalized list rather than the raw edit.
            NormalizeMetadataLines();
            UpdateMetadataPreview();
        }
    }
}
