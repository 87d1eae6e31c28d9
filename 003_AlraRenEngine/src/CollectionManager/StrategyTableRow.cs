namespace AlraRen.Engine.CollectionManager
{
    /// <summary>
    /// Strateji tablo satırı.
    /// <param name="Index">
    /// Satır sıra no'su.
    /// </param>
    /// <param name="Family">
    /// Sonuçların karakteristik indikatörleri.
    /// </param>
    /// <param name="Balance">
    /// Ham bakiye formatlanmış.
    /// </param>
    /// <param name="SQN">
    /// Ham SQN formatlanmış.
    /// </param>
    /// <param name="Sharpe">
    /// Ham Sharpe formatlanmış.
    /// </param>
    /// <param name="ProfitFactor">
    /// Ham profit factor formatlanmış.
    /// </param>
    /// <param name="MaxDrawdown">
    /// Ham düşüş formatlanmış.
    /// </param>
    /// <param name="AnnualizedProfit">
    /// Ham yıllıklandırılmış kar formatlanmış.
    /// </param>
    /// <param name="CriteriaPassed">
    /// Kriterler sağlandı mı?
    /// </param>
    /// </summary>
    /// <summary>
    /// Initializes a new instance of the <see cref="StrategyTableRow"/> class.
    /// </summary>
    /// <param name="Index">
    /// Satır sıra no'su.
    /// </param>
    /// <param name="Family">
    /// Sonuçların karakteristik indikatörleri.
    /// </param>
    /// <param name="Balance">
    /// Ham bakiye formatlanmış.
    /// </param>
    /// <param name="SQN">
    /// Ham SQN formatlanmış.
    /// </param>
    /// <param name="Sharpe">
    /// Ham Sharpe formatlanmış.
    /// </param>
    /// <param name="ProfitFactor">
    /// Ham profit factor formatlanmış.
    /// </param>
    /// <param name="MaxDrawdown">
    /// Ham düşüş formatlanmış.
    /// </param>
    /// <param name="AnnualizedProfit">
    /// Ham yıllıklandırılmış kar formatlanmış.
    /// </param>
    /// <param name="CriteriaPassed">
    /// Kriterler sağlandı mı?
    /// </param>
    public sealed record StrategyTableRow(
        int Index,
        string Family,
        string Balance,
        string SQN,
        string Sharpe,
        string ProfitFactor,
        string MaxDrawdown,
        string AnnualizedProfit,
        bool CriteriaPassed);
}
