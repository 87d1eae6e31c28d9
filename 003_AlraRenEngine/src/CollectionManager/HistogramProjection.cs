using System.Collections.Generic;

namespace AlraRen.Engine.CollectionManager
{
    /// <summary>
    /// Histogram projeksiyon modeli (sürekli değişkenler için).
    /// <param name="Counts">
    /// Bucket sayıları.
    /// </param>
    /// <param name="Min">
    /// Min değeri.
    /// </param>
    /// <param name="Max">
    /// Max değeri.
    /// </param>
    /// </summary>
    /// <summary>
    /// Initializes a new instance of the <see cref="HistogramProjection"/> class.
    /// </summary>
    /// <param name="Counts">
    /// Bucket sayıları.
    /// </param>
    /// <param name="Min">
    /// Min değeri.
    /// </param>
    /// <param name="Max">
    /// Max değeri.
    /// </param>
    public sealed record HistogramProjection(
        IReadOnlyList<int> Counts,
        double Min,
        double Max)
    {
        /// <summary>
        /// Shared placeholder for a metric with no data: no buckets, and Min and Max both zero.
        /// Anything drawing or dividing by Max minus Min must check for an empty Counts list first,
        /// since the range here is zero.
        /// </summary>
        public static HistogramProjection Empty { get; } =
            new([], 0, 0);
    }
}
