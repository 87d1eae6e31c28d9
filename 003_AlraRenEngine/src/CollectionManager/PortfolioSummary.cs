namespace AlraRen.Engine.CollectionManager
{
    /// <summary>
    /// Portföy özeti modeli.
    /// <param name="AvgSQN">
    /// Ortalama SQN formatlanmış değeri.
    /// </param>
    /// <param name="AvgSharpe">
    /// Ortalama Sharpe formatlanmış değeri.
    /// </param>
    /// <param name="AvgProfitFactor">
    /// Ortalama profit factor formatlanmış değeri.
    /// </param>
    /// <param name="AvgMaxDrawdown">
    /// Ortalama düşüş formatlanmış değeri.
    /// </param>
    /// <param name="TotalAnnualizedProfit">
    /// Toplam yıllıklandırılmış kar formatlanmış değeri.
    /// </param>
    /// <param name="TotalBalance">
    /// Toplam bakiye formatlanmış değeri.
    /// </param>
    /// <param name="SQNHistogram">
    /// SQN histogram modeli.
    /// </param>
    /// <param name="DDHistogram">
    /// DD histogram modeli.
    /// </param>
    /// <param name="PFHistogram">
    /// PF histogram modeli.
    /// </param>
    /// </summary>
    /// <summary>
    /// Initializes a new instance of the <see cref="PortfolioSummary"/> class.
    /// </summary>
    /// <param name="AvgSQN">
    /// Ortalama SQN formatlanmış değeri.
    /// </param>
    /// <param name="AvgSharpe">
    /// Ortalama Sharpe formatlanmış değeri.
    /// </param>
    /// <param name="AvgProfitFactor">
    /// Ortalama profit factor formatlanmış değeri.
    /// </param>
    /// <param name="AvgMaxDrawdown">
    /// Ortalama düşüş formatlanmış değeri.
    /// </param>
    /// <param name="TotalAnnualizedProfit">
    /// Toplam yıllıklandırılmış kar formatlanmış değeri.
    /// </param>
    /// <param name="TotalBalance">
    /// Toplam bakiye formatlanmış değeri.
    /// </param>
    /// <param name="SQNHistogram">
    /// SQN histogram modeli.
    /// </param>
    /// <param name="DDHistogram">
    /// DD histogram modeli.
    /// </param>
    /// <param name="PFHistogram">
    /// PF histogram modeli.
    /// </param>
    public sealed record PortfolioSummary(
        string AvgSQN,
        string AvgSharpe,
        string AvgProfitFactor,
        string AvgMaxDrawdown,
        string TotalAnnualizedProfit,
        string TotalBalance,
        HistogramProjection SQNHistogram,
        HistogramProjection DDHistogram,
        HistogramProjection PFHistogram)
    {
        /// <summary>
        /// Single shared instance used when there is nothing to summarise. Every formatted figure
        /// is an em dash rather than a number or an empty string, so a view binding these strings
        /// shows a visible "no value" mark instead of a misleading zero. All three histograms point
        /// at the same HistogramProjection.Empty. Because both records are immutable, that sharing
        /// stays harmless as long as their members keep returning read-only lists and no settable
        /// properties are added.
        /// </summary>
        public static PortfolioSummary Empty { get; } =
            new(
                "—", "—", "—", "—", "—", "—",
                HistogramProjection.Empty,
                HistogramProjection.Empty,
                HistogramProjection.Empty);
    }
}
