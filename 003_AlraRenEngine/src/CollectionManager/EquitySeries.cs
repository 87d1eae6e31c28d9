using System.Collections.Generic;

namespace AlraRen.Engine.CollectionManager
{
    /// <summary>
    /// Özsermaye değeri serisi.
    /// <param name="Index">
    /// Seçili stratejinin tablosal sıra no'su.
    /// </param>
    /// <param name="Values">
    /// Özsermaye değer listesi.
    /// </param>
    /// </summary>
    /// <summary>
    /// Initializes a new instance of the <see cref="EquitySeries"/> class.
    /// </summary>
    /// <param name="Index">
    /// Seçili stratejinin tablosal sıra no'su.
    /// </param>
    /// <param name="Values">
    /// Özsermaye değer listesi.
    /// </param>
    public sealed record EquitySeries(
        int Index,
        IReadOnlyList<double> Values);
}
