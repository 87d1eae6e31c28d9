/*
 * Gathers UI-facing helpers for EA enhancement: tab and pane naming, status text, field copying,
 * JSON save and load, and lot-sizing exclusion. The main path is WrapGenerate, which rejects
 * conflicting money-management and grid choices, inserts a block into MQL5 source through
 * Replacer, passes the result to Mql5TradeSafetyPatcher.Patch, and reports whether the text
 * changed. The class keeps no state between calls.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AlraRen.Engine.EaEnhancement;

/// <summary>Platform-neutral shared EA enhancement and protection surface.</summary>
public sealed class SharedEnhancementService
{
    /// <summary>
    /// Returns empty for null or blank input. "protection" in any case maps to lowercase; any other
    /// tab is trimmed and only has its first letter upper-cased, so " hedge " becomes "Hedge".
    /// </summary>
    public string SwitchTab(string tab)
    {
        if (string.IsNullOrWhiteSpace(tab)) return string.Empty;
        tab = tab.Trim();
        return string.Equals(tab, "protection", StringComparison.OrdinalIgnoreCase)
            ? "protection"
            : char.ToUpperInvariant(tab[0]) + tab[1..];
    }

    public (string FileName, string Content) TriggerDownload(string content, string filename) =>
        (filename, content);

    public string SetStatus(string message, string type = "") =>
        string.IsNullOrWhiteSpace(type) ? message : "[" + type + "] " + message;

    public Dictionary<string, object?> CollectFields(IReadOnlyDictionary<string, object?> fields) =>
        new(fields, StringComparer.Ordinal);

    public void ApplyFields(IDictionary<string, object?> target, IReadOnlyDictionary<string, object?> fields)
    {
        foreach (var item in fields) target[item.Key] = item.Value;
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces; an unknown pane comes back trimmed with its
    /// own casing, and null gives empty.
    /// </summary>
    public string PaneTitle(string pane) => (pane ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "hedge" => "Hedge Converter",
        "portfolio" => "Portfolio Merge",
        "mm" => "Money Management",
        "dashboard" => "Dashboard",
        "protection" => "EA Protection",
        _ => pane?.Trim() ?? string.Empty
    };

    public string DownloadJson(object value)
    {
        return JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true });
    }

    public string Save(object value) => JsonSerializer.Serialize(value, new JsonSerializerOptions());

    public string TriggerLoad(string json) => json;

    /// <summary>Parses the given JSON text; returns null when it is not valid JSON.</summary>
    public JsonDocument? LoadFromInput(string json)
    {
        try { return JsonDocument.Parse(json); }
        catch { return null; }
    }

    /// <summary>
    /// Builds a name-keyed map of the money-management UI wiring: each collapse tuple names a
    /// panel, its header and its enable control. The exclusion ids match those in
    /// BindLotSizingExclusion, and caller state is attached only when given.
    /// </summary>
    public IReadOnlyDictionary<string, object?> WireMmUi(IReadOnlyDictionary<string, object?>? state = null)
    {
        var map = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["collapsePanels"] = new[] { ("mmPanel", "mmHeader", "mmEnable"), ("enhPanel", "enhHeader", "enhEnable") },
            ["lotSizingExclusionIds"] = new[] { "mmEnable", "enhGridPoints", "enhGridATR" },
            ["mmTabs"] = new[] { "mm-tab" }
        };
        if (state is not null) map["state"] = state;
        return map;
    }

    /// <summary>Inserts the implementation block before the strategy manager marker (portfolio) or before OnInit().</summary>
    public string Replacer(string code, string target, string implBlock)
    {
        code ??= string.Empty;
        target ??= string.Empty;
        implBlock ??= string.Empty;

        if (string.Equals(target, "portfolio", StringComparison.OrdinalIgnoreCase))
        {
            // For portfolio targets the block goes before every occurrence of the dispatcher
            // marker; without the marker, it goes before each OnInit signature that starts a line.
            if (code.Contains("//=== STRATEGY MANAGER (dispatcher) ==========================================", StringComparison.Ordinal))
                code = code.Replace("//=== STRATEGY MANAGER (dispatcher) ==========================================", implBlock + "//=== STRATEGY MANAGER (dispatcher) ==========================================", StringComparison.Ordinal);
            else
                code = code.Replace("\nint OnInit()", "\n" + implBlock + "\nint OnInit()", StringComparison.Ordinal);
        }
        else
        {
            // Matches OnInit at a line start followed by its opening brace, which may sit on the
            // next line. Only the first match is rewritten, and $1 puts the matched signature back
            // after the block; with no match, every plain "int OnInit()" gets the block prepended.
            var hook = new Regex(@"\n(int OnInit\(\)\s*\n?\s*\{)");
            if (hook.IsMatch(code))
                code = hook.Replace(code, "\n" + implBlock + "\n$1", 1);
            else
                code = code.Replace("int OnInit()", implBlock + "\nint OnInit()", StringComparison.Ordinal);
        }

        return code;
    }

    /// <summary>Deterministic one-active normalization for mutually exclusive lot-sizing choices.</summary>
    public IReadOnlyDictionary<string, bool> BindLotSizingExclusion(IReadOnlyDictionary<string, bool> states)
    {
        var result = new Dictionary<string, bool>(states, StringComparer.Ordinal);
        var ids = new[] { "mmEnable", "enhGridPoints", "enhGridATR" };
        // Active ids follow the fixed priority mmEnable, enhGridPoints, enhGridATR, so if grid
        // points and grid ATR are both true, grid ATR is cleared. Ids absent from the input are
        // never added.
        var active = ids.Where(id => result.TryGetValue(id, out var value) && value).ToArray();
        if (active.Length > 1)
        {
            var keep = active[0];
            foreach (var id in ids)
                if (!string.Equals(id, keep, StringComparison.Ordinal) && result.ContainsKey(id)) result[id] = false;
        }
        return result;
    }

    public EnhancementResult WrapGenerate(
        string code,
        string target,
        string implBlock,
        bool mmEnabled,
        bool gridPointsEnabled,
        bool gridAtrEnabled)
    {
        // Both checks run before any editing, so conflicting selections throw and no result is
        // produced.
        if (gridPointsEnabled && gridAtrEnabled)
            throw new InvalidOperationException("Mutually exclusive grid cards selected");
        if (mmEnabled && (gridPointsEnabled || gridAtrEnabled))
            throw new InvalidOperationException("Mutually exclusive money-management sources selected");

        var source = code ?? string.Empty;
        var replaced = Replacer(source, target ?? string.Empty, implBlock ?? string.Empty);
        var hardened = Mql5TradeSafetyPatcher.Patch(replaced);
        // Compares the final text with the original input, so a change from either the insertion
        // step or the patch step counts.
        var changed = !string.Equals(hardened, source, StringComparison.Ordinal);
        var changes = new List<EnhancementChange>
        {
            new(changed ? "added" : "info", changed ? "Generate wrapper compatibility shim applied." : "No lifecycle anchor matched; source left unchanged."),
            new("ok", "Mutual-exclusion checks preserved.")
        };
        return new EnhancementResult(hardened, changes, changed);
    }
}
