using System.Collections.Generic;

namespace AlraRen.Engine.CollectionManager
{
    /// <summary>
    /// Genişletilmiş strateji tablo satırı.
    /// <param name="IsExpanded">
    /// Genişletilmiş mi?
    /// </param>
    /// <param name="Indicators">
    /// Genişletilmiş satırın indikatör listesi.
    /// </param>
    /// </summary>
    /// <summary>
    /// Initializes a new instance of the <see cref="ExpandedStrategyRow"/> class.
    /// </summary>
    /// <param name="IsExpanded">
    /// Genişletilmiş mi?
    /// </param>
    /// <param name="Indicators">
    /// Genişletilmiş satırın indikatör listesi.
    /// </param>
    public sealed record ExpandedStrategyRow(
        bool IsExpanded,
        IReadOnlyList<string> Indicators);
}
