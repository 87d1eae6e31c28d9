namespace AlraRen.Engine.EaEnhancement;


/// <summary>
/// Master feature switches and parameters for the emitted strategy EA's
/// bolt-on portfolio features (Grid Points / Grid ATR / per-strategy
/// position cap). GridPointsEnabled and GridAtrEnabled are separate
/// booleans so one Grid flavour can ship without the other.
/// </summary>
public sealed record PortfolioAdvancedEnhancementOptions
{
    /// <summary>Grid Points feature master switch. Default FALSE.</summary>
    public bool GridPointsEnabled { get; init; }

    /// <summary>Per-job default-ON for the Grid Points block. Default FALSE.</summary>
    public bool GridPointsDefOn { get; init; }

    /// <summary>Initial distance measured in Points. Default 100.</summary>
    public double GridPointsDistancePips { get; init; } = 100d;

    /// <summary>Grid distance sizing mode (Fixed / Scale / Base Compound /
    /// Compound). Default "Scale".</summary>
    public string GridPointsDistanceSizing { get; init; } = "Scale";

    /// <summary>Grid distance increment step. Default 50 Points.</summary>
    public double GridPointsDistanceIncrement { get; init; } = 50d;

    /// <summary>Grid distance multiplier. Default 1.5.</summary>
    public double GridPointsDistanceScale { get; init; } = 1.5;

    /// <summary>Grid volume sizing mode (Fixed / Scale / Base Compound /
    /// Compound). Default "Scale".</summary>
    public string GridPointsVolumeSizing { get; init; } = "Scale";

    /// <summary>Grid volume increment step. Default 0.01 Lots.</summary>
    public double GridPointsVolumeIncrement { get; init; } = 0.01;

    /// <summary>Grid volume multiplier. Default 1.5.</summary>
    public double GridPointsVolumeScale { get; init; } = 1.5;

    /// <summary>Initial lot override. Default 0 = disabled.</summary>
    public double GridPointsInitialLotOverride { get; init; }

    /// <summary>Max number of orders and positions opened in the grid.
    /// Default 10.</summary>
    public int GridPointsMaxPositions { get; init; } = 10;

    /// <summary>Minimum time (hours) between consecutive opens. Default 0.</summary>
    public double GridPointsMinIntervalHours { get; init; }

    /// <summary>Pair closing master. Default TRUE.</summary>
    public bool GridPointsPairClosing { get; init; } = true;

    /// <summary>Grid basket take profit in currency. Default 20.</summary>
    public double GridPointsTpCurrency { get; init; } = 20d;

    /// <summary>Grid basket stop loss in currency. Default 0 = off.</summary>
    public double GridPointsSlCurrency { get; init; }

    /// <summary>Grid basket stop loss as % of equity. Default 0 = off.</summary>
    public double GridPointsSlPctEquity { get; init; }

    /// <summary>Trail arm in currency. Default 0 = off.</summary>
    public double GridPointsTrailArmCurrency { get; init; }

    /// <summary>Trail step in currency. Default 0 = off.</summary>
    public double GridPointsTrailStepCurrency { get; init; }

    /// <summary>Bind Grid Points position counting to the portfolio scope.
    /// Default FALSE.</summary>
    public bool GridPointsPortfolioScope { get; init; }

    /// <summary>Per-leg stop-loss/take-profit resolution mode. Default 0.</summary>
    public int GridPointsLegSltpMode { get; init; }

    /// <summary>Max lots for new positions per leg. Default 0 = no cap.</summary>
    public double GridPointsMaxLotPerLeg { get; init; }

    /// <summary>Trailstep warning. Default TRUE.</summary>
    public bool GridPointsTrailStepWarn { get; init; } = true;

    /// <summary>Grid buy/sell layer selection. Default 0.</summary>
    public int GridPointsLayerMode { get; init; }

    /// <summary>Grid entry/re-entry method (0=Market, 1=Halfway, 2=ATR,
    /// 3=Manual). Default 0.</summary>
    public int GridPointsEntryMode { get; init; }

    /// <summary>Pending order offset (pips) for non-market entry modes.
    /// Default 0.</summary>
    public double GridPointsPendingOffsetPips { get; init; }

    /// <summary>Pending order expiry mode (0=None, 1=Bars, 2=Minutes).
    /// Default 0.</summary>
    public int GridPointsPendingExpiryMode { get; init; }

    /// <summary>Pending order expiry in bars. Default 0.</summary>
    public int GridPointsPendingExpiryBars { get; init; }

    /// <summary>Pending order expiry in minutes. Default 0.</summary>
    public int GridPointsPendingExpiryMinutes { get; init; }

    /// <summary>Grid portfolio max total positions. Default 30.</summary>
    public int GridPointsPortfolioMaxTotalPositions { get; init; } = 30;

    /// <summary>Max concurrent losing baskets (0 = unlimited).</summary>
    public int GridPointsMaxConcurrentLosingBaskets { get; init; }

    /// <summary>Max total lots per symbol for this strategy (0 = unlimited).</summary>
    public double GridPointsMaxSymbolExposureLots { get; init; }

    /// <summary>Grid basket drawdown kill enable. Default FALSE.</summary>
    public bool GridPointsBasketDdEnable { get; init; }

    /// <summary>Grid basket drawdown kill threshold % equity. Default 15.</summary>
    public double GridPointsBasketDdPct { get; init; } = 15d;

    /// <summary>Grid basket drawdown kill action (0=ALERT, 1=ATTACH-SELNOTO,
    /// 2=HYBRID). Default 2.</summary>
    public int GridPointsBasketDdAction { get; init; } = 2;

    /// <summary>Grid basket drawdown kill cooldown mode (0=Hours, 1=Bars).
    /// Default 0.</summary>
    public int GridPointsBasketDdCooldownMode { get; init; }

    /// <summary>Grid basket drawdown kill cooldown in hours. Default 12.</summary>
    public double GridPointsBasketDdCooldownHours { get; init; } = 12d;

    /// <summary>Grid basket drawdown kill cooldown in bars. Default 20.</summary>
    public int GridPointsBasketDdCooldownBars { get; init; } = 20;

    /// <summary>Grid RR mode (0 = Fixed TP). Default 0.</summary>
    public int GridPointsRrMode { get; init; }

    /// <summary>Grid RR ratio. Default 1.5.</summary>
    public double GridPointsRrRatio { get; init; } = 1.5;

    /// <summary>Grid ATR feature master switch. Default FALSE.</summary>
    public bool GridAtrEnabled { get; init; }

    /// <summary>Per-job default-ON for the Grid ATR block. Default FALSE.</summary>
    public bool GridAtrDefOn { get; init; }

    /// <summary>Grid ATR period. Default 14.</summary>
    public int GridAtrPeriod { get; init; } = 14;

    /// <summary>Grid ATR step multiplier. Default 1.</summary>
    public double GridAtrStepMultiplier { get; init; } = 1d;

    /// <summary>Grid ATR step EMA alpha. Default 0.2.</summary>
    public double GridAtrStepEmaAlpha { get; init; } = 0.2;

    /// <summary>Grid ATR distance sizing mode (Fixed / Scale / Base Compound /
    /// Compound). Default "Scale".</summary>
    public string GridAtrDistanceSizing { get; init; } = "Scale";

    /// <summary>Grid ATR distance increment step. Default 0.</summary>
    public double GridAtrDistanceIncrement { get; init; }

    /// <summary>Grid ATR distance multiplier. Default 1.5.</summary>
    public double GridAtrDistanceScale { get; init; } = 1.5;

    /// <summary>Grid ATR volume sizing mode (Fixed / Scale / Base Compound /
    /// Compound). Default "Scale".</summary>
    public string GridAtrVolumeSizing { get; init; } = "Scale";

    /// <summary>Grid ATR volume increment step. Default 0.01 lot.</summary>
    public double GridAtrVolumeIncrement { get; init; } = 0.01;

    /// <summary>Grid ATR volume multiplier. Default 1.5.</summary>
    public double GridAtrVolumeScale { get; init; } = 1.5;

    /// <summary>Initial lot override. Default 0 = disabled.</summary>
    public double GridAtrInitialLotOverride { get; init; }

    /// <summary>Max positions for Grid ATR. Default 10.</summary>
    public int GridAtrMaxPositions { get; init; } = 10;

    /// <summary>Minimum time (hours) between consecutive Grid ATR opens.
    /// Default 0.</summary>
    public double GridAtrMinIntervalHours { get; init; }

    /// <summary>Grid ATR pair closing master. Default TRUE.</summary>
    public bool GridAtrPairClosing { get; init; } = true;

    /// <summary>Grid ATR basket take profit in currency. Default 20.</summary>
    public double GridAtrTpCurrency { get; init; } = 20d;

    /// <summary>Grid ATR basket stop loss in currency. Default 0 = off.</summary>
    public double GridAtrSlCurrency { get; init; }

    /// <summary>Grid ATR basket stop loss as % of equity. Default 0 = off.</summary>
    public double GridAtrSlPctEquity { get; init; }

    /// <summary>Grid ATR trail arm in currency. Default 0 = off.</summary>
    public double GridAtrTrailArmCurrency { get; init; }

    /// <summary>Grid ATR trail step in currency. Default 0 = off.</summary>
    public double GridAtrTrailStepCurrency { get; init; }

    /// <summary>Bind Grid ATR position counting to the portfolio scope.
    /// Default FALSE.</summary>
    public bool GridAtrPortfolioScope { get; init; }

    /// <summary>Per-leg stop-loss/take-profit resolution mode. Default 0.</summary>
    public int GridAtrLegSltpMode { get; init; }

    /// <summary>Max lots for new positions per leg. Default 0 = no cap.</summary>
    public double GridAtrMaxLotPerLeg { get; init; }

    /// <summary>Trailstep warning. Default TRUE.</summary>
    public bool GridAtrTrailStepWarn { get; init; } = true;

    /// <summary>Grid ATR buy/sell layer selection. Default 0.</summary>
    public int GridAtrLayerMode { get; init; }

    /// <summary>Grid ATR entry/re-entry method (0=Market, 1=Halfway, 2=ATR,
    /// 3=Manual). Default 0.</summary>
    public int GridAtrEntryMode { get; init; }

    /// <summary>Pending order offset (pips) for non-market entry modes.
    /// Default 0.</summary>
    public double GridAtrPendingOffsetPips { get; init; }

    /// <summary>Pending order expiry mode (0=None, 1=Bars, 2=Minutes).
    /// Default 0.</summary>
    public int GridAtrPendingExpiryMode { get; init; }

    /// <summary>Pending order expiry in bars. Default 0.</summary>
    public int GridAtrPendingExpiryBars { get; init; }

    /// <summary>Pending order expiry in minutes. Default 0.</summary>
    public int GridAtrPendingExpiryMinutes { get; init; }

    /// <summary>Grid ATR portfolio max total positions. Default 30.</summary>
    public int GridAtrPortfolioMaxTotalPositions { get; init; } = 30;

    /// <summary>Max concurrent losing baskets (0 = unlimited).</summary>
    public int GridAtrMaxConcurrentLosingBaskets { get; init; }

    /// <summary>Max total lots per symbol for this strategy (0 = unlimited).</summary>
    public double GridAtrMaxSymbolExposureLots { get; init; }

    /// <summary>Grid ATR basket drawdown kill enable. Default FALSE.</summary>
    public bool GridAtrBasketDdEnable { get; init; }

    /// <summary>Grid ATR basket drawdown kill threshold % equity. Default 15.</summary>
    public double GridAtrBasketDdPct { get; init; } = 15d;

    /// <summary>Grid ATR basket drawdown kill action (0=ALERT, 1=ATTACH-SELNOTO,
    /// 2=HYBRID). Default 2.</summary>
    public int GridAtrBasketDdAction { get; init; } = 2;

    /// <summary>Grid ATR basket drawdown kill cooldown mode (0=Hours, 1=Bars).
    /// Default 0.</summary>
    public int GridAtrBasketDdCooldownMode { get; init; }

    /// <summary>Grid ATR basket drawdown kill cooldown in hours. Default 12.</summary>
    public double GridAtrBasketDdCooldownHours { get; init; } = 12d;

    /// <summary>Grid ATR basket drawdown kill cooldown in bars. Default 20.</summary>
    public int GridAtrBasketDdCooldownBars { get; init; } = 20;

    /// <summary>Grid ATR RR mode (0 = Fixed TP). Default 0.</summary>
    public int GridAtrRrMode { get; init; }

    /// <summary>Grid ATR RR ratio. Default 1.5.</summary>
    public double GridAtrRrRatio { get; init; } = 1.5;

    /// <summary>Per-strategy position cap master switch. Default FALSE.</summary>
    public bool PerStrategyPositionCapEnabled { get; init; }

    /// <summary>Per-job default-ON for the per-strategy position cap.
    /// Default FALSE.</summary>
    public bool PerStrategyPositionCapDefOn { get; init; }

    /// <summary>Per-strategy position cap. Default 3.</summary>
    public int PerStrategyMaxPositions { get; init; } = 3;
}
