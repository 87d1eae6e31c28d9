/*
 * Defines the data shapes the enhancer view model works with: file entries and output records for
 * bulk processing, portfolio entries whose magic number can be edited, and a settings container
 * that holds values per tab as raw JSON elements.
 */
using System.IO.Compression;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlraRen.Engine.EaEnhancement;

namespace AlraRen.App.ViewModels;

public partial class EaEnhancerViewModel : ObservableObject
{
    public sealed record BulkOutputItem(string Name, string Content, string Status);

    public sealed class BulkFileItem(string fullPath, string name, long size) : ObservableObject
    {
        public string RecognitionStatus { get; init; } = string.Empty;
        public string FullPath { get; } = fullPath;
        public string Name { get; } = name;
        public long Size { get; } = size;
        public string? InlineContent { get; init; }
        public bool IsRecognized { get; init; }
        /// <summary>
        /// Size is formatted with group separators for the current culture, so 12345 bytes shows as
        /// "12,345 bytes" in an English locale.
        /// </summary>
        public string Display => $"{Name}  -  {Size:N0} bytes  [{RecognitionStatus}]";
    }

    public sealed partial class PortfolioFileItem : ObservableObject
    {
        /// <summary>
        /// The toolkit generates an AssignedMagic property that raises change notifications; it is
        /// the item's only mutable value, and every new item starts at "10001".
        /// </summary>
        [ObservableProperty]
        private string _assignedMagic = "10001";

        public PortfolioFileItem(string name, string strategyName, string originalMagic, string status, string content, bool wasHedged, bool isRecognized = true)
        {
            Name = name;
            StrategyName = strategyName;
            OriginalMagic = originalMagic;
            Status = status;
            Content = content;
            WasHedged = wasHedged;
            IsRecognized = isRecognized;
        }
        public string Name { get; }
        public string StrategyName { get; }
        public string OriginalMagic { get; }
        public string Status { get; }
        public string Content { get; }
        public bool WasHedged { get; }
        public bool IsRecognized { get; }
        /// <summary>
        /// Derived from WasHedged, so it cannot change after construction.
        /// </summary>
        public string HedgeState => WasHedged ? "Already hedged" : "Auto-hedge on merge";
    }

    public sealed class EaEnhancerConfigFile
    {
        public string Format { get; set; } = "nhs-selnoto-pro-config";

        public int Version { get; set; } = 1;

        public DateTimeOffset SavedAt { get; set; }

        public string Scope { get; set; } = "all";

        /// <summary>
        /// The ordinal comparer makes tab names case-sensitive, so "Main" and "main" are separate
        /// entries.
        /// </summary>
        public Dictionary<string, Dictionary<string, JsonElement>> Tabs { get; set; } =
            new(StringComparer.Ordinal);
    }
}
