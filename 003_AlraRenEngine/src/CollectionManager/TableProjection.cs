using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace AlraRen.Engine.CollectionManager
{
    /// <summary>
    /// Tablo projeksiyon modeli.
    /// <param name="Strategies">
    /// Stratejilerin JSON nesnesi.
    /// </param>
    /// <param name="Count">
    /// Toplam strateji satır sayısı.
    /// </param>
    /// </summary>
    /// <summary>
    /// Initializes a new instance of the <see cref="TableProjection"/> class.
    /// </summary>
    /// <param name="Strategies">
    /// Stratejilerin JSON nesnesi.
    /// </param>
    /// <param name="Count">
    /// Toplam strateji satır sayısı.
    /// </param>
    public sealed record TableProjection(
        IReadOnlyList<JsonObject> Strategies,
        int Count);
}
