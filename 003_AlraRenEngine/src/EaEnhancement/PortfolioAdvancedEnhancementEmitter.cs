/*
 * Builds a block of MQL5 source text that adds grid add-on legs, basket exits, a per-basket
 * drawdown guard and a per-strategy position cap to a generated expert advisor. Emit first refuses
 * a configuration with both grid cards enabled. It then writes, in order, enum declarations,
 * magic-number helpers, input declarations filled from the options object, a verbatim block of
 * helper functions and two cap helpers, and returns them as one string. Option values are
 * formatted through B, N and I, and clamped or defaulted on the C# side, so each emitted literal
 * fits its MQL5 type. At run time ENH_Grid_OnTick calls the Points and ATR handlers. Each handler
 * loads its basket from open positions, checks exits and the drawdown guard, applies the position,
 * time, losing-basket and exposure gates, then sends a market or pending leg.
 */
using System;
using System.Text;

namespace AlraRen.Engine.EaEnhancement;

/// <summary>
/// Stateless: every helper depends only on its arguments, and Emit builds a fresh StringBuilder per
/// call, so concurrent calls share nothing.
/// </summary>
internal static class PortfolioAdvancedEnhancementEmitter
{
    /// <summary>
    /// Writes C# booleans as the lowercase MQL5 literals true and false; bool.ToString would give
    /// True or False, which the emitted input declarations could not use as values.
    /// </summary>
    private static string B(bool v) => v ? "true" : "false";
    /// <summary>
    /// Formats doubles with the invariant culture so the decimal separator is always a dot; 1.5
    /// stays 1.5 even on a machine whose culture would write 1,5 and so break the emitted input
    /// line.
    /// </summary>
    private static string N(double v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Turns an option that may hold either a numeric index or a name from values into an index
    /// usable in an enum cast, always within 0 to values.Length - 1 for a non-empty values array.
    /// </summary>
    private static int I(string value, string[] values)
    {
        // Non-numeric text is looked up by exact, case-sensitive name: with the sizing names,
        // Scale gives 2, while scale, an unknown name or null gets IndexOf's -1, which Math.Max
        // lifts to 0, the first enum member.
        if (!int.TryParse(value, out int n)) return Math.Max(0, Array.IndexOf(values, value));
        // Numeric text is clamped rather than looked up, so with four names 7 becomes 3 and -2
        // becomes 0; text such as 2.0 fails int.TryParse, falls to the name lookup and ends at 0.
        return Math.Clamp(n, 0, values.Length - 1);
    }

    /// <summary>
    /// Writes the fragment in a fixed order: enums first so later inputs can name them as types,
    /// then the magic-number helpers, the three input groups, the ATR reader, the verbatim helper
    /// block and the cap helpers. The text reads Base_Magic_Number, g_activeStrategyIndex and
    /// PORTFOLIO_SIZE without declaring them, so it compiles only inside a program that declares
    /// them.
    /// </summary>
    public static string Emit(PortfolioAdvancedEnhancementOptions o, int portfolioSize)
    {
        // Having both cards on is rejected before anything is written, so a caller never gets a
        // half-built string; the check uses the Enabled flags, while the emitted Enable inputs
        // below take their defaults from the separate DefOn flags.
        if (o.GridPointsEnabled && o.GridAtrEnabled)
            throw new InvalidOperationException("Grid (Points-Based) and Grid (ATR-Based) are mutually exclusive.");

        // Picks which card feeds the three shared portfolio controls: Points values when that card
        // is enabled, otherwise ATR values, which also covers the case where neither card is
        // enabled.
        bool pts = o.GridPointsEnabled;
        // All output accumulates here; AppendLine ends each piece with Environment.NewLine.
        var sb = new StringBuilder();
        // Emits a banner comment line that only marks where this section starts in the generated
        // source.
        sb.AppendLine("//=== ADVANCED PORTFOLIO ENHANCEMENTS — HTML v54 parity =====================");
        sb.AppendLine("enum ENUM_ENH_GRID_SIZING { ENH_GRID_EQUAL=0, ENH_GRID_INCREMENT=1, ENH_GRID_SCALE=2, ENH_GRID_FIBONACCI=3 };");
        // PERMISSIVE places a leg whenever the distance target is met. STRICT also runs
        // ENH_Grid_StrictLayerOK, which refuses a market fill unless price has reached the next
        // cumulative target and lies no more than one step beyond the last filled leg.
        sb.AppendLine("enum ENUM_ENH_GRID_LAYER_MODE { ENH_GRID_LAYER_PERMISSIVE=0, ENH_GRID_LAYER_STRICT=1 };");
        // MARKET sends a deal as soon as price reaches the target. BAR_OPEN does the same, but
        // only on a tick where ENH_TickCache_newBar is true. PENDING rests one limit order at the
        // target instead. Emit clamps the option to 0..2 to match.
        sb.AppendLine("enum ENUM_ENH_GRID_ENTRY_MODE { ENH_GRID_ENTRY_MARKET=0, ENH_GRID_ENTRY_BAR_OPEN=1, ENH_GRID_ENTRY_PENDING=2 };");
        // BARS counts chart bars since the pending order was set up, and MINUTES compares its
        // setup time with a wall-clock cutoff; ENH_Grid_CancelExpiredPending reads only the
        // threshold of the selected mode.
        sb.AppendLine("enum ENUM_ENH_GRID_PENDING_EXPIRY_MODE { ENH_GRID_EXPIRY_BARS=0, ENH_GRID_EXPIRY_MINUTES=1 };");
        // STRATEGY measures and closes only the current magic's basket. PORTFOLIO pools profit
        // over every own magic on the symbol, closes all of them together, and puts the drawdown
        // guard and risk/reward tracker on the shared slot.
        sb.AppendLine("enum ENUM_ENH_GRID_TPSL_SCOPE { ENH_GRID_TPSL_STRATEGY=0, ENH_GRID_TPSL_PORTFOLIO=1 };");
        // INHERIT copies the first leg's broker SL and TP onto every add-on leg; NONE sends add-on
        // legs with zero SL and TP, so only basket-level exits close them.
        sb.AppendLine("enum ENUM_ENH_GRID_LEG_SLTP_MODE { ENH_GRID_LEGSLTP_INHERIT=0, ENH_GRID_LEGSLTP_NONE=1 };");
        // ON replaces the fixed currency take-profit with a target equal to the worst floating
        // loss seen times the RR ratio; loss-side exits are unchanged.
        sb.AppendLine("enum ENUM_ENH_GRID_RR_MODE { ENH_GRID_RR_OFF=0, ENH_GRID_RR_ON=1 };");
        // Ordered by severity: WARN only logs, PAUSE_LEGS blocks new legs on the breaching tick,
        // CLOSE_HALT flattens and arms a cooldown, and CLOSE_RESUME flattens without one; the C#
        // side clamps the action to 0..3.
        sb.AppendLine("enum ENUM_ENH_BASKETDD_ACTION { BASKETDD_WARN=0, BASKETDD_PAUSE_LEGS=1, BASKETDD_CLOSE_HALT=2, BASKETDD_CLOSE_RESUME=3 };");
        // Chooses whether a CLOSE_HALT cooldown is measured in hours against TimeCurrent or in
        // bars counted by ENH_Grid_BasketDDOnNewBar.
        sb.AppendLine("enum ENUM_DD_COOLDOWN_MODE { DD_COOLDOWN_HOURS=0, DD_COOLDOWN_BARS=1 };");
        // Both handlers read this to gate BAR_OPEN entries. It starts false and nothing in the
        // emitted text assigns it, so BAR_OPEN legs fire only if the host program sets it on new
        // bars.
        sb.AppendLine("bool ENH_TickCache_newBar = false;");
        // A magic number is the base plus the active strategy index, so with base 1000 strategy 3
        // trades as 1003. Every order the grid sends and every scan keyed by magic depends on
        // g_activeStrategyIndex naming the running strategy when the grid code is called.
        sb.AppendLine("long ENH_GetCurrentMagic() { return (long)Base_Magic_Number + g_activeStrategyIndex; }");
        // An own position is any magic in the half-open range from the base to base plus
        // PORTFOLIO_SIZE: with base 1000 and five strategies, 1000 to 1004 count and 1005 does
        // not. Portfolio-wide counts, pooled profit and exposure sums all filter with this.
        sb.AppendLine("bool ENH_IsOwnPosition(long magic) { return magic >= Base_Magic_Number && magic < Base_Magic_Number + PORTFOLIO_SIZE; }");

        // input group lines only label sections in the terminal's input dialog; the three controls
        // below apply to whichever grid card runs.
        sb.AppendLine("input group \"══════ Grid Portfolio Controls ══════\";");
        // Checked as open own positions plus one against the cap, counted across all symbols. With
        // a cap of 10, a new leg is refused once 10 own positions are open. 0 turns the check off,
        // and the value is copied without clamping.
        sb.AppendLine($"input int ENH_Grid_PortfolioMaxTotalPositions = {(pts ? o.GridPointsPortfolioMaxTotalPositions : o.GridAtrPortfolioMaxTotalPositions)};");
        // Active only in builds where PORTFOLIO_SIZE is defined. A new leg is refused while the
        // number of own magics whose summed profit, swap and commission is negative reaches this
        // value. 0 disables it.
        sb.AppendLine($"input int ENH_Grid_MaxConcurrentLosingBaskets = {(pts ? o.GridPointsMaxConcurrentLosingBaskets : o.GridAtrMaxConcurrentLosingBaskets)};");
        // Caps lots already held on the same side of this symbol across all own magics. With a cap
        // of 2.0, 1.5 lots long open and a planned 0.8-lot buy leg, the leg is cut to 0.5; at 2.0
        // or more long it is skipped. 0 disables the cap.
        sb.AppendLine($"input double ENH_Grid_MaxSymbolExposureLots = {N(pts ? o.GridPointsMaxSymbolExposureLots : o.GridAtrMaxSymbolExposureLots)};");

        // Points card: every distance input is in pips, and ENH_Grid_PipsToPrice turns it into
        // price, multiplying by ten on 3- and 5-digit symbols.
        sb.AppendLine("input group \"══════ Grid (Points-Based) ══════\";");
        // Only the default of the Enable input comes from the options; a user can still flip it in
        // the terminal, while the Enabled check above acts only at generation time.
        sb.AppendLine($"input bool ENH_GridPts_Enable = {B(o.GridPointsDefOn)};");
        // The distance is truncated to whole pips and floored at 1: 12.7 becomes 12, and 0.4 or
        // any negative becomes 1. This keeps the first add-on target from falling on the first
        // entry's price.
        sb.AppendLine($"input int ENH_GridPts_DistancePips = {Math.Max(1, (int)o.GridPointsDistancePips)};");
        sb.AppendLine($"input ENUM_ENH_GRID_SIZING ENH_GridPts_DistanceSizing = (ENUM_ENH_GRID_SIZING){I(o.GridPointsDistanceSizing, new[] { "Equal", "Increment", "Scale", "Fibonacci" })};");
        // The increment is in pips and is converted to price along with the seed before
        // ENH_Grid_AccDistance adds it once per layer; it is written as given, so a negative value
        // shrinks successive gaps.
        sb.AppendLine($"input double ENH_GridPts_DistanceIncrement = {N(o.GridPointsDistanceIncrement)};");
        // Used raw as the per-layer multiplier in Scale mode; unlike the seed and increment, it is
        // not converted from pips.
        sb.AppendLine($"input double ENH_GridPts_DistanceScale = {N(o.GridPointsDistanceScale)};");
        // Volume sizing uses the same name-or-index mapping, and ENH_Grid_NextLots applies it
        // count times to the base lot. With base 0.10 and two legs open, Increment 0.05 gives 0.20
        // and Scale 2 gives 0.40. Fibonacci gives 0.10, 0.20, 0.30, 0.50 for counts zero to three.
        sb.AppendLine($"input ENUM_ENH_GRID_SIZING ENH_GridPts_VolumeSizing = (ENUM_ENH_GRID_SIZING){I(o.GridPointsVolumeSizing, new[] { "Equal", "Increment", "Scale", "Fibonacci" })};");
        // Added to the lot once per open leg in Increment volume mode, before the result is
        // floored to the symbol's volume step.
        sb.AppendLine($"input double ENH_GridPts_VolumeIncrement = {N(o.GridPointsVolumeIncrement)};");
        // Multiplies the lot once per open leg in Scale volume mode; with 1.5 and two legs open,
        // 0.10 becomes 0.225 and is then floored to the volume step.
        sb.AppendLine($"input double ENH_GridPts_VolumeScale = {N(o.GridPointsVolumeScale)};");
        // A positive override replaces the strategy's own entry lot as the base size. 0 falls back
        // to g_traders[index].EntryAmount in portfolio builds and to 0.0 otherwise, which
        // ENH_Grid_NormalizeLots raises to the symbol's minimum volume.
        sb.AppendLine($"input double ENH_GridPts_InitialLotOverride = {N(o.GridPointsInitialLotOverride)};");
        // 0 means unset and becomes 10, and the result is held within 1 to 1000, so -5 gives 1 and
        // 5000 gives 1000. The handler stops adding legs once this many positions with the magic
        // are open on the symbol.
        sb.AppendLine($"input int ENH_GridPts_MaxPositions = {Math.Clamp(o.GridPointsMaxPositions == 0 ? 10 : o.GridPointsMaxPositions, 1, 1000)};");
        // Fractional hours are truncated, so 1.9 becomes 1. A new leg then waits that many hours
        // after the newest leg's open time; 0 disables the wait.
        sb.AppendLine($"input int ENH_GridPts_MinTimeIntervalH = {Math.Max(0, (int)o.GridPointsMinIntervalHours)};");
        // Only ENH_Grid_RuntimeAllowed consults this. When it is on, a FIFO account disables the
        // whole card; a non-hedging account disables the card either way.
        sb.AppendLine($"input bool ENH_GridPts_PairClosing = {B(o.GridPointsPairClosing)};");
        // Basket take-profit in account currency, on profit plus swap plus commission; 0 disables
        // it. With RR mode on it applies only until any floating loss has been seen.
        sb.AppendLine($"input double ENH_GridPts_TakeProfitCcy = {N(o.GridPointsTpCurrency)};");
        // Closes the basket once floating profit is at or below minus this amount, so 200 closes
        // at -200; 0 disables it. It is checked before the equity stop, the take-profit and the
        // trail.
        sb.AppendLine($"input double ENH_GridPts_StopLossCcy = {N(o.GridPointsSlCurrency)};");
        // Percent-of-equity stop, recomputed every tick from current equity: with equity 10000 and
        // a value of 5, the basket closes at -500 floating. 0 disables it.
        sb.AppendLine($"input double ENH_GridPts_SLPctEquity = {N(o.GridPointsSlPctEquity)};");
        // Trailing arms only once profit reaches this amount; until then the tracked peak stays 0
        // and the trail cannot fire.
        sb.AppendLine($"input double ENH_GridPts_TrailArmCcy = {N(o.GridPointsTrailArmCurrency)};");
        // Once the trail is armed, the basket closes when profit falls to the peak minus this
        // step: arm 50, step 20 and a peak of 80 close at 60. Both arm and step must be positive
        // for trailing to run.
        sb.AppendLine($"input double ENH_GridPts_TrailStepCcy = {N(o.GridPointsTrailStepCurrency)};");
        // The bool selects one of the two enum member names, which is written literally into the
        // input line.
        sb.AppendLine($"input ENUM_ENH_GRID_TPSL_SCOPE ENH_GridPts_TPSLScopePortfolio = {(o.GridPointsPortfolioScope ? "ENH_GRID_TPSL_PORTFOLIO" : "ENH_GRID_TPSL_STRATEGY")};");
        // Any nonzero mode means NONE, so only 0 keeps the inherited leg-0 stops;
        // ENH_Grid_WarnLegSLTPNoBasketSL tests mode 0 the same way.
        sb.AppendLine($"input ENUM_ENH_GRID_LEG_SLTP_MODE ENH_GridPts_LegSLTPMode = {(o.GridPointsLegSltpMode != 0 ? "ENH_GRID_LEGSLTP_NONE" : "ENH_GRID_LEGSLTP_INHERIT")};");
        // Applied after ENH_Grid_NextLots has normalized the lots, so the capped value is sent as
        // configured and not re-rounded to the volume step; 0 disables the cap.
        sb.AppendLine($"input double ENH_GridPts_MaxLotPerLeg = {N(o.GridPointsMaxLotPerLeg)};");
        sb.AppendLine($"input bool ENH_GridPts_TrailStepWarn = {B(o.GridPointsTrailStepWarn)};");
        // Clamping keeps the cast within the two declared members: anything below 0 becomes
        // PERMISSIVE and anything above 1 becomes STRICT.
        sb.AppendLine($"input ENUM_ENH_GRID_LAYER_MODE ENH_GridPts_LayerMode = (ENUM_ENH_GRID_LAYER_MODE){Math.Clamp(o.GridPointsLayerMode, 0, 1)};");
        // Clamped to the three entry modes, so for example 5 becomes PENDING.
        sb.AppendLine($"input ENUM_ENH_GRID_ENTRY_MODE ENH_GridPts_EntryMode = (ENUM_ENH_GRID_ENTRY_MODE){Math.Clamp(o.GridPointsEntryMode, 0, 2)};");
        // The pending buy limit sits this many pips below the target, and a sell limit the same
        // distance above it. ENH_Grid_SendPendingOrder then pushes the price further out if the
        // broker's stops level would otherwise reject it.
        sb.AppendLine($"input double ENH_GridPts_PendingOffsetPips = {N(o.GridPointsPendingOffsetPips)};");
        // Clamped to BARS or MINUTES; at run time the threshold of the other mode is ignored.
        sb.AppendLine($"input ENUM_ENH_GRID_PENDING_EXPIRY_MODE ENH_GridPts_PendingExpiryMode = (ENUM_ENH_GRID_PENDING_EXPIRY_MODE){Math.Clamp(o.GridPointsPendingExpiryMode, 0, 1)};");
        // Negatives become 0, meaning a BARS-mode pending order never expires; otherwise the order
        // is removed once Bars() since its setup time reaches this count.
        sb.AppendLine($"input int ENH_GridPts_PendingExpiryBars = {Math.Max(0, o.GridPointsPendingExpiryBars)};");
        // Negatives become 0, meaning no expiry in MINUTES mode. With 30, an order set up at 10:00
        // is removed on the first tick at or after 10:30.
        sb.AppendLine($"input int ENH_GridPts_PendingExpiryMin = {Math.Max(0, o.GridPointsPendingExpiryMinutes)};");
        // Turns on ENH_Grid_BasketDDCheck, which runs after the exit check each tick and can pause
        // or close the basket on its own pullback from peak.
        sb.AppendLine($"input bool ENH_GridPts_BasketDD_Enable = {B(o.GridPointsBasketDdEnable)};");
        // Limit in percent of the basket's own peak floating profit: a peak of 200 and a current
        // 120 give (200-120)/200 = 40%, which breaches any limit of 40 or less. 0 or less disables
        // the guard.
        sb.AppendLine($"input double ENH_GridPts_BasketDD_Pct = {N(o.GridPointsBasketDdPct)};");
        // Clamped to the four actions, so a value below range becomes WARN and one above becomes
        // CLOSE_RESUME.
        sb.AppendLine($"input ENUM_ENH_BASKETDD_ACTION ENH_GridPts_BasketDD_Action = (ENUM_ENH_BASKETDD_ACTION){Math.Clamp(o.GridPointsBasketDdAction, 0, 3)};");
        // Clamped to hours or bars; only the matching cooldown threshold below is read.
        sb.AppendLine($"input ENUM_DD_COOLDOWN_MODE ENH_GridPts_BasketDD_CooldownMode = (ENUM_DD_COOLDOWN_MODE){Math.Clamp(o.GridPointsBasketDdCooldownMode, 0, 1)};");
        // Length of the CLOSE_HALT halt in hours mode; fractions work because the seconds are
        // hours times 3600. 0 or less stores LONG_MAX, a halt that lasts until the program
        // restarts.
        sb.AppendLine($"input double ENH_GridPts_BasketDD_CooldownHrs = {N(o.GridPointsBasketDdCooldownHours)};");
        // Length of the halt in bars mode, advanced by ENH_Grid_BasketDDOnNewBar. Negatives become
        // 0, and 0 stores -1, which the check treats as halted until restart.
        sb.AppendLine($"input int ENH_GridPts_BasketDD_CooldownBars = {Math.Max(0, o.GridPointsBasketDdCooldownBars)};");
        // Clamped to OFF or ON.
        sb.AppendLine($"input ENUM_ENH_GRID_RR_MODE ENH_GridPts_RR_Mode = (ENUM_ENH_GRID_RR_MODE){Math.Clamp(o.GridPointsRrMode, 0, 1)};");
        // Ratios below 1 are raised to 1, so 0.5 is written as 1. With a worst floating loss of
        // 100 and ratio 1.5, the basket needs +150 before its profit-side exit fires. The emitted
        // exit check applies the same floor again.
        sb.AppendLine($"input double ENH_GridPts_RR_Ratio = {N(Math.Max(1.0, o.GridPointsRrRatio))};");

        // ATR card: distances are multiples of an ATR-derived step in price units rather than
        // pips; otherwise its inputs mirror the Points card one for one.
        sb.AppendLine("input group \"══════ Grid (ATR-Based) ══════\";");
        sb.AppendLine($"input bool ENH_GridATR_Enable = {B(o.GridAtrDefOn)};");
        // The ATR period is floored at 1, and ENH_ATR_Get applies the same floor inside the
        // terminal.
        sb.AppendLine($"input int ENH_GridATR_Period = {Math.Max(1, o.GridAtrPeriod)};");
        // The raw step is this multiplier times ATR on the current bar: ATR 0.0010 and 1.5 give
        // 0.0015. ENH_GridATR_BaseStep never returns less than one point.
        sb.AppendLine($"input double ENH_GridATR_StepMult = {N(o.GridAtrStepMultiplier)};");
        // Smoothing weight for the step in portfolio builds, per strategy: new = alpha*raw +
        // (1-alpha)*previous, so alpha 0.3, raw 10 and previous 20 give 17. A first call with no
        // previous step uses raw unchanged. The value is written without clamping.
        sb.AppendLine($"input double ENH_GridATR_StepEMA_Alpha = {N(o.GridAtrStepEmaAlpha)};");
        // Same sizing mapping as the Points card, applied in step units.
        sb.AppendLine($"input ENUM_ENH_GRID_SIZING ENH_GridATR_DistanceSizing = (ENUM_ENH_GRID_SIZING){I(o.GridAtrDistanceSizing, new[] { "Equal", "Increment", "Scale", "Fibonacci" })};");
        // Unlike on the Points card, the increment is a multiple of the step, not pips: 0.5 with a
        // step of 0.0015 adds 0.00075 per layer.
        sb.AppendLine($"input double ENH_GridATR_DistanceIncrement = {N(o.GridAtrDistanceIncrement)};");
        // Per-layer multiplier for Scale distance mode, used raw.
        sb.AppendLine($"input double ENH_GridATR_DistanceScale = {N(o.GridAtrDistanceScale)};");
        // ATR legs use the same lot rules as the Points card; lot size does not depend on ATR.
        sb.AppendLine($"input ENUM_ENH_GRID_SIZING ENH_GridATR_VolumeSizing = (ENUM_ENH_GRID_SIZING){I(o.GridAtrVolumeSizing, new[] { "Equal", "Increment", "Scale", "Fibonacci" })};");
        // The lot increment is in lots, unlike the distance increment above, which is in step
        // units.
        sb.AppendLine($"input double ENH_GridATR_VolumeIncrement = {N(o.GridAtrVolumeIncrement)};");
        sb.AppendLine($"input double ENH_GridATR_VolumeScale = {N(o.GridAtrVolumeScale)};");
        // Same override rule as the Points card: a positive value replaces the strategy's own
        // entry lot as the base size.
        sb.AppendLine($"input double ENH_GridATR_InitialLotOverride = {N(o.GridAtrInitialLotOverride)};");
        // Same 0-means-10 default and 1..1000 range as the Points card.
        sb.AppendLine($"input int ENH_GridATR_MaxPositions = {Math.Clamp(o.GridAtrMaxPositions == 0 ? 10 : o.GridAtrMaxPositions, 1, 1000)};");
        // Truncated to whole hours and floored at 0, as on the Points card.
        sb.AppendLine($"input int ENH_GridATR_MinTimeIntervalH = {Math.Max(0, (int)o.GridAtrMinIntervalHours)};");
        // Also checked by ENH_Grid_RuntimeAllowed; the two cards share its warn-once flags, so
        // only the first refusal of each kind raises an alert.
        sb.AppendLine($"input bool ENH_GridATR_PairClosing = {B(o.GridAtrPairClosing)};");
        // This and the stop and trailing inputs below feed the same ENH_Grid_CheckBasketExit as
        // the Points card, so the same thresholds and examples apply.
        sb.AppendLine($"input double ENH_GridATR_TakeProfitCcy = {N(o.GridAtrTpCurrency)};");
        // Currency stop for the ATR basket; 0 disables it.
        sb.AppendLine($"input double ENH_GridATR_StopLossCcy = {N(o.GridAtrSlCurrency)};");
        sb.AppendLine($"input double ENH_GridATR_SLPctEquity = {N(o.GridAtrSlPctEquity)};");
        // Trailing runs only when both arm and step are above zero; an arm with step 0 is the
        // combination ENH_Grid_WarnZeroTrailStep reports.
        sb.AppendLine($"input double ENH_GridATR_TrailArmCcy = {N(o.GridAtrTrailArmCurrency)};");
        sb.AppendLine($"input double ENH_GridATR_TrailStepCcy = {N(o.GridAtrTrailStepCurrency)};");
        // The ATR card's own scope choice also selects the shared or per-strategy slot for its
        // drawdown guard and RR tracker.
        sb.AppendLine($"input ENUM_ENH_GRID_TPSL_SCOPE ENH_GridATR_TPSLScopePortfolio = {(o.GridAtrPortfolioScope ? "ENH_GRID_TPSL_PORTFOLIO" : "ENH_GRID_TPSL_STRATEGY")};");
        // Any nonzero mode means NONE, as on the Points card.
        sb.AppendLine($"input ENUM_ENH_GRID_LEG_SLTP_MODE ENH_GridATR_LegSLTPMode = {(o.GridAtrLegSltpMode != 0 ? "ENH_GRID_LEGSLTP_NONE" : "ENH_GRID_LEGSLTP_INHERIT")};");
        // Per-leg lot cap, applied before the shared symbol exposure cap; 0 disables it.
        sb.AppendLine($"input double ENH_GridATR_MaxLotPerLeg = {N(o.GridAtrMaxLotPerLeg)};");
        sb.AppendLine($"input bool ENH_GridATR_TrailStepWarn = {B(o.GridAtrTrailStepWarn)};");
        // Clamped to PERMISSIVE or STRICT; in STRICT mode the tolerance is measured in step units.
        sb.AppendLine($"input ENUM_ENH_GRID_LAYER_MODE ENH_GridATR_LayerMode = (ENUM_ENH_GRID_LAYER_MODE){Math.Clamp(o.GridAtrLayerMode, 0, 1)};");
        // Clamped to 0..2. The handler computes the step only after the BAR_OPEN gate and the
        // other gates, so in that mode the smoothing advances only on ticks that pass them.
        sb.AppendLine($"input ENUM_ENH_GRID_ENTRY_MODE ENH_GridATR_EntryMode = (ENUM_ENH_GRID_ENTRY_MODE){Math.Clamp(o.GridAtrEntryMode, 0, 2)};");
        // The pending offset stays in pips even though this card's distances are in step units.
        sb.AppendLine($"input double ENH_GridATR_PendingOffsetPips = {N(o.GridAtrPendingOffsetPips)};");
        // Clamped to BARS or MINUTES, as on the Points card.
        sb.AppendLine($"input ENUM_ENH_GRID_PENDING_EXPIRY_MODE ENH_GridATR_PendingExpiryMode = (ENUM_ENH_GRID_PENDING_EXPIRY_MODE){Math.Clamp(o.GridAtrPendingExpiryMode, 0, 1)};");
        // Expiry thresholds are floored at 0, where 0 means no expiry, as on the Points card.
        sb.AppendLine($"input int ENH_GridATR_PendingExpiryBars = {Math.Max(0, o.GridAtrPendingExpiryBars)};");
        sb.AppendLine($"input int ENH_GridATR_PendingExpiryMin = {Math.Max(0, o.GridAtrPendingExpiryMinutes)};");
        // Enables the drawdown guard for ATR baskets; it uses the same per-strategy and shared
        // state arrays as the Points card.
        sb.AppendLine($"input bool ENH_GridATR_BasketDD_Enable = {B(o.GridAtrBasketDdEnable)};");
        // Percent limit on pullback from the basket's own peak; 0 or less disables the guard.
        sb.AppendLine($"input double ENH_GridATR_BasketDD_Pct = {N(o.GridAtrBasketDdPct)};");
        // Clamped to the four drawdown actions.
        sb.AppendLine($"input ENUM_ENH_BASKETDD_ACTION ENH_GridATR_BasketDD_Action = (ENUM_ENH_BASKETDD_ACTION){Math.Clamp(o.GridAtrBasketDdAction, 0, 3)};");
        // Cooldown mode and hours mirror the Points card, including LONG_MAX for a non-positive
        // hour count.
        sb.AppendLine($"input ENUM_DD_COOLDOWN_MODE ENH_GridATR_BasketDD_CooldownMode = (ENUM_DD_COOLDOWN_MODE){Math.Clamp(o.GridAtrBasketDdCooldownMode, 0, 1)};");
        sb.AppendLine($"input double ENH_GridATR_BasketDD_CooldownHrs = {N(o.GridAtrBasketDdCooldownHours)};");
        // Floored at 0, which again means a halt until restart once CLOSE_HALT fires in bars mode.
        sb.AppendLine($"input int ENH_GridATR_BasketDD_CooldownBars = {Math.Max(0, o.GridAtrBasketDdCooldownBars)};");
        // Clamped to OFF or ON.
        sb.AppendLine($"input ENUM_ENH_GRID_RR_MODE ENH_GridATR_RR_Mode = (ENUM_ENH_GRID_RR_MODE){Math.Clamp(o.GridAtrRrMode, 0, 1)};");
        // Same floor of 1.0 as the Points card.
        sb.AppendLine($"input double ENH_GridATR_RR_Ratio = {N(Math.Max(1.0, o.GridAtrRrRatio))};");

        // Position-cap group: its two inputs are read only by ENH_PerStratCap_Check at the end of
        // the output.
        sb.AppendLine("input group \"══════ Per-Strategy Position Cap ══════\";");
        // Default on/off state of the cap, taken from the options.
        sb.AppendLine($"input bool ENH_PerStratCap_Enable = {B(o.PerStrategyPositionCapDefOn)};");
        // Floored at 1, so an enabled cap always allows at least one position; with 3, a fourth
        // position for the magic is refused.
        sb.AppendLine($"input int ENH_PerStratCap_Max = {Math.Max(1, o.PerStrategyMaxPositions)};");

        // On every call, opens an ATR handle on the chart symbol and timeframe, copies one value
        // at the given shift and releases the handle. An invalid handle or failed copy yields 0.0,
        // which ENH_GridATR_BaseStep treats as no step, so the ATR handler places nothing that
        // tick.
        sb.AppendLine("double ENH_ATR_Get(int shift, int period) { int p=MathMax(1,period); int h=iATR(_Symbol,PERIOD_CURRENT,p); if(h==INVALID_HANDLE) return 0.0; double b[1]; int n=CopyBuffer(h,0,shift,1,b); IndicatorRelease(h); return n>0 ? b[0] : 0.0; }");
        // The embedded newline plus AppendLine's own line ending leaves a blank line between this
        // marker comment and the helper block.
        sb.AppendLine("// HTML v54 grid helper implementation follows.\n");
        // Emitted verbatim as a raw string literal, so braces and quotes inside need no escaping
        // and nothing is interpolated. Per-slot arrays, indexed by g_activeStrategyIndex plus one
        // shared slot at PORTFOLIO_SIZE, hold basket peaks, drawdown cooldowns and the most
        // negative profit seen. The peak and loss trackers reset when a basket is flat, but halt
        // state persists. ENH_Grid_OnTick runs the Points handler and then the ATR handler, and
        // legs carry the magic plus "_GRID" or "_GRIDPEND" as order comment.
        sb.AppendLine("""
//--- Mutual-exclusive Grid Enhancement helpers -------------------------------
// v36 FIXES: bare Ask/Bid replaced with SymbolInfoDouble (portfolio-safe);
//            POSITION_COMMISSION replaced with HistoryDeal lookup (build 3815+);
//            all OrderSend calls return-checked.
bool g_enh_gridWarnedHedging = false;
bool g_enh_gridWarnedFIFO    = false;

// v42: Basket trailing exit — tracks the highest floating profit seen since
// the trail armed, per portfolio slot. Reset to 0 whenever the basket is
// flat (count==0), so a fresh basket always starts unarmed.
#ifdef PORTFOLIO_SIZE
double g_enh_gridBasketPeak[PORTFOLIO_SIZE];
#else
double g_enh_gridBasketPeak[1];
#endif

// v48: Per-basket DD Guardian state — tracks THIS basket's own floating-profit
// peak (not account equity) per portfolio slot, plus independent cooldown
// state so a halted basket's cooldown is fully separate from the
// account-level Guardian's cooldown. Reset to 0 whenever the basket is flat
// (count==0), same pattern as the trailing-exit peak above.
//
// v49: arrays are sized PORTFOLIO_SIZE+1 rather than PORTFOLIO_SIZE. Index
// [0..PORTFOLIO_SIZE-1] are the normal per-strategy slots (Strategy scope,
// the existing behavior). Index [PORTFOLIO_SIZE] is a single SHARED slot
// used only when a grid card's scope is Portfolio (ENH_GRID_TPSL_PORTFOLIO,
// the same enum the TP/SL scope selector already uses) — this reuses that
// existing scope choice rather than adding a second, competing scope
// concept. When scope is Portfolio, every strategy's ENH_Grid_BasketDDCheck
// call reads/writes this one shared slot instead of its own g_activeStrategyIndex
// slot, so a CLOSE_HALT triggered by any one strategy's check correctly arms
// a cooldown that every strategy sharing that scope sees and respects on
// its very next tick — closing the "other strategies re-enter immediately
// after a portfolio-wide close" gap.
#ifdef PORTFOLIO_SIZE
double   g_enh_basketDDPeak[PORTFOLIO_SIZE + 1];         // this basket's highest floating profit seen
datetime g_enh_basketDDHaltUntil[PORTFOLIO_SIZE + 1];    // wall-clock cooldown expiry (0 = not halted)
long     g_enh_basketDDHaltUntilBar[PORTFOLIO_SIZE + 1]; // bar-count cooldown expiry (0 = not halted, -1 = permanent)
long     g_enh_basketDDBarsSinceHalt[PORTFOLIO_SIZE + 1];
#define ENH_BASKETDD_SHARED_SLOT PORTFOLIO_SIZE
#else
double   g_enh_basketDDPeak[1];
datetime g_enh_basketDDHaltUntil[1];
long     g_enh_basketDDHaltUntilBar[1];
long     g_enh_basketDDBarsSinceHalt[1];
#define ENH_BASKETDD_SHARED_SLOT 0 // single-strategy build: no portfolio context, shared slot == the only slot
#endif

// v53: Grid Risk/Reward override — tracks the MOST-NEGATIVE floating P/L
// this basket has seen since it opened (i.e. its observed maximum floating
// drawdown), per portfolio slot. Sampled every tick inside
// ENH_Grid_CheckBasketExit before any exit is applied. When RR mode is ON,
// the basket's TP (and the native SELNOTO pair-closing TP) is overridden: the
// basket may only exit for profit once floating profit >= |maxDDSeen| * RR.
// Reset to 0 whenever the basket is flat (count==0), same pattern as the
// trailing-exit peak and basket-DD peak above. Slot indexing follows the
// exact same convention as g_enh_basketDDPeak — per-strategy slots for
// Strategy scope, plus one shared ENH_BASKETDD_SHARED_SLOT slot at index
// PORTFOLIO_SIZE for Portfolio scope — so RR tracking is aware of both
// single-strategy and portfolio-scope grid configurations automatically.
#ifdef PORTFOLIO_SIZE
double g_enh_gridRRMaxDD[PORTFOLIO_SIZE + 1];
#else
double g_enh_gridRRMaxDD[1];
#endif

// v48/v49: Call once per confirmed new bar (same wiring point as
// ENH_DDGuard_OnNewBar) so bar-mode basket-DD cooldowns advance regardless of
// wall-clock time. Loops all slots (including the shared Portfolio-scope
// slot) unconditionally — slots that aren't halted or aren't in bar-mode
// have g_enh_basketDDHaltUntilBar==0 and this is a no-op for them.
void ENH_Grid_BasketDDOnNewBar()
{
#ifdef PORTFOLIO_SIZE
   for(int i = 0; i <= PORTFOLIO_SIZE; i++) // <= : covers per-strategy slots AND the shared slot at index PORTFOLIO_SIZE
      if(g_enh_basketDDHaltUntilBar[i] != 0) g_enh_basketDDBarsSinceHalt[i]++;
#else
   if(g_enh_basketDDHaltUntilBar[0] != 0) g_enh_basketDDBarsSinceHalt[0]++;
#endif
}


// v48: Per-basket DD Guardian. Baseline is THIS basket's own peak floating
// profit (g_enh_basketDDPeak), not account equity/balance — measures how far
// this specific grid's floating P/L has pulled back from its own best point
// since it opened, independent of the account-level Guardian. If the basket
// has never gone positive (peak still 0), dd% is instead measured as the
// current floating loss against the worst floating loss seen so far, so a
// basket that opens and immediately drifts underwater still gets a
// meaningful, monotonically-sensible % rather than a divide-by-zero.
//
// Returns true if the basket was closed by this check (caller should treat
// like ENH_Grid_CheckBasketExit and return immediately). WARN and
// PAUSE_LEGS actions never close; caller inspects pausedOut to decide
// whether to skip opening new legs this tick without touching existing ones.
bool ENH_Grid_BasketDDCheck(long magic, int count, double totalProfit,
                             bool enabled, double limitPct,
                             ENUM_ENH_BASKETDD_ACTION action,
                             ENUM_DD_COOLDOWN_MODE cooldownMode,
                             double cooldownHrs, int cooldownBars,
                             bool scopePortfolio, bool &pausedOut)
{
   pausedOut = false;
   if(!enabled || limitPct <= 0.0) return false;

#ifdef PORTFOLIO_SIZE
   // v49: Portfolio scope shares ONE cooldown/peak slot across every
   // strategy (index PORTFOLIO_SIZE), so a CLOSE_HALT triggered by any one
   // strategy's check is visible to, and respected by, every other
   // strategy's check on their very next tick — not just the strategy that
   // happened to trigger it. Strategy scope keeps today's per-slot
   // behavior, unaffected.
   int slotIdx = scopePortfolio
                 ? ENH_BASKETDD_SHARED_SLOT
                 : ((g_activeStrategyIndex >= 0 && g_activeStrategyIndex < PORTFOLIO_SIZE) ? g_activeStrategyIndex : 0);
#else
   int slotIdx = 0;
   scopePortfolio = false; // no portfolio context to pool across in a single-strategy build
#endif

   // v49: In Portfolio scope, THIS strategy having count<=0 does not mean
   // the portfolio is flat — another strategy sharing the scope may still
   // be holding positions, and a shared cooldown it armed must still be
   // checked and respected here. Only bypass the whole check (and reset
   // state) when the relevant scope — this strategy alone, or the whole
   // portfolio — is actually flat.
   bool scopeIsFlat = scopePortfolio ? (ENH_Grid_PortfolioOpenPositions() <= 0) : (count <= 0);
   if(scopeIsFlat)
   {
      // Flat — nothing to guard, keep the peak clean for the next basket.
      // Cooldown/halt state is deliberately NOT cleared here, so a basket
      // just force-closed by CLOSE_HALT stays paused through its cooldown
      // even though count is now 0 (matches the account Guardian's
      // halt-persists-through-flat behavior).
      g_enh_basketDDPeak[slotIdx] = 0.0;
      return false;
   }
   // Portfolio scope, but THIS strategy's own count is 0 while other
   // strategies still hold positions: skip the peak/breach math below (it's
   // not this strategy's basket to flatten) but still enforce the shared
   // cooldown, so a strategy with no legs of its own can't be used as a
   // backdoor that always evaluates count<=0 and never gates anything.
   if(scopePortfolio && count <= 0)
   {
      bool __stillHalted = false;
      if(cooldownMode == DD_COOLDOWN_BARS)
         __stillHalted = (g_enh_basketDDHaltUntilBar[slotIdx] != 0) &&
                          (g_enh_basketDDHaltUntilBar[slotIdx] < 0 || g_enh_basketDDBarsSinceHalt[slotIdx] < g_enh_basketDDHaltUntilBar[slotIdx]);
      else
         __stillHalted = (g_enh_basketDDHaltUntil[slotIdx] != 0) &&
                          (cooldownHrs <= 0 || TimeCurrent() < g_enh_basketDDHaltUntil[slotIdx]);
      pausedOut = __stillHalted;
      return false;
   }

   double profit = scopePortfolio ? ENH_Grid_PortfolioBasketProfit() : totalProfit;

   //-- Cooldown active? Mirrors ENH_DDGuard_Check's dual-mode cooldown logic.
   if(cooldownMode == DD_COOLDOWN_BARS)
   {
      if(g_enh_basketDDHaltUntilBar[slotIdx] != 0)
      {
         if(g_enh_basketDDHaltUntilBar[slotIdx] < 0 || g_enh_basketDDBarsSinceHalt[slotIdx] < g_enh_basketDDHaltUntilBar[slotIdx])
         {
            pausedOut = true;
            return false;
         }
         Print("[ENH_GRID_DD] magic=", magic, " basket-DD bar cooldown expired — resuming.");
         g_enh_basketDDHaltUntilBar[slotIdx] = 0;
         g_enh_basketDDBarsSinceHalt[slotIdx] = 0;
      }
   }
   else
   {
      if(g_enh_basketDDHaltUntil[slotIdx] != 0)
      {
         if(cooldownHrs <= 0 || TimeCurrent() < g_enh_basketDDHaltUntil[slotIdx])
         {
            pausedOut = true;
            return false;
         }
         Print("[ENH_GRID_DD] magic=", magic, " basket-DD cooldown expired — resuming.");
         g_enh_basketDDHaltUntil[slotIdx] = 0;
      }
   }

   //-- Update this basket's own peak floating profit
   if(profit > g_enh_basketDDPeak[slotIdx]) g_enh_basketDDPeak[slotIdx] = profit;
   double peak = g_enh_basketDDPeak[slotIdx];

   //-- Drawdown %. Positive-peak case is the normal "pullback from best
   //   point" measure. Never-positive case (peak<=0) instead measures how
   //   much worse the current loss is versus the worst loss seen so far —
   //   using MathMin(peak, profit) as the "worst point" reference, so the
   //   basket must set a NEW worst-loss record beyond limitPct of the prior
   //   worst-loss magnitude before it breaches (avoids an instant trigger
   //   the moment any position goes negative).
   double dd;
   if(peak > 0.0)
   {
      dd = (peak - profit) / peak * 100.0;
   }
   else
   {
      double worstLoss = MathAbs(MathMin(peak, profit));
      if(worstLoss <= 0.0) return false; // still flat at breakeven, nothing to measure
      dd = (MathAbs(profit) / worstLoss) * 100.0;
   }

   if(dd < limitPct) return false;

   string msg = StringFormat("[ENH_GRID_DD] magic=%d Basket-DD BREACHED — dd=%.2f%% >= limit=%.2f%% (peak=%.2f profit=%.2f)",
                              magic, dd, limitPct, peak, profit);
   Print(msg);

   if(action == BASKETDD_WARN) return false; // log only, no gating

   if(action == BASKETDD_PAUSE_LEGS)
   {
      pausedOut = true; // block new legs this tick; existing legs untouched
      return false;
   }

   // BASKETDD_CLOSE_HALT or BASKETDD_CLOSE_RESUME — flatten the basket now.
   if(scopePortfolio) ENH_Grid_ClosePortfolioBaskets(); else ENH_Grid_CloseBasket(magic);
   g_enh_basketDDPeak[slotIdx] = 0.0;

   if(action == BASKETDD_CLOSE_HALT)
   {
      if(cooldownMode == DD_COOLDOWN_BARS)
      {
         g_enh_basketDDBarsSinceHalt[slotIdx] = 0;
         g_enh_basketDDHaltUntilBar[slotIdx]  = (cooldownBars > 0) ? cooldownBars : -1;
         Print("[ENH_GRID_DD] magic=", magic, " basket-DD HALT set for ",
               (cooldownBars > 0 ? IntegerToString(cooldownBars) + " closed bar(s)" : "EA restart"));
      }
      else
      {
         g_enh_basketDDHaltUntil[slotIdx] = (cooldownHrs > 0)
                          ? TimeCurrent() + (datetime)(cooldownHrs * 3600)
                          : (datetime)LONG_MAX;
         Print("[ENH_GRID_DD] magic=", magic, " basket-DD HALT set until ",
               (cooldownHrs > 0 ? TimeToString(g_enh_basketDDHaltUntil[slotIdx]) : "EA restart"));
      }
      pausedOut = true;
   }
   // BASKETDD_CLOSE_RESUME — closed, but no cooldown armed; may re-open
   // fresh legs immediately on a subsequent tick.
   return true;
}

double ENH_Grid_Ask() { return SymbolInfoDouble(_Symbol, SYMBOL_ASK); }
double ENH_Grid_Bid() { return SymbolInfoDouble(_Symbol, SYMBOL_BID); }

// Commission lookup that survives MT5 build 3815+ (POSITION_COMMISSION deprecated).
// Walks history deals for the position's opening deal and reads DEAL_COMMISSION.
// v47 fix: previously read POSITION_IDENTIFIER without selecting 'ticket' first,
// so it silently relied on every caller having just selected the right position
// via PositionGetTicket(i) in the same loop iteration. Any future/other caller
// passing a ticket without that exact prior selection would get the WRONG
// position's commission (whatever was last selected). Now selects explicitly.
double ENH_Grid_PositionCommission(ulong ticket)
{
   if(!PositionSelectByTicket(ticket)) return 0.0;
   long posId = (long)ticket;
   double comm = 0.0;
   if(!HistorySelectByPosition(posId)) return 0.0;
   int deals = HistoryDealsTotal();
   for(int d = 0; d < deals; d++)
   {
      ulong dt = HistoryDealGetTicket(d);
      if(dt == 0) continue;
      if(HistoryDealGetInteger(dt, DEAL_POSITION_ID) != posId) continue;
      comm += HistoryDealGetDouble(dt, DEAL_COMMISSION);
   }
   return comm;
}

double ENH_Grid_PipFactor()
{
   return ((_Digits == 3 || _Digits == 5) ? 10.0 : 1.0);
}

double ENH_Grid_PipsToPrice(double pips)
{
   return pips * ENH_Grid_PipFactor() * _Point;
}

double ENH_Grid_NormalizeLots(double lots)
{
   double minLot = SymbolInfoDouble(_Symbol, SYMBOL_VOLUME_MIN);
   double maxLot = SymbolInfoDouble(_Symbol, SYMBOL_VOLUME_MAX);
   double step   = SymbolInfoDouble(_Symbol, SYMBOL_VOLUME_STEP);
   if(step <= 0.0) step = minLot;
   if(minLot > 0.0 && lots < minLot) lots = minLot;
   if(maxLot > 0.0 && lots > maxLot) lots = maxLot;
   if(step > 0.0) lots = MathFloor((lots + 1e-12) / step) * step;
   return NormalizeDouble(lots, 2);
}

double ENH_Grid_BaseLots(double overrideLot = 0.0)
{
   // v39: explicit override takes priority — makes the grid's leg-0 (and every
   // scaled leg after it) deterministic and independent of whatever money
   // management the base strategy is using for EntryAmount (fixed, risk-%,
   // martingale, etc.). 0 = disabled, preserves prior behavior.
   if(overrideLot > 0.0)
      return overrideLot;
#ifdef PORTFOLIO_SIZE
   if(g_activeStrategyIndex >= 0 && g_activeStrategyIndex < PORTFOLIO_SIZE && g_traders[g_activeStrategyIndex] != NULL)
      return g_traders[g_activeStrategyIndex].EntryAmount;
#endif
   return 0.0;
}

bool ENH_Grid_RuntimeAllowed(bool pairClosing)
{
   if(AccountInfoInteger(ACCOUNT_MARGIN_MODE) != ACCOUNT_MARGIN_MODE_RETAIL_HEDGING)
   {
      if(!g_enh_gridWarnedHedging)
      {
         g_enh_gridWarnedHedging = true;
         Alert("ENH Grid disabled: hedging account required.");
         Print("[ENH_GRID] Disabled: ACCOUNT_MARGIN_MODE_RETAIL_HEDGING required.");
      }
      return false;
   }
   if(pairClosing && AccountInfoInteger(ACCOUNT_FIFO_CLOSE))
   {
      if(!g_enh_gridWarnedFIFO)
      {
         g_enh_gridWarnedFIFO = true;
         Alert("ENH Grid pair-closing disabled on FIFO account.");
         Print("[ENH_GRID] Pair-closing blocked on FIFO account.");
      }
      return false;
   }
   return true;
}

int ENH_Grid_PortfolioOpenPositions()
{
   int total = 0;
   for(int i = 0; i < PositionsTotal(); i++)
   {
      ulong tk = PositionGetTicket(i);
      if(tk == 0) continue;
      long mg = PositionGetInteger(POSITION_MAGIC);
      if(ENH_IsOwnPosition(mg)) total++;
   }
   return total;
}

// v43: Portfolio-wide leading indicator — counts how many DISTINCT grid
// baskets (grouped by magic) are open AND currently underwater right now,
// across the whole portfolio. This is different from what DD Guardian sees:
// DD Guardian only reacts to the net account-level dollar effect after the
// fact, so 1 basket badly underwater and 5 baskets each moderately underwater
// can look identical to it if the totals match. This function distinguishes
// them by counting concurrently-losing baskets directly, so a cap on this
// count can act as a leading brake before the aggregate damage catches up.
#ifdef PORTFOLIO_SIZE
int ENH_Grid_CountLosingBaskets()
{
   double basketProfit[PORTFOLIO_SIZE];
   bool   basketSeen[PORTFOLIO_SIZE];
   for(int s = 0; s < PORTFOLIO_SIZE; s++) { basketProfit[s] = 0.0; basketSeen[s] = false; }

   for(int i = 0; i < PositionsTotal(); i++)
   {
      ulong tk = PositionGetTicket(i);
      if(tk == 0) continue;
      long mg = PositionGetInteger(POSITION_MAGIC);
      if(!ENH_IsOwnPosition(mg)) continue;
      int slot = (int)(mg - Base_Magic_Number);
      if(slot < 0 || slot >= PORTFOLIO_SIZE) continue;
      double profit = PositionGetDouble(POSITION_PROFIT) + PositionGetDouble(POSITION_SWAP) + ENH_Grid_PositionCommission(tk);
      basketProfit[slot] += profit;
      basketSeen[slot] = true;
   }

   int losing = 0;
   for(int s = 0; s < PORTFOLIO_SIZE; s++)
      if(basketSeen[s] && basketProfit[s] < 0.0) losing++;
   return losing;
}
#endif

// v44: Portfolio-aware symbol exposure — sums live volume across ALL grid
// magics currently holding a position on _Symbol, regardless of which
// strategy opened it. Max Lot Per Leg (see ENH_GridPts/ATR_MaxLotPerLeg)
// caps a single leg in isolation; it has no idea another strategy in the
// same portfolio might be adding to the same symbol at the same time. This
// closes that gap: two strategies can each stay under their own per-leg cap
// while the account's real combined exposure on that symbol keeps growing
// unchecked.
//
// DIRECTION-AWARE (v44.1 fix): a naive sum of all volume on the symbol
// treats a portfolio that's long 1 lot and short 1 lot the same as one
// that's long 2 lots — but the first is close to flat risk, the second is
// real concentrated directional exposure. Returning long/short separately
// lets the caller compare the candidate leg only against exposure already
// on the SAME side, so opposing strategies never wrongly throttle each
// other, and same-direction pileups are still caught correctly.
void ENH_Grid_SymbolExposureLots(double &longLots, double &shortLots)
{
   longLots = 0.0; shortLots = 0.0;
   for(int i = 0; i < PositionsTotal(); i++)
   {
      ulong tk = PositionGetTicket(i);
      if(tk == 0) continue;
      if(PositionGetString(POSITION_SYMBOL) != _Symbol) continue;
      long mg = PositionGetInteger(POSITION_MAGIC);
      if(!ENH_IsOwnPosition(mg)) continue;
      double vol = PositionGetDouble(POSITION_VOLUME);
      if((int)PositionGetInteger(POSITION_TYPE) == POSITION_TYPE_BUY) longLots += vol;
      else shortLots += vol;
   }
}

int ENH_Grid_LoadState(long magic, int &entryType, double &firstPrice, double &firstSL, double &firstTP,
                       double &lastPrice, datetime &lastTime, double &lastProfit, double &totalProfit)
{
   int count = 0;
   datetime firstTime = 0;
   entryType = -1;
   firstPrice = 0.0; firstSL = 0.0; firstTP = 0.0; lastPrice = 0.0;
   lastTime = 0; lastProfit = 0.0; totalProfit = 0.0;
   for(int i = 0; i < PositionsTotal(); i++)
   {
      ulong tk = PositionGetTicket(i);
      if(tk == 0) continue;
      if(PositionGetString(POSITION_SYMBOL) != _Symbol) continue;
      long mg = PositionGetInteger(POSITION_MAGIC);
      if(mg != magic) continue;
      int type = (int)PositionGetInteger(POSITION_TYPE);
      datetime opened = (datetime)PositionGetInteger(POSITION_TIME);
      double openPrice = PositionGetDouble(POSITION_PRICE_OPEN);
      double sl = PositionGetDouble(POSITION_SL);
      double tp = PositionGetDouble(POSITION_TP);
      double profit = PositionGetDouble(POSITION_PROFIT) + PositionGetDouble(POSITION_SWAP) + ENH_Grid_PositionCommission(tk);
      totalProfit += profit;
      if(count == 0 || opened < firstTime)
      {
         firstTime = opened;
         entryType = type;
         firstPrice = openPrice;
         firstSL = sl;
         firstTP = tp;
      }
      if(count == 0 || opened >= lastTime)
      {
         lastTime = opened;
         lastPrice = openPrice;
         lastProfit = profit;
      }
      count++;
   }
   return count;
}

double ENH_Grid_AccDistance(double seed, double increment, double scale, int mode, int positionsCount)
{
   double total = seed;
   double distance = seed;
   double prev = distance;
   double curr = distance + distance;
   for(int i = 1; i < positionsCount; i++)
   {
      switch(mode)
      {
         case ENH_GRID_EQUAL:     break; // intentional: equal spacing never grows past the seed distance
         case ENH_GRID_INCREMENT: distance += increment; break;
         case ENH_GRID_SCALE:     distance *= scale; break;
         case ENH_GRID_FIBONACCI:
         {
            distance = curr;
            curr += prev;
            prev = distance;
            break;
         }
         default: break;
      }
      total += distance;
   }
   return total;
}

double ENH_Grid_NextLots(double baseLots, double increment, double scale, int mode, int positionsCount)
{
   double lots = baseLots;
   double prev = lots;
   for(int i = 0; i < positionsCount; i++)
   {
      switch(mode)
      {
         case ENH_GRID_EQUAL:     break; // intentional: equal sizing never grows past the base lot
         case ENH_GRID_INCREMENT: lots += increment; break;
         case ENH_GRID_SCALE:     lots *= scale; break;
         case ENH_GRID_FIBONACCI:
         {
            double temp = prev;
            prev = lots;
            lots += temp;
            break;
         }
         default: break;
      }
   }
   return ENH_Grid_NormalizeLots(lots);
}

bool ENH_Grid_SendOrder(int entryType, double lots, double stopLoss, double takeProfit)
{
   MqlTradeRequest request = {};
   MqlTradeResult result = {};
   request.action = TRADE_ACTION_DEAL;
   request.symbol = _Symbol;
   request.volume = lots;
   request.type = (entryType == POSITION_TYPE_BUY) ? ORDER_TYPE_BUY : ORDER_TYPE_SELL;
   request.price = (request.type == ORDER_TYPE_BUY) ? ENH_Grid_Ask() : ENH_Grid_Bid();
   request.sl = stopLoss;
   request.tp = takeProfit;
   request.magic = ENH_GetCurrentMagic();
   request.deviation = 10;
   request.type_filling = ORDER_FILLING_IOC;
   request.comment = IntegerToString((int)ENH_GetCurrentMagic()) + "_GRID";
   if(!OrderSend(request, result))
   {
      Print("[ENH_GRID] OrderSend failed err=", GetLastError());
      return false;
   }
   return (result.retcode == TRADE_RETCODE_DONE || result.retcode == TRADE_RETCODE_PLACED || result.retcode == TRADE_RETCODE_DONE_PARTIAL);
}

// v45: Portfolio-wide basket profit — sums floating profit+swap+commission
// across EVERY grid magic in [Base_Magic_Number, Base_Magic_Number+PORTFOLIO_SIZE)
// on this symbol, not just the single basket identified by 'magic'. Used when
// a grid card's TP/SL scope is set to Portfolio rather than Strategy, so the
// combined exposure of all strategies' baskets on this symbol is what's being
// measured against the configured $ threshold — matching how a trader who set
// a portfolio-wide target actually thinks about it, rather than each strategy
// silently only ever seeing its own slice.
double ENH_Grid_PortfolioBasketProfit()
{
   double total = 0.0;
   for(int i = 0; i < PositionsTotal(); i++)
   {
      ulong tk = PositionGetTicket(i);
      if(tk == 0) continue;
      if(PositionGetString(POSITION_SYMBOL) != _Symbol) continue;
      long mg = PositionGetInteger(POSITION_MAGIC);
      if(!ENH_IsOwnPosition(mg)) continue;
      total += PositionGetDouble(POSITION_PROFIT) + PositionGetDouble(POSITION_SWAP) + ENH_Grid_PositionCommission(tk);
   }
   return total;
}

// v46: Deletes every resting "_GRIDPEND" pending order for one magic on this
// symbol. Called whenever a basket is closed (fixed TP/SL, trailing exit, or
// portfolio-scope exit) so a still-working grid leg can't fill into a brand
// new position immediately after the basket was supposed to be flat. Only
// ever touches orders carrying the "_GRIDPEND" tag — the base strategy's own
// initial-entry orders (which never carry that tag, per ENH_Grid_LoadState's
// scanning contract further below) are left completely untouched. Returns
// the number of pending orders actually deleted, for logging/telemetry.
int ENH_Grid_DeleteOwnPending(long magic)
{
   int deleted = 0;
   for(int i = OrdersTotal() - 1; i >= 0; i--)
   {
      ulong tk = OrderGetTicket(i);
      if(tk == 0) continue;
      if(!OrderSelect(tk)) continue;
      if(OrderGetString(ORDER_SYMBOL) != _Symbol) continue;
      if(OrderGetInteger(ORDER_MAGIC) != magic) continue;
      if(StringFind(OrderGetString(ORDER_COMMENT), "_GRIDPEND") < 0) continue;

      MqlTradeRequest request = {};
      MqlTradeResult result = {};
      request.action = TRADE_ACTION_REMOVE;
      request.order  = tk;
      if(OrderSend(request, result) && (result.retcode == TRADE_RETCODE_DONE || result.retcode == TRADE_RETCODE_PLACED))
      {
         deleted++;
      }
      else
      {
         Print("[ENH_GRID] Pending delete failed ticket=", tk, " magic=", magic, " err=", GetLastError(), " retcode=", result.retcode);
      }
   }
   return deleted;
}

// v45: Closes EVERY grid basket in the portfolio on this symbol (every magic
// in [Base_Magic_Number, Base_Magic_Number+PORTFOLIO_SIZE)), not just the one
// that triggered the check. This is the portfolio-scope counterpart to
// ENH_Grid_CloseBasket(magic) — when a Portfolio-scope TP/SL fires, the whole
// pooled position is what hit the target, so every strategy's legs on this
// symbol are flattened together, not just the strategy whose OnTick happened
// to observe it first.
void ENH_Grid_ClosePortfolioBaskets()
{
   // v46: track every distinct magic we flatten positions for, so we can
   // sweep each one's resting _GRIDPEND pending orders after the position
   // loop below. A pending order with no matching open position (already
   // flattened, or never filled yet) must still be deleted, so this set is
   // built from ANY own magic seen on this symbol, not just ones with a
   // position closed in this pass.
   long seenMagics[];
   int  seenCount = 0;

   for(int i = PositionsTotal() - 1; i >= 0; i--)
   {
      ulong tk = PositionGetTicket(i);
      if(tk == 0) continue;
      if(PositionGetString(POSITION_SYMBOL) != _Symbol) continue;
      long mg = PositionGetInteger(POSITION_MAGIC);
      if(!ENH_IsOwnPosition(mg)) continue;

      bool already = false;
      for(int k = 0; k < seenCount; k++) if(seenMagics[k] == mg) { already = true; break; }
      if(!already)
      {
         ArrayResize(seenMagics, seenCount + 1);
         seenMagics[seenCount] = mg;
         seenCount++;
      }

      int ptype = (int)PositionGetInteger(POSITION_TYPE);
      MqlTradeRequest request = {};
      MqlTradeResult result = {};
      request.action = TRADE_ACTION_DEAL;
      request.position = tk;
      request.symbol = _Symbol;
      request.volume = PositionGetDouble(POSITION_VOLUME);
      request.type = (ptype == POSITION_TYPE_BUY) ? ORDER_TYPE_SELL : ORDER_TYPE_BUY;
      request.price = (request.type == ORDER_TYPE_BUY) ? ENH_Grid_Ask() : ENH_Grid_Bid();
      request.magic = mg;
      request.deviation = 10;
      request.type_filling = ORDER_FILLING_IOC;
      if(!OrderSend(request, result) || (result.retcode != TRADE_RETCODE_DONE && result.retcode != TRADE_RETCODE_PLACED && result.retcode != TRADE_RETCODE_DONE_PARTIAL))
      {
         Print("[ENH_GRID] Portfolio basket close failed ticket=", tk, " magic=", mg, " err=", GetLastError(), " retcode=", result.retcode);
      }
   }

   // Also catch any own magic that has resting _GRIDPEND orders but no
   // currently-open position on this symbol (e.g. all legs still pending,
   // none filled yet, but the portfolio exit condition already fired).
   for(int i = OrdersTotal() - 1; i >= 0; i--)
   {
      ulong tk = OrderGetTicket(i);
      if(tk == 0) continue;
      if(!OrderSelect(tk)) continue;
      if(OrderGetString(ORDER_SYMBOL) != _Symbol) continue;
      long mg = OrderGetInteger(ORDER_MAGIC);
      if(!ENH_IsOwnPosition(mg)) continue;
      if(StringFind(OrderGetString(ORDER_COMMENT), "_GRIDPEND") < 0) continue;

      bool already = false;
      for(int k = 0; k < seenCount; k++) if(seenMagics[k] == mg) { already = true; break; }
      if(!already)
      {
         ArrayResize(seenMagics, seenCount + 1);
         seenMagics[seenCount] = mg;
         seenCount++;
      }
   }

   for(int k = 0; k < seenCount; k++)
   {
      int nDel = ENH_Grid_DeleteOwnPending(seenMagics[k]);
      if(nDel > 0) Print("[ENH_GRID] Portfolio basket close: removed ", nDel, " resting pending order(s) for magic=", seenMagics[k]);
   }
}

void ENH_Grid_CloseBasket(long magic)
{
   for(int i = PositionsTotal() - 1; i >= 0; i--)
   {
      ulong tk = PositionGetTicket(i);
      if(tk == 0) continue;
      if(PositionGetString(POSITION_SYMBOL) != _Symbol) continue;
      if(PositionGetInteger(POSITION_MAGIC) != magic) continue;
      int ptype = (int)PositionGetInteger(POSITION_TYPE);
      MqlTradeRequest request = {};
      MqlTradeResult result = {};
      request.action = TRADE_ACTION_DEAL;
      request.position = tk;
      request.symbol = _Symbol;
      request.volume = PositionGetDouble(POSITION_VOLUME);
      request.type = (ptype == POSITION_TYPE_BUY) ? ORDER_TYPE_SELL : ORDER_TYPE_BUY;
      request.price = (request.type == ORDER_TYPE_BUY) ? ENH_Grid_Ask() : ENH_Grid_Bid();
      request.magic = magic;
      request.deviation = 10;
      request.type_filling = ORDER_FILLING_IOC;
      if(!OrderSend(request, result) || (result.retcode != TRADE_RETCODE_DONE && result.retcode != TRADE_RETCODE_PLACED && result.retcode != TRADE_RETCODE_DONE_PARTIAL))
      {
         Print("[ENH_GRID] Basket close failed ticket=", tk, " err=", GetLastError(), " retcode=", result.retcode);
      }
   }

   // v46: sweep any resting _GRIDPEND pending orders for this magic — a
   // basket close means the strategy is meant to be flat, so an unfilled
   // grid leg left on the book must not be allowed to fill afterward.
   int nDel = ENH_Grid_DeleteOwnPending(magic);
   if(nDel > 0) Print("[ENH_GRID] Basket close: removed ", nDel, " resting pending order(s) for magic=", magic);
}

// v42: Shared basket exit check for both grid cards — fixed currency TP/SL,
// %-of-equity SL, and a trailing exit that arms once profit reaches a
// threshold and closes if profit then pulls back a configured step from its
// peak. Returns true if the basket was closed (caller should return
// immediately afterward). slotIdx indexes the per-strategy peak-tracking
// array (g_activeStrategyIndex, clamped to the array in single-EA builds).
//
// v45: scopePortfolio makes TP/SL/trail optionally measure and act on the
// WHOLE portfolio's pooled floating profit on this symbol, not just this
// magic's own basket. totalProfit (this strategy's own basket profit, from
// ENH_Grid_LoadState) is still passed in and used as-is when scopePortfolio
// is false — this keeps single-strategy builds (no PORTFOLIO_SIZE) and the
// default Strategy-scope behavior byte-for-byte unchanged from before. When
// scopePortfolio is true, the check re-sources the profit figure from
// ENH_Grid_PortfolioBasketProfit() instead, and closes via
// ENH_Grid_ClosePortfolioBaskets() (every magic on this symbol) rather than
// just ENH_Grid_CloseBasket(magic). The peak-tracking array is still indexed
// per-slot even in portfolio scope — deliberately, since a shared peak
// written by whichever strategy's OnTick runs first each tick would work
// too (the pooled profit figure is identical across slots in portfolio
// scope), but per-slot avoids adding a new global just for this.
// v53: ENH_Grid_CheckBasketExit gained RR-override parameters (rrMode, rrRatio).
// When rrMode == ENH_GRID_RR_ON, the basket's PROFIT-side exit (TP currency
// and, transitively via ENH_GridPts/ATR_PairClosing being ignored on the
// profit side, the native SELNOTO pair-closing TP) is replaced by:
//     exit only if profit >= |maxDDSeen| * rrRatio
// where maxDDSeen is the most-negative floating P/L this basket has been
// exposed to since it opened (from firstPrice to lastPrice, however deep the
// legs go). Loss-side exits — slCcy, slPctEquity, trailing, Basket DD
// Guardian (checked separately by the caller), and portfolio close-all — are
// NEVER overridden by RR. rrRatio < 1.0 is clamped to 1.0 (an RR below 1.0
// would defeat the entire point of the feature).
//
// Scope awareness is unchanged: the same scopePortfolio param already threaded
// through this function decides whether the tracked profit is this strategy's
// own basket (Strategy scope) or the pooled portfolio basket on this symbol
// (Portfolio scope), so RR tracking is aware of both single-strategy and
// portfolio-scope grid configurations automatically.
bool ENH_Grid_CheckBasketExit(long magic, int count, double totalProfit,
                               double tpCcy, double slCcy, double slPctEquity,
                               double trailArmCcy, double trailStepCcy,
                               bool scopePortfolio = false,
                               ENUM_ENH_GRID_RR_MODE rrMode = ENH_GRID_RR_OFF,
                               double rrRatio = 1.5)
{
#ifdef PORTFOLIO_SIZE
   int slotIdx = (g_activeStrategyIndex >= 0 && g_activeStrategyIndex < PORTFOLIO_SIZE) ? g_activeStrategyIndex : 0;
#else
   int slotIdx = 0;
   scopePortfolio = false; // no portfolio context to pool across in a single-strategy build
#endif

   // v53: RR state slot follows the same shared-vs-per-strategy convention
   // as g_enh_basketDDPeak — Portfolio scope pools into the shared slot at
   // ENH_BASKETDD_SHARED_SLOT so every strategy sees the same tracked max-DD
   // and the same RR-override decision on the very next tick; Strategy scope
   // keeps per-slot tracking so each strategy's basket has its own
   // independent RR gate.
   int rrSlot = scopePortfolio ? ENH_BASKETDD_SHARED_SLOT : slotIdx;

   if(count <= 0)
   {
      g_enh_gridBasketPeak[slotIdx] = 0.0; // flat — nothing to trail, keep state clean for next basket
      g_enh_gridRRMaxDD[rrSlot] = 0.0;     // v53: flat basket => reset RR tracker for next basket
      return false;
   }

   // v45: swap in the pooled figure only when portfolio scope is requested;
   // Strategy scope (default) uses the caller's own-basket totalProfit as
   // before, so nothing changes for existing single-strategy setups.
   double profit = scopePortfolio ? ENH_Grid_PortfolioBasketProfit() : totalProfit;

   // v53: sample max floating drawdown BEFORE any exit is applied, so the
   // tracker sees this tick's P/L even if it happens to also be the tick
   // that would fire a stop. Stored as a signed most-negative value; a
   // basket that has never gone below zero keeps maxDD == 0.0.
   if(profit < g_enh_gridRRMaxDD[rrSlot]) g_enh_gridRRMaxDD[rrSlot] = profit;

   if(slCcy > 0.0 && profit <= -slCcy)
   {
      if(scopePortfolio) ENH_Grid_ClosePortfolioBaskets(); else ENH_Grid_CloseBasket(magic);
      g_enh_gridBasketPeak[slotIdx] = 0.0; g_enh_gridRRMaxDD[rrSlot] = 0.0; return true;
   }

   if(slPctEquity > 0.0)
   {
      double equity = AccountInfoDouble(ACCOUNT_EQUITY);
      if(equity > 0.0 && profit <= -(equity * slPctEquity / 100.0))
      {
         if(scopePortfolio) ENH_Grid_ClosePortfolioBaskets(); else ENH_Grid_CloseBasket(magic);
         g_enh_gridBasketPeak[slotIdx] = 0.0; g_enh_gridRRMaxDD[rrSlot] = 0.0; return true;
      }
   }

   // v53: PROFIT-side exit branches. When RR override is ON, the tpCcy
   // threshold is REPLACED by the RR-vs-maxDD gate; the native SELNOTO
   // pair-closing TP is also transitively overridden because RR mode
   // fully owns the profit-side exit decision here (loss-side branches
   // above and Basket DD Guardian in the caller are unaffected). When RR
   // is OFF the original tpCcy behavior is preserved byte-for-byte.
   if(rrMode == ENH_GRID_RR_ON)
   {
      double rr = (rrRatio < 1.0) ? 1.0 : rrRatio; // clamp: never accept less profit than we risked
      double maxDDMag = -g_enh_gridRRMaxDD[rrSlot]; // convert most-negative signed value to positive magnitude
      // Only allow exit-for-profit once the basket has actually been
      // exposed to a real drawdown; a basket that opened and immediately
      // ran to profit with maxDDMag==0 has nothing to recover, so RR
      // gating cannot fire (it would exit at exactly $0). In that no-DD
      // case we defer to the standard tpCcy check as a sensible fallback
      // so "RR ON" never means "basket has no profit exit at all".
      if(maxDDMag > 0.0)
      {
         double rrTarget = maxDDMag * rr;
         if(profit >= rrTarget)
         {
            if(scopePortfolio) ENH_Grid_ClosePortfolioBaskets(); else ENH_Grid_CloseBasket(magic);
            g_enh_gridBasketPeak[slotIdx] = 0.0; g_enh_gridRRMaxDD[rrSlot] = 0.0; return true;
         }
         // maxDD > 0 magnitude but profit hasn't recovered enough yet:
         // deliberately DO NOT fall through to tpCcy — that's the whole
         // point of overriding the basket TP.
      }
      else if(tpCcy > 0.0 && profit >= tpCcy)
      {
         // no observed DD yet; use the configured tpCcy as a fallback.
         if(scopePortfolio) ENH_Grid_ClosePortfolioBaskets(); else ENH_Grid_CloseBasket(magic);
         g_enh_gridBasketPeak[slotIdx] = 0.0; g_enh_gridRRMaxDD[rrSlot] = 0.0; return true;
      }
   }
   else if(tpCcy > 0.0 && profit >= tpCcy)
   {
      if(scopePortfolio) ENH_Grid_ClosePortfolioBaskets(); else ENH_Grid_CloseBasket(magic);
      g_enh_gridBasketPeak[slotIdx] = 0.0; g_enh_gridRRMaxDD[rrSlot] = 0.0; return true;
   }

   if(trailArmCcy > 0.0 && trailStepCcy > 0.0)
   {
      if(profit >= trailArmCcy && profit > g_enh_gridBasketPeak[slotIdx])
         g_enh_gridBasketPeak[slotIdx] = profit; // new peak while armed

      if(g_enh_gridBasketPeak[slotIdx] > 0.0 && profit <= g_enh_gridBasketPeak[slotIdx] - trailStepCcy)
      {
         if(scopePortfolio) ENH_Grid_ClosePortfolioBaskets(); else ENH_Grid_CloseBasket(magic);
         g_enh_gridBasketPeak[slotIdx] = 0.0; g_enh_gridRRMaxDD[rrSlot] = 0.0; return true;
      }
   }

   return false;
}

// v43: One-time advisory check at OnInit — logs a warning if a configured
// Trail step ($) looks smaller than a rough spread round-trip cost estimate
// for 1.0 lot on this symbol. A trail that tight can close the basket at a
// net loss even though floating profit technically peaked, since the spread
// alone can eat the whole trailing margin. Commission isn't included (no
// completed deal exists yet to read it from), so this is a floor estimate,
// not exact — advisory only, never blocks trading.
void ENH_Grid_WarnTrailStepVsSpread(string label, double trailArmCcy, double trailStepCcy)
{
   if(trailArmCcy <= 0.0 || trailStepCcy <= 0.0) return; // trailing not in use
   double tv     = SymbolInfoDouble(_Symbol, SYMBOL_TRADE_TICK_VALUE);
   double tickSz = SymbolInfoDouble(_Symbol, SYMBOL_TRADE_TICK_SIZE);
   if(tickSz <= 0) tickSz = _Point;
   MqlTick tk; if(!SymbolInfoTick(_Symbol, tk)) return;
   double spreadPts = (_Point > 0) ? MathRound((tk.ask - tk.bid) / _Point) : 0;
   double spreadCostPerLot = spreadPts * (_Point / tickSz) * tv;
   if(spreadCostPerLot > 0.0 && trailStepCcy < spreadCostPerLot)
   {
      PrintFormat("[ENH_GRID] %s: Trail step ($%.2f) is smaller than the current spread cost for 1.0 lot (~$%.2f). "
                  "The basket could trail-close at a net loss once spread/commission are accounted for. "
                  "Consider raising Trail step, or verify this is intentional.",
                  label, trailStepCcy, spreadCostPerLot);
   }
}

// v47: Companion advisory — the check above only compares Trail step against
// spread cost, and deliberately skips entirely when Trail step is 0 (it has
// nothing to compare). But Trail arm > 0 with Trail step == 0 is its own
// distinct hazard: once armed, ANY pullback from the peak — even a single
// point — closes the basket immediately, since there's no tolerance band at
// all. That's a legal, silent configuration with no warning anywhere else in
// the file. Always logged once at init when this exact combination is
// present, independent of the TrailStepWarn toggle above (which only gates
// the spread-cost comparison) — advisory only, never blocks trading.
void ENH_Grid_WarnZeroTrailStep(string label, double trailArmCcy, double trailStepCcy)
{
   if(trailArmCcy > 0.0 && trailStepCcy <= 0.0)
   {
      PrintFormat("[ENH_GRID] %s: Trail arm ($%.2f) is set but Trail step ($) is 0 — once armed, the basket "
                  "will close on the very first tick profit pulls back from its peak, with zero tolerance. "
                  "Set a non-zero Trail step, or verify this is intentional.",
                  label, trailArmCcy);
   }
}

// v47: Advisory for the shipped-default combination the Add-on leg SL/TP
// tooltip itself warns against: Inherit leg-0 (every add-on leg keeps
// leg-0's SL/TP price levels, which drift in $ meaning as the basket grows)
// combined with BOTH basket-level stops disabled (currency SL and %-equity
// SL both 0). In that combination there is no safety net at all that scales
// correctly with basket depth — advisory only, never blocks trading.
void ENH_Grid_WarnLegSLTPNoBasketSL(string label, int legSLTPMode, double slCcy, double slPctEquity)
{
   if(legSLTPMode == 0 && slCcy <= 0.0 && slPctEquity <= 0.0)
   {
      PrintFormat("[ENH_GRID] %s: Add-on leg SL/TP is 'Inherit leg-0' but both basket SL currency and SL %% equity "
                  "are 0 (off). Per-leg SL/TP levels drift in $ meaning as the basket grows deeper, and there is no "
                  "basket-level stop to compensate. Consider enabling a basket SL, or switching Add-on leg SL/TP to "
                  "'None (basket $ exit only)'.",
                  label);
   }
}

// v39 (revised): STRICT layer-discipline check. Returns true only if price has
// advanced from the LAST ACTUALLY FILLED leg (lastPrice) by no more than one
// layer's worth of distance — i.e. the add-on about to fill is genuinely the
// next sequential layer, not a coincidental distance-math match reached by
// teleporting past intermediate levels in a single gap.
//
// Why the old firstPrice-only version was wrong: it re-derived "how many
// layers price has passed" purely from cumulative distance off firstPrice,
// with no memory of when each layer was actually filled. A single large gap
// can legitimately land its total distance-from-firstPrice in the bracket
// for layer (count+1) even though it teleported straight there, skipping
// intermediate layers that were never sequentially walked. That let STRICT
// silently behave like PERMISSIVE on exactly the case it exists to catch —
// most visible in portfolios, where more strategies sharing tick processing
// means each grid gets evaluated less often relative to fast price moves,
// making multi-layer gaps between evaluations far more common.
//
// Fix: anchor off lastPrice (from ENH_Grid_LoadState, the real open price of
// the most recently filled leg) instead of re-deriving from firstPrice. The
// distance from lastPrice to the next layer is exactly one layer-step —
// AccDistance(count+1) minus AccDistance(count) — so we require the price's
// move away from lastPrice to fall within that single step, not merely
// within the correct *cumulative* bracket from the origin.
//
// v46 fix: isPending distinguishes PLACEMENT-time eligibility (PENDING entry
// mode) from FILL-time eligibility (MARKET / BAR_OPEN). The gap-detection
// logic above only makes sense for a market fill: it asks "has price already
// arrived at the next layer, and did it get there sequentially rather than by
// teleporting past one first?" A resting pending order is placed BEFORE price
// arrives — that's the entire point of pending mode — so requiring
// movedFromFirst >= reqCumulative before STRICT allows anything means the
// pending order can never be placed while STRICT is active: by the time price
// reaches the target, the pending order was never sitting there to catch it.
// The two modes silently combined into "nothing is ever placed" in every
// version of this function, including the lastPrice-anchored one above.
//
// For PENDING mode the correct STRICT question is different and much
// simpler: "is the layer this pending order targets exactly the next unfilled
// one?" That's already guaranteed by construction — target is always computed
// from AccDistance(..., count), one layer ahead of the current count, and
// ENH_Grid_CountOwnPending() already prevents stacking a second resting order
// while one is still working — so sequencing can't be violated at placement
// time the way it can at a market fill (which reacts to wherever price
// happens to be right now, possibly having gapped). STRICT for PENDING mode
// therefore only needs to guard against a degenerate sizing config (identical
// to the fill-time stepSize<=0 guard) and otherwise passes through.
// v46 fix (ATR step-drift): the tolerance band above is meant to answer "is
// the gap from the last FILLED leg to now no more than one layer-step wide?"
// For the Points card seed/increment/scale are fixed inputs, so recomputing
// stepSize from them via AccDistance always matches what was used when
// lastPrice's own target was originally computed — no drift possible.
//
// For the ATR card, 'seed'/'increment' here are ENH_GridATR_BaseStep()'s
// EMA-smoothed step value AT THE CURRENT TICK, not the step that was in
// effect when lastPrice's leg was actually placed. ATR is not static — the
// EMA recomputes and re-smooths every single tick as a documented side
// effect of calling BaseStep(). Over a basket that stays open across many
// bars, volatility can shift meaningfully between when leg N filled and when
// leg N+1 is being evaluated, so "one step measured in TODAY's step size"
// can be a materially different price distance than "one step measured in
// the step size that actually produced lastPrice". Using today's step size
// unconditionally would silently tighten or loosen STRICT's tolerance based
// on volatility drift the check was never meant to be sensitive to.
//
// Fix: derive the tolerance band from what's actually known and can't drift
// — the OBSERVED distance already covered from firstPrice to lastPrice, and
// its count. When count>=1 this is exactly (count-1) historical layer-steps'
// worth of total distance (since firstPrice IS layer 0 and lastPrice is
// layer 'count'), so dividing by count gives the AVERAGE realized step size
// across the legs that actually filled — grounded in real fills, not in
// today's possibly-drifted EMA. For count==0 (lastPrice==firstPrice, only
// the base entry exists) there's no historical step yet to observe, so the
// function falls back to the current AccDistance-derived stepSize exactly
// as before, which is correct since there's nothing to have drifted from.
bool ENH_Grid_StrictLayerOK(double firstPrice, double lastPrice, int entryType, double seed, double increment, double scale, int mode, int count, bool isPending = false)
{
   double prevCumulative = ENH_Grid_AccDistance(seed, increment, scale, mode, count);
   double reqCumulative  = ENH_Grid_AccDistance(seed, increment, scale, mode, count + 1);
   double stepSize = reqCumulative - prevCumulative;
   // v42 FIX: ENH_Grid_AccDistance(seed,...,positionsCount) returns 'seed' for
   // BOTH positionsCount==0 AND positionsCount==1 (its internal loop only runs
   // for i in [1, positionsCount), so it's a no-op below 2). That means at
   // count==0 — the very first add-on attempt, right after leg-0 fills —
   // prevCumulative and reqCumulative were always identical, so stepSize was
   // ALWAYS 0.0 here regardless of sizing mode/config. Combined with the
   // "if(stepSize <= 0.0) return false" guard below, this silently and
   // permanently blocked leg 2 (the first grid add-on) for every basket under
   // STRICT layer mode in MARKET/BAR_OPEN entry modes — PENDING never hit this
   // because it returns true above before any of this math is evaluated. Fix:
   // when count==0 there is no "previous filled layer" to have overshot past,
   // so the valid arrival window is simply [reqCumulative, reqCumulative for
   // count+1) — i.e. reached layer 1's target but not gapped clean through it
   // into layer 2's territory. Use that width as stepSize instead of the
   // degenerate 0.
   if(count == 0)
   {
      double reqCumulative2 = ENH_Grid_AccDistance(seed, increment, scale, mode, count + 2);
      stepSize = reqCumulative2 - reqCumulative;
   }
   if(stepSize <= 0.0) return false; // degenerate sizing config, refuse rather than misbehave either mode

   if(count > 0)
   {
      double observedTotal = MathAbs(firstPrice - lastPrice); // realized distance across 'count' historical steps
      if(observedTotal > 0.0)
         stepSize = observedTotal / count; // average realized step — immune to EMA drift since count-1
      // if observedTotal == 0 (e.g. a Fibonacci/zero-distance edge case), fall
      // through and keep the current-step estimate rather than dividing by
      // a zero-information observation.
   }

   if(isPending)
   {
      // Placement-time: the next resting order always targets exactly layer
      // count+1 by construction (see comment above) — nothing further to gate.
      return true;
   }

   double bid = ENH_Grid_Bid();
   double ask = ENH_Grid_Ask();
   // Total distance travelled from the basket's origin — confirms the next
   // layer's cumulative target has actually been reached before a fill.
   double movedFromFirst = (entryType == POSITION_TYPE_BUY) ? (firstPrice - bid) : (ask - firstPrice);
   if(movedFromFirst <= 0.0) return false;
   if(movedFromFirst < reqCumulative) return false; // hasn't reached the next layer's target yet
   // The sequential-integrity check: price must not have overshot the next
   // layer's step by more than one layer-step measured from the last FILLED
   // leg. count==0 means only the base entry exists (no grid leg filled
   // yet), so lastPrice == firstPrice in that case and this collapses to a
   // single-step check from the origin, which is correct.
   double movedFromLast = (entryType == POSITION_TYPE_BUY) ? (lastPrice - bid) : (ask - lastPrice);
   // Allow the move from lastPrice to be anywhere from "just reached" up to
   // one full step past it — beyond that, price has gapped past where the
   // NEXT layer after this one would sit, meaning it teleported through
   // more than one unfilled level and STRICT must block.
   return (movedFromLast >= 0.0) && (movedFromLast <= stepSize);
}

// v39: Pending-order helpers. SELNOTO Pro's own initial entry always fires from the
// underlying strategy's ActionTrade engine (market/bar-close driven) — these
// pending-order add-ons are strictly for grid LEGS 2+ and use a distinct
// comment tag ("_GRIDPEND") so ENH_Grid_LoadState (which only scans
// PositionsTotal(), never OrdersTotal()) never mistakes a resting pending
// order for a filled position, and so pending-order housekeeping below never
// touches the base strategy's own orders.
int ENH_Grid_CountOwnPending(long magic)
{
   int total = 0;
   for(int i = OrdersTotal() - 1; i >= 0; i--)
   {
      ulong tk = OrderGetTicket(i);
      if(tk == 0) continue;
      if(!OrderSelect(tk)) continue;
      if(OrderGetString(ORDER_SYMBOL) != _Symbol) continue;
      if(OrderGetInteger(ORDER_MAGIC) != magic) continue;
      if(StringFind(OrderGetString(ORDER_COMMENT), "_GRIDPEND") < 0) continue;
      total++;
   }
   return total;
}

// v41: Manual pending-order line overlay. MT5's own "show trade levels" chart
// setting sometimes doesn't paint pending-order lines in Strategy Tester
// visual mode even when the order genuinely exists on the book (confirmed via
// the Trade tab showing "placed") — this is a terminal/tester display
// limitation, not something the order itself is missing. Drawing an explicit
// OBJ_HLINE guarantees the level is visible regardless of that setting.
string ENH_Grid_PendingLineName(ulong ticket)
{
   return "ENH_GRIDPEND_LINE_" + IntegerToString((int)ticket);
}

void ENH_Grid_DrawPendingLine(ulong ticket, double price, bool isBuy)
{
   string name = ENH_Grid_PendingLineName(ticket);
   if(ObjectFind(0, name) < 0)
   {
      ObjectCreate(0, name, OBJ_HLINE, 0, 0, price);
      ObjectSetInteger(0, name, OBJPROP_COLOR, isBuy ? clrDodgerBlue : clrOrangeRed);
      ObjectSetInteger(0, name, OBJPROP_STYLE, STYLE_DASH);
      ObjectSetInteger(0, name, OBJPROP_WIDTH, 1);
      ObjectSetInteger(0, name, OBJPROP_BACK, true);
      ObjectSetInteger(0, name, OBJPROP_SELECTABLE, false);
      ObjectSetString(0, name, OBJPROP_TEXT, "Grid pend #" + IntegerToString((int)ticket));
   }
   else
   {
      ObjectSetDouble(0, name, OBJPROP_PRICE, price); // keep in sync if the order price ever changes
   }
}


// v41: Per-tick reconciliation — draws a line for any live "_GRIDPEND" order
// that doesn't have one yet, and removes lines whose order ticket no longer
// appears in OrdersTotal() (covers fill, manual cancel in the terminal, or
// expiry cancellation, without needing every removal path to remember to
// clean up its own line).
void ENH_Grid_SyncPendingLines(long magic)
{
   static string s_trackedPrefix = "ENH_GRIDPEND_LINE_";
   // Pass 1: ensure every live pending order has a line.
   for(int i = OrdersTotal() - 1; i >= 0; i--)
   {
      ulong tk = OrderGetTicket(i);
      if(tk == 0) continue;
      if(!OrderSelect(tk)) continue;
      if(OrderGetString(ORDER_SYMBOL) != _Symbol) continue;
      if(OrderGetInteger(ORDER_MAGIC) != magic) continue;
      if(StringFind(OrderGetString(ORDER_COMMENT), "_GRIDPEND") < 0) continue;
      long otype = OrderGetInteger(ORDER_TYPE);
      bool isBuy = (otype == ORDER_TYPE_BUY_LIMIT || otype == ORDER_TYPE_BUY_STOP);
      double price = OrderGetDouble(ORDER_PRICE_OPEN);
      ENH_Grid_DrawPendingLine(tk, price, isBuy);
   }
   // Pass 2: remove lines whose order no longer exists.
   int total = ObjectsTotal(0, 0, OBJ_HLINE);
   for(int i = total - 1; i >= 0; i--)
   {
      string nm = ObjectName(0, i, 0, OBJ_HLINE);
      if(StringFind(nm, s_trackedPrefix) != 0) continue; // not one of ours
      string ticketStr = StringSubstr(nm, StringLen(s_trackedPrefix));
      ulong tk = (ulong)StringToInteger(ticketStr);
      if(!OrderSelect(tk))
         ObjectDelete(0, nm); // order is gone (filled/cancelled/expired) — drop the line
   }
}

// v40: expiryMode selects the basis for expiry — BARS (default) counts closed
// bars on PERIOD_CURRENT since the order was placed (mirrors the existing
// SELNOTO Pro convention of Bars(_Symbol, PERIOD_CURRENT, openTime, now) used
// elsewhere in this file for position-age bar counts); MINUTES uses a fixed
// wall-clock window regardless of timeframe. expiryBars/expiryMin of 0 means
// "never expire" for whichever mode is active; the other threshold is ignored.
void ENH_Grid_CancelExpiredPending(long magic, int expiryMode, int expiryBars, int expiryMin)
{
   bool useBars = (expiryMode == ENH_GRID_EXPIRY_BARS);
   if(useBars && expiryBars <= 0) return;
   if(!useBars && expiryMin <= 0) return;
   datetime now = TimeCurrent();
   datetime minuteCutoff = now - (datetime)(expiryMin * 60);
   for(int i = OrdersTotal() - 1; i >= 0; i--)
   {
      ulong tk = OrderGetTicket(i);
      if(tk == 0) continue;
      if(!OrderSelect(tk)) continue;
      if(OrderGetString(ORDER_SYMBOL) != _Symbol) continue;
      if(OrderGetInteger(ORDER_MAGIC) != magic) continue;
      if(StringFind(OrderGetString(ORDER_COMMENT), "_GRIDPEND") < 0) continue;
      datetime setup = (datetime)OrderGetInteger(ORDER_TIME_SETUP);
      bool expired;
      if(useBars)
      {
         int barsSince = Bars(_Symbol, PERIOD_CURRENT, setup, now);
         expired = (barsSince >= expiryBars);
      }
      else
      {
         expired = (setup <= minuteCutoff);
      }
      if(expired)
      {
         MqlTradeRequest request = {};
         MqlTradeResult result = {};
         request.action = TRADE_ACTION_REMOVE;
         request.order = tk;
         if(!OrderSend(request, result))
            Print("[ENH_GRID] Pending cancel failed ticket=", tk, " err=", GetLastError());
      }
   }
}

bool ENH_Grid_SendPendingOrder(int entryType, double lots, double targetPrice, double offsetPips, double stopLoss, double takeProfit)
{
   double offset = ENH_Grid_PipsToPrice(offsetPips);
   // Offset pushes the resting order slightly further into adverse territory
   // than the raw target, so it isn't immediately marketable/rejected due to
   // stops-level distance on brokers with wide minimum-distance requirements.
   double price = (entryType == POSITION_TYPE_BUY) ? (targetPrice - offset) : (targetPrice + offset);
   // v40 fix: enforce the broker's minimum stops distance explicitly. If the
   // configured pip offset is 0 (or too small) and the target sits inside the
   // broker's SYMBOL_TRADE_STOPS_LEVEL band around current price, MT5 rejects
   // the order outright (TRADE_RETCODE_INVALID_STOPS) and nothing is ever
   // placed — which looks identical to "the feature does nothing" from the
   // chart. Clamp the price out to at least that minimum distance.
   long stopsLevelPoints = SymbolInfoInteger(_Symbol, SYMBOL_TRADE_STOPS_LEVEL);
   double minDist = stopsLevelPoints * _Point;
   double ask = ENH_Grid_Ask();
   double bid = ENH_Grid_Bid();
   if(entryType == POSITION_TYPE_BUY)
   {
      double maxAllowed = bid - minDist;
      if(price > maxAllowed) price = maxAllowed;
   }
   else
   {
      double minAllowed = ask + minDist;
      if(price < minAllowed) price = minAllowed;
   }
   MqlTradeRequest request = {};
   MqlTradeResult result = {};
   request.action = TRADE_ACTION_PENDING;
   request.symbol = _Symbol;
   request.volume = lots;
   request.type = (entryType == POSITION_TYPE_BUY) ? ORDER_TYPE_BUY_LIMIT : ORDER_TYPE_SELL_LIMIT;
   request.price = NormalizeDouble(price, _Digits);
   request.sl = stopLoss;
   request.tp = takeProfit;
   request.magic = ENH_GetCurrentMagic();
   request.type_time = ORDER_TIME_GTC;
   // v40 fix: ORDER_FILLING_IOC is a market-order execution mode and is invalid
   // for a resting pending order — brokers reject or silently drop it, which is
   // why the order never actually reached the book/chart. Pending orders use
   // ORDER_FILLING_RETURN (the standard MT5 convention for TRADE_ACTION_PENDING).
   request.type_filling = ORDER_FILLING_RETURN;
   request.comment = IntegerToString((int)ENH_GetCurrentMagic()) + "_GRIDPEND";
   if(!OrderSend(request, result))
   {
      Print("[ENH_GRID] Pending OrderSend failed err=", GetLastError(), " retcode=", result.retcode);
      return false;
   }
   if(result.retcode != TRADE_RETCODE_DONE && result.retcode != TRADE_RETCODE_PLACED)
   {
      Print("[ENH_GRID] Pending order rejected retcode=", result.retcode, " comment=", result.comment);
      return false;
   }
   return true;
}


void ENH_GridPts_OnTick()
{
   if(!ENH_GridPts_Enable) return;
   if(!ENH_Grid_RuntimeAllowed(ENH_GridPts_PairClosing)) return;
   long magic = ENH_GetCurrentMagic();
   // v39: pending-mode housekeeping runs every tick regardless of basket state,
   // so stale resting orders get cleaned up even while no position is open yet.
   if(ENH_GridPts_EntryMode == ENH_GRID_ENTRY_PENDING)
   {
      ENH_Grid_CancelExpiredPending(magic, (int)ENH_GridPts_PendingExpiryMode, ENH_GridPts_PendingExpiryBars, ENH_GridPts_PendingExpiryMin);
      ENH_Grid_SyncPendingLines(magic); // v41: keep manual chart lines in sync with live pending orders
   }
   int entryType; double firstPrice, firstSL, firstTP, lastPrice, lastProfit, totalProfit; datetime lastTime;
   int count = ENH_Grid_LoadState(magic, entryType, firstPrice, firstSL, firstTP, lastPrice, lastTime, lastProfit, totalProfit);
   if(ENH_Grid_CheckBasketExit(magic, count, totalProfit, ENH_GridPts_TakeProfitCcy, ENH_GridPts_StopLossCcy, ENH_GridPts_SLPctEquity, ENH_GridPts_TrailArmCcy, ENH_GridPts_TrailStepCcy, ENH_GridPts_TPSLScopePortfolio, ENH_GridPts_RR_Mode, ENH_GridPts_RR_Ratio)) return;
   {
      bool __basketDDPaused = false;
      if(ENH_Grid_BasketDDCheck(magic, count, totalProfit, ENH_GridPts_BasketDD_Enable, ENH_GridPts_BasketDD_Pct, ENH_GridPts_BasketDD_Action, ENH_GridPts_BasketDD_CooldownMode, ENH_GridPts_BasketDD_CooldownHrs, ENH_GridPts_BasketDD_CooldownBars, ENH_GridPts_TPSLScopePortfolio, __basketDDPaused)) return;
      if(__basketDDPaused) return;
   }
   if(count <= 0) return;
   if(count >= ENH_GridPts_MaxPositions) return;
   if(ENH_Grid_PortfolioMaxTotalPositions > 0 && ENH_Grid_PortfolioOpenPositions() + 1 > ENH_Grid_PortfolioMaxTotalPositions) return;
   if(ENH_GridPts_MinTimeIntervalH > 0 && TimeCurrent() < lastTime + (datetime)(ENH_GridPts_MinTimeIntervalH * 3600)) return;
   #ifdef PORTFOLIO_SIZE
   if(ENH_Grid_MaxConcurrentLosingBaskets > 0 && ENH_Grid_CountLosingBaskets() >= ENH_Grid_MaxConcurrentLosingBaskets) return;
   #endif
   // v39: BAR_OPEN mode defers add-on evaluation to the first tick of a new bar,
   // matching the cadence of SELNOTO Pro's own bar-based strategy entries. Uses the
   // shared ENH_TickCache_newBar flag, already refreshed once per tick ahead of
   // this call (see ENH_TickCache_Update() wiring in OnTick) — no extra state needed.
   if(ENH_GridPts_EntryMode == ENH_GRID_ENTRY_BAR_OPEN && !ENH_TickCache_newBar) return;
   double seed = ENH_Grid_PipsToPrice(ENH_GridPts_DistancePips);
   double incr = ENH_Grid_PipsToPrice(ENH_GridPts_DistanceIncrement);
   // v39: STRICT layer mode blocks the add unless the level about to fill is
   // exactly the next sequential layer — see ENH_Grid_StrictLayerOK for the
   // gap-detection logic this guards against.
   if(ENH_GridPts_LayerMode == ENH_GRID_LAYER_STRICT &&
      !ENH_Grid_StrictLayerOK(firstPrice, lastPrice, entryType, seed, incr, ENH_GridPts_DistanceScale, (int)ENH_GridPts_DistanceSizing, count, (ENH_GridPts_EntryMode == ENH_GRID_ENTRY_PENDING)))
      return;
   double dist = ENH_Grid_AccDistance(seed, incr, ENH_GridPts_DistanceScale, (int)ENH_GridPts_DistanceSizing, count);
   double target = NormalizeDouble(firstPrice + ((entryType == POSITION_TYPE_BUY) ? -dist : dist), _Digits);
   double lots = ENH_Grid_NextLots(ENH_Grid_BaseLots(ENH_GridPts_InitialLotOverride), ENH_GridPts_VolumeIncrement, ENH_GridPts_VolumeScale, (int)ENH_GridPts_VolumeSizing, count);
   if(ENH_GridPts_MaxLotPerLeg > 0.0 && lots > ENH_GridPts_MaxLotPerLeg) lots = ENH_GridPts_MaxLotPerLeg;
   if(ENH_Grid_MaxSymbolExposureLots > 0.0)
   {
      double __expLong = 0.0, __expShort = 0.0;
      ENH_Grid_SymbolExposureLots(__expLong, __expShort);
      double __sameSideExposure = (entryType == POSITION_TYPE_BUY) ? __expLong : __expShort;
      double __exposureHeadroom = ENH_Grid_MaxSymbolExposureLots - __sameSideExposure;
      if(__exposureHeadroom <= 0.0) return; // another strategy already has this side of the symbol at/over the cap
      if(lots > __exposureHeadroom) lots = __exposureHeadroom;
   }
   if(lots <= 0.0) return;
   // v47: honor Add-on leg SL/TP mode — NONE sends the leg with no broker-side
   // stops at all, relying solely on the basket $ TP/SL/Trail exit above.
   double legSL = (ENH_GridPts_LegSLTPMode == ENH_GRID_LEGSLTP_NONE) ? 0.0 : firstSL;
   double legTP = (ENH_GridPts_LegSLTPMode == ENH_GRID_LEGSLTP_NONE) ? 0.0 : firstTP;
   if(ENH_GridPts_EntryMode == ENH_GRID_ENTRY_PENDING)
   {
      // One resting pending order per unfilled layer at a time — don't stack
      // duplicates while the existing one is still working.
      if(ENH_Grid_CountOwnPending(magic) > 0) return;
      ENH_Grid_SendPendingOrder(entryType, lots, target, ENH_GridPts_PendingOffsetPips, legSL, legTP);
      return;
   }
   // MARKET and BAR_OPEN modes both fire a market order once the level is
   // reached — the only difference between them is the timing gate above.
   bool hit = (entryType == POSITION_TYPE_BUY) ? (ENH_Grid_Ask() <= target) : (ENH_Grid_Bid() >= target);
   if(!hit) return;
   ENH_Grid_SendOrder(entryType, lots, legSL, legTP);
}

#ifdef PORTFOLIO_SIZE
double g_enh_gridAtrPrevStep[PORTFOLIO_SIZE];
#endif

double ENH_GridATR_BaseStep()
{
   double atr = ENH_ATR_Get(0, ENH_GridATR_Period);
   if(atr <= 0.0) return 0.0;
   double raw = ENH_GridATR_StepMult * atr;
#ifdef PORTFOLIO_SIZE
   double prev = (g_activeStrategyIndex >= 0 && g_activeStrategyIndex < PORTFOLIO_SIZE) ? g_enh_gridAtrPrevStep[g_activeStrategyIndex] : 0.0;
   double step = (prev > 0.0) ? (ENH_GridATR_StepEMA_Alpha * raw + (1.0 - ENH_GridATR_StepEMA_Alpha) * prev) : raw;
   if(g_activeStrategyIndex >= 0 && g_activeStrategyIndex < PORTFOLIO_SIZE) g_enh_gridAtrPrevStep[g_activeStrategyIndex] = step;
#else
   double step = raw;
#endif
   if(step < _Point) step = _Point;
   return step;
}

void ENH_GridATR_OnTick()
{
   if(!ENH_GridATR_Enable) return;
   if(!ENH_Grid_RuntimeAllowed(ENH_GridATR_PairClosing)) return;
   long magic = ENH_GetCurrentMagic();
   // v39: pending-mode housekeeping runs every tick regardless of basket state,
   // so stale resting orders get cleaned up even while no position is open yet.
   if(ENH_GridATR_EntryMode == ENH_GRID_ENTRY_PENDING)
   {
      ENH_Grid_CancelExpiredPending(magic, (int)ENH_GridATR_PendingExpiryMode, ENH_GridATR_PendingExpiryBars, ENH_GridATR_PendingExpiryMin);
      ENH_Grid_SyncPendingLines(magic); // v41: keep manual chart lines in sync with live pending orders
   }
   int entryType; double firstPrice, firstSL, firstTP, lastPrice, lastProfit, totalProfit; datetime lastTime;
   int count = ENH_Grid_LoadState(magic, entryType, firstPrice, firstSL, firstTP, lastPrice, lastTime, lastProfit, totalProfit);
   if(ENH_Grid_CheckBasketExit(magic, count, totalProfit, ENH_GridATR_TakeProfitCcy, ENH_GridATR_StopLossCcy, ENH_GridATR_SLPctEquity, ENH_GridATR_TrailArmCcy, ENH_GridATR_TrailStepCcy, ENH_GridATR_TPSLScopePortfolio, ENH_GridATR_RR_Mode, ENH_GridATR_RR_Ratio)) return;
   {
      bool __basketDDPaused = false;
      if(ENH_Grid_BasketDDCheck(magic, count, totalProfit, ENH_GridATR_BasketDD_Enable, ENH_GridATR_BasketDD_Pct, ENH_GridATR_BasketDD_Action, ENH_GridATR_BasketDD_CooldownMode, ENH_GridATR_BasketDD_CooldownHrs, ENH_GridATR_BasketDD_CooldownBars, ENH_GridATR_TPSLScopePortfolio, __basketDDPaused)) return;
      if(__basketDDPaused) return;
   }
   if(count <= 0) return;
   if(count >= ENH_GridATR_MaxPositions) return;
   if(ENH_Grid_PortfolioMaxTotalPositions > 0 && ENH_Grid_PortfolioOpenPositions() + 1 > ENH_Grid_PortfolioMaxTotalPositions) return;
   if(ENH_GridATR_MinTimeIntervalH > 0 && TimeCurrent() < lastTime + (datetime)(ENH_GridATR_MinTimeIntervalH * 3600)) return;
   #ifdef PORTFOLIO_SIZE
   if(ENH_Grid_MaxConcurrentLosingBaskets > 0 && ENH_Grid_CountLosingBaskets() >= ENH_Grid_MaxConcurrentLosingBaskets) return;
   #endif
   // v39: BAR_OPEN mode defers add-on evaluation to the first tick of a new bar,
   // matching the cadence of SELNOTO Pro's own bar-based strategy entries.
   if(ENH_GridATR_EntryMode == ENH_GRID_ENTRY_BAR_OPEN && !ENH_TickCache_newBar) return;
   double step = ENH_GridATR_BaseStep();
   if(step <= 0.0) return;
   double incr = ENH_GridATR_DistanceIncrement * step;
   // v39: STRICT layer mode — same gap-detection logic as the Points card, but
   // measured in ATR-scaled distance units (step) rather than raw pips.
   if(ENH_GridATR_LayerMode == ENH_GRID_LAYER_STRICT &&
      !ENH_Grid_StrictLayerOK(firstPrice, lastPrice, entryType, step, incr, ENH_GridATR_DistanceScale, (int)ENH_GridATR_DistanceSizing, count, (ENH_GridATR_EntryMode == ENH_GRID_ENTRY_PENDING)))
      return;
   double dist = ENH_Grid_AccDistance(step, incr, ENH_GridATR_DistanceScale, (int)ENH_GridATR_DistanceSizing, count);
   double target = NormalizeDouble(firstPrice + ((entryType == POSITION_TYPE_BUY) ? -dist : dist), _Digits);
   double lots = ENH_Grid_NextLots(ENH_Grid_BaseLots(ENH_GridATR_InitialLotOverride), ENH_GridATR_VolumeIncrement, ENH_GridATR_VolumeScale, (int)ENH_GridATR_VolumeSizing, count);
   if(ENH_GridATR_MaxLotPerLeg > 0.0 && lots > ENH_GridATR_MaxLotPerLeg) lots = ENH_GridATR_MaxLotPerLeg;
   if(ENH_Grid_MaxSymbolExposureLots > 0.0)
   {
      double __expLong = 0.0, __expShort = 0.0;
      ENH_Grid_SymbolExposureLots(__expLong, __expShort);
      double __sameSideExposure = (entryType == POSITION_TYPE_BUY) ? __expLong : __expShort;
      double __exposureHeadroom = ENH_Grid_MaxSymbolExposureLots - __sameSideExposure;
      if(__exposureHeadroom <= 0.0) return; // another strategy already has this side of the symbol at/over the cap
      if(lots > __exposureHeadroom) lots = __exposureHeadroom;
   }
   if(lots <= 0.0) return;
   // v47: honor Add-on leg SL/TP mode — NONE sends the leg with no broker-side
   // stops at all, relying solely on the basket $ TP/SL/Trail exit above.
   double legSL = (ENH_GridATR_LegSLTPMode == ENH_GRID_LEGSLTP_NONE) ? 0.0 : firstSL;
   double legTP = (ENH_GridATR_LegSLTPMode == ENH_GRID_LEGSLTP_NONE) ? 0.0 : firstTP;
   if(ENH_GridATR_EntryMode == ENH_GRID_ENTRY_PENDING)
   {
      if(ENH_Grid_CountOwnPending(magic) > 0) return;
      ENH_Grid_SendPendingOrder(entryType, lots, target, ENH_GridATR_PendingOffsetPips, legSL, legTP);
      return;
   }
   bool hit = (entryType == POSITION_TYPE_BUY) ? (ENH_Grid_Ask() <= target) : (ENH_Grid_Bid() >= target);
   if(!hit) return;
   ENH_Grid_SendOrder(entryType, lots, legSL, legTP);
}

void ENH_Grid_OnTick()
{
   if(ENH_GridPts_Enable) ENH_GridPts_OnTick();
   if(ENH_GridATR_Enable) ENH_GridATR_OnTick();
}
""");
        // Counts open positions carrying the magic across every symbol, not only the chart symbol;
        // PositionGetTicket selects each position so that PositionGetInteger reads that one.
        sb.AppendLine("int ENH_CountPositionsByMagic(long magic){ int c=0; for(int i=0;i<PositionsTotal();i++){ ulong tk=PositionGetTicket(i); if(tk>0 && (long)PositionGetInteger(POSITION_MAGIC)==magic) c++; } return c; }\n");
        // Returns true when entries are allowed: always when the cap is off, otherwise only while
        // fewer than ENH_PerStratCap_Max positions carry the magic, so a maximum of 3 with 3 open
        // returns false.
        sb.AppendLine("bool ENH_PerStratCap_Check(long magic){ if(!ENH_PerStratCap_Enable) return true; return ENH_CountPositionsByMagic(magic) < ENH_PerStratCap_Max; }\n");
        // The returned string holds the whole fragment; nothing is cached between calls, so each
        // call rebuilds it from the options given.
        return sb.ToString();
    }
}
