/*
 * Backs a collection-manager screen as a mostly stateless service: methods take inputs and return
 * new state records, and the caller owns the file lists, indicator config and strategy lists that
 * some methods change in place. Collection files are JSON arrays of strategy objects, parsed on
 * dedicated worker threads behind a size cap. RunPipelineAsync passes the enabled files'
 * strategies through dedupe, indicator-count filter, sort, family filter, metric threshold,
 * correlation filter and a size cap, and records a funnel count after each stage. Formatting
 * helpers follow JavaScript number and string conversion rules. Results can be exported as .coll
 * JSON, CSV or presets, or cut into numbered splits written one by one or as a single zip.
 */
using System.Buffers;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AlraRen.Engine.Shared;

namespace AlraRen.Engine.CollectionManager;

/// <summary>
/// Keeps no per-call state in fields; every list, dictionary and file collection it changes is
/// passed in by the caller, who owns it.
/// </summary>
public sealed class CollectionManagerService
{
    /// <summary>
    /// Optional store; when it is null, ToggleThemeAsync still flips the theme but saves nothing.
    /// </summary>
    private readonly IConfigPersistence? _configPersistence;
    /// <summary>
    /// Key under which the theme choice is saved, as the value "light" or "dark".
    /// </summary>
    private const string ThemePersistenceKey = "nhs_theme";
    /// <summary>
    /// Passed as maxStackSize to the Thread constructor for both the pipeline worker and the JSON
    /// parse worker; it is the same byte count as MaxCollectionBytes.
    /// </summary>
    private const int WorkerStackSize = 268435456;
    /// <summary>
    /// Upper bound in bytes on a collection file; OpenBoundedCollectionStream rejects larger files
    /// before parsing, and its message shows the bound divided by 1024*1024 as MiB.
    /// </summary>
    private const long MaxCollectionBytes = 268435456L;

    public CollectionManagerService(IConfigPersistence? configPersistence = null)
    {
        _configPersistence = configPersistence;
    }

    /// <summary>
    /// Pure mapping from the light flag to its icon and label; nothing is saved here.
    /// </summary>
    public ThemeUiState UpdateThemeUI(bool isLight)
    {
        return new ThemeUiState(isLight, isLight ? "☀" : "☾", isLight ? "Light" : "Dark");
    }

    /// <summary>
    /// Returns the opposite of isLight. The new value is saved before the chart callback runs, so
    /// if the save throws, the callback never runs and no value is returned. The callback runs only
    /// when chartExists is true.
    /// </summary>
    public async Task<bool> ToggleThemeAsync(
        bool isLight,
        bool chartExists = false,
        Action? refreshChartTheme = null,
        CancellationToken cancellationToken = default)
    {
        var nextLight = !isLight;

        if (_configPersistence is not null)
        {
            await _configPersistence.SaveAsync(ThemePersistenceKey, nextLight ? "light" : "dark", cancellationToken).ConfigureAwait(false);
        }

        if (chartExists)
        {
            refreshChartTheme?.Invoke();
        }

        return nextLight;
    }

    /// <summary>
    /// Takes only the muted text colour and the grid colour from the palette; the chart needs
    /// nothing else.
    /// </summary>
    public ChartThemeState RefreshChartTheme(ThemePalette palette)
    {
        return new ChartThemeState(palette.TextMuted, palette.Grid);
    }

    public ToastMessage Toast(string message, string icon = "✓", int duration = 2800)
    {
        return new ToastMessage(message, icon, duration);
    }

    /// <summary>
    /// The timestamp is taken in UTC when the entry is created, not when it is shown.
    /// </summary>
    public LogEntry Log(string message, string type = "")
    {
        return new LogEntry(message, type, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Returns an empty list that the caller swaps in for its log; no stored log is changed.
    /// </summary>
    public IReadOnlyList<LogEntry> ClearLog()
    {
        return Array.Empty<LogEntry>();
    }

    /// <summary>
    /// Converts the value to text the way JavaScript string conversion would, then HTML-escapes
    /// &amp;, &lt;, &gt; and the double quote. Single quotes are left as they are, so the result
    /// fits double-quoted attributes and element text.
    /// </summary>
    public string Esc(object? value)
    {
        // Numbers use the invariant culture, so Esc(1.5) gives "1.5" on any machine; null gives
        // "null" and double.NaN gives "NaN", as in JavaScript.
        var raw = value switch
        {
            null => "null",
            string text => text,
            bool flag => flag ? "true" : "false",
            double d => double.IsNaN(d) ? "NaN" : double.IsPositiveInfinity(d) ? "Infinity" : double.IsNegativeInfinity(d) ? "-Infinity" : d.ToString("G", CultureInfo.InvariantCulture),
            float f => float.IsNaN(f) ? "NaN" : float.IsPositiveInfinity(f) ? "Infinity" : float.IsNegativeInfinity(f) ? "-Infinity" : f.ToString("G", CultureInfo.InvariantCulture),
            decimal m => m.ToString(CultureInfo.InvariantCulture),
            byte b => b.ToString(CultureInfo.InvariantCulture),
            sbyte sb => sb.ToString(CultureInfo.InvariantCulture),
            short s => s.ToString(CultureInfo.InvariantCulture),
            ushort us => us.ToString(CultureInfo.InvariantCulture),
            int i => i.ToString(CultureInfo.InvariantCulture),
            uint ui => ui.ToString(CultureInfo.InvariantCulture),
            long l => l.ToString(CultureInfo.InvariantCulture),
            ulong ul => ul.ToString(CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty
        };

        // The & must be replaced first. Otherwise the & inside &lt; written by a later step would
        // be turned into &amp;lt;.
        return raw
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);
    }

    /// <summary>
    /// Null and NaN both show as an em dash; other values go through JsToFixed, so Fmt(3.14159)
    /// gives "3.14" and infinity gives "Infinity".
    /// </summary>
    public string Fmt(double? value, int decimals = 2)
    {
        return value is null || double.IsNaN(value.Value) ? "—" : JsToFixed(value.Value, decimals);
    }

    /// <summary>
    /// Values of 1000 or more are shown in thousands with one decimal: 12345 gives "12.3k". Smaller
    /// values are rounded to a whole number, and the test uses the unrounded value, so 999.6 gives
    /// "1000" with no suffix. Negative values always take the whole-number branch: -5000 gives
    /// "-5000".
    /// </summary>
    public string FmtK(double? value)
    {
        if (value is null || double.IsNaN(value.Value))
        {
            return "—";
        }

        return value.Value >= 1000d
            ? JsToFixed(value.Value / 1000d, 1) + "k"
            : JsToFixed(value.Value, 0);
    }

    /// <summary>
    /// Adds a millions tier on top of FmtK's rules: 2500000 gives "2.50M". Just under the tier,
    /// 999999 becomes 999.999 thousand and rounds to "1000.0k".
    /// </summary>
    public string FmtKFull(double? value)
    {
        if (value is null || double.IsNaN(value.Value))
        {
            return "—";
        }

        if (value.Value >= 1_000_000d)
        {
            return JsToFixed(value.Value / 1_000_000d, 2) + "M";
        }

        return value.Value >= 1000d
            ? JsToFixed(value.Value / 1000d, 1) + "k"
            : JsToFixed(value.Value, 0);
    }

    /// <summary>
    /// Copies Number.prototype.toFixed. Non-finite values are spelled out, and a decimals value
    /// outside 0 to 100 throws. Magnitudes of 1e21 or more fall back to general notation, as
    /// toFixed does. Anything else is rounded and printed with exactly that many digits after the
    /// point.
    /// </summary>
    private static string JsToFixed(double value, int decimals)
    {
        if (double.IsNaN(value))
        {
            return "NaN";
        }

        if (double.IsPositiveInfinity(value))
        {
            return "Infinity";
        }

        if (double.IsNegativeInfinity(value))
        {
            return "-Infinity";
        }

        if (decimals < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(decimals));
        }

        // JavaScript Number.prototype.toFixed rejects fractionDigits > 100.
        if (decimals > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(decimals));
        }

        // At this magnitude toFixed stops using fixed notation, so general formatting is used
        // instead of a long run of digits.
        if (Math.Abs(value) >= 1e21)
        {
            return value.ToString("G", CultureInfo.InvariantCulture);
        }

        // Midpoints round away from zero, as toFixed does for exact halves: 2.5 with 0 decimals
        // gives 3 and -2.5 gives -3, not the banker's result of 2.
        var rounded = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        // The F format with the invariant culture always uses a dot and pads with zeros: 3 with 2
        // decimals gives "3.00".
        return rounded.ToString($"F{decimals}", CultureInfo.InvariantCulture);
    }

    public StepState SetStep(int index, string state)
    {
        return new StepState(index, state);
    }

    /// <summary>
    /// Returns eight cleared steps with indexes 0 to 7, the same step indexes that RunPipelineCore
    /// reports progress for.
    /// </summary>
    public IReadOnlyList<StepState> ResetSteps()
    {
        return Enumerable.Range(0, 8).Select(i => SetStep(i, string.Empty)).ToArray();
    }

    public double SetProgress(double percent)
    {
        return percent;
    }

    /// <summary>
    /// Builds a dedupe key from a strategy's slots and their parameters. Each slot becomes compact
    /// JSON holding its lower-cased name, slot type and logical group plus a parameter map. The
    /// slot strings are sorted and joined with "||", so the same slots in another order give the
    /// same key. Parameter values stay raw JSON nodes, so 5 and "5" give different keys.
    /// </summary>
    public string GetParamFingerprint(JsonObject strategy)
    {
        var slots = GetSlots(strategy);
        var mapped = new List<string>(slots.Count);

        foreach (var slot in slots)
        {
            var parameters = new JsonObject();
            // List parameters take "index" first and fall back to "value"; numeric and check
            // parameters use only "value". Keys are caption#paramNumber, so a later parameter with
            // the same caption and number replaces an earlier one in the map.
            PickRawValues(slot?["listParam"], parameters, true);
            PickRawValues(slot?["numParam"], parameters, false);
            PickRawValues(slot?["checkParam"], parameters, false);

            // JsonObject keeps insertion order, so every slot serializes its fields in this same
            // order and equal slots give equal strings.
            var mappedMember = new JsonObject
            {
                ["name"] = GetString(slot, "indicatorName").ToLowerInvariant(),
                ["type"] = GetString(slot, "@slotType").ToLowerInvariant(),
                ["group"] = GetString(slot, "@logicalGroup").ToLowerInvariant(),
                ["params"] = parameters
            };

            mapped.Add(mappedMember.ToJsonString(JsJsonOptions));
        }

        // An ordinal sort keeps the key the same under every culture, which the ordinal HashSet in
        // the dedupe stage needs.
        mapped.Sort(StringComparer.Ordinal);
        return string.Join("||", mapped);
    }

    /// <summary>
    /// Uses the same caption#paramNumber key scheme as the fingerprint, but stores values as
    /// strings through GetString, so 5 and "5" become the same entry.
    /// </summary>
    public JsonObject Pick(JsonNode? raw, bool useIndex)
    {
        var parameters = new JsonObject();
        Pick(raw, parameters, useIndex);
        return parameters;
    }

    /// <summary>
    /// Follows StrategyXml.strategy.slot. A lone slot object is wrapped as a one-element list, and
    /// array items that are not objects are dropped. A missing step or any other node type gives an
    /// empty list.
    /// </summary>
    public IReadOnlyList<JsonObject> GetSlots(JsonObject strategy)
    {
        var raw = strategy["StrategyXml"] as JsonObject;
        var strategyNode = raw?["strategy"] as JsonObject;
        var slot = strategyNode?["slot"];

        return slot switch
        {
            null => Array.Empty<JsonObject>(),
            JsonArray array => array.OfType<JsonObject>().ToArray(),
            JsonObject obj => new[] { obj },
            _ => Array.Empty<JsonObject>()
        };
    }

    /// <summary>
    /// The family key ignores parameters and logical groups. Each non-boilerplate slot becomes
    /// "slottype:indicatorname" in lower case, and these are sorted and joined with "|". A strategy
    /// with an Open/RSI slot and a Close/MACD slot gives "close:macd|open:rsi" whatever the slot
    /// order.
    /// </summary>
    public string GetStrategyFamily(JsonObject strategy)
    {
        var not = GetSlots(strategy)
            .Where(slot => !BoilerplateIndicators.Contains(GetString(slot, "indicatorName")))
            .Select(slot => GetString(slot, "@slotType").ToLowerInvariant() + ":" + GetString(slot, "indicatorName").ToLowerInvariant())
            .ToList();
        not.Sort(StringComparer.Ordinal);
        return string.Join("|", not);
    }

    /// <summary>
    /// Display label built from the first two non-empty, non-boilerplate names in slot order,
    /// keeping their case. Any further names add a count: names A, B, C and D give "A + B +2". With
    /// no names the label is empty.
    /// </summary>
    public string GetShortFamily(JsonObject strategy)
    {
        var names = GetSlots(strategy)
            .Where(slot => !BoilerplateIndicators.Contains(GetString(slot, "indicatorName")))
            .Select(slot => GetString(slot, "indicatorName"))
            .Where(name => name.Length > 0)
            .ToList();

        return string.Join(" + ", names.Take(2)) + (names.Count > 2 ? $" +{names.Count - 2}" : string.Empty);
    }

    /// <summary>
    /// Boilerplate names are not removed here; callers that need them gone filter afterwards.
    /// </summary>
    public IReadOnlyList<string> GetIndicatorNames(JsonObject strategy)
    {
        return GetSlots(strategy)
            .Select(slot => GetString(slot, "indicatorName"))
            .Where(name => name.Length > 0)
            .ToArray();
    }

    /// <summary>
    /// A missing or null metric, an empty string and unparseable text all come out as 0, because
    /// ToJsNumber maps null and empty text to 0 and the NaN case is replaced. Sorting, thresholds
    /// and averages therefore treat missing metrics as zero. Infinities pass through unchanged.
    /// </summary>
    public double MetricValue(JsonObject strategy, string metric)
    {
        var value = ToJsNumber(strategy[metric]);
        return value is null || double.IsNaN(value.Value) ? 0d : value.Value;
    }

    /// <summary>
    /// The source argument names a strategy property that holds an array. Each point may be a bare
    /// number or an object with "Value" or "value", and the capitalised key is tried first. Points
    /// that cannot be converted become NaN instead of being dropped, so the curve keeps one entry
    /// per point.
    /// </summary>
    public IReadOnlyList<double> GetCurve(JsonObject strategy, string source)
    {
        if (strategy[source] is not JsonArray array)
        {
            return Array.Empty<double>();
        }

        var values = new List<double>(array.Count);
        foreach (var point in array)
        {
            if (point is JsonObject obj)
            {
                if (obj.ContainsKey("Value"))
                {
                    values.Add(ToJsNumber(obj["Value"]) ?? double.NaN);
                }
                else if (obj.ContainsKey("value"))
                {
                    values.Add(ToJsNumber(obj["value"]) ?? double.NaN);
                }
                else
                {
                    values.Add(ToJsNumber(point) ?? double.NaN);
                }
            }
            else
            {
                values.Add(ToJsNumber(point) ?? double.NaN);
            }
        }

        return values;
    }

    /// <summary>
    /// Pearson correlation over the first min(a.Count, b.Count) points, computed in one pass of
    /// running sums. Fewer than 10 shared points gives 0, and so does zero variance. A NaN anywhere
    /// in the overlap makes the result NaN. For a = 1..10 and b = 2a the result is 1.
    /// </summary>
    public double Correlation(IReadOnlyList<double> a, IReadOnlyList<double> b)
    {
        var n = Math.Min(a.Count, b.Count);
        if (n < 10)
        {
            return 0d;
        }

        var sumA = 0d;
        var sumB = 0d;
        var sumAB = 0d;
        var sumA2 = 0d;
        var sumB2 = 0d;

        for (var i = 0; i < n; i++)
        {
            sumA += a[i];
            sumB += b[i];
            sumAB += a[i] * b[i];
            sumA2 += a[i] * a[i];
            sumB2 += b[i] * b[i];
        }

        // This numerator is n squared times the covariance, and the square root below carries the
        // same n squared scaling of the two standard deviations, so the factors cancel.
        var numerator = n * sumAB - sumA * sumB;
        var denominator = Math.Sqrt((n * sumA2 - sumA * sumA) * (n * sumB2 - sumB * sumB));
        // A flat curve makes the denominator 0; returning 0 treats it as uncorrelated instead of
        // dividing by zero.
        return denominator == 0d ? 0d : numerator / denominator;
    }

    /// <summary>
    /// Each item carries its position in the list. Its contribution is looked up by FileName with
    /// the comparer of the dictionary passed in, and is null when that name has no entry.
    /// </summary>
    public IReadOnlyList<FileListItemState> RenderFileListPreview(
        IReadOnlyList<SelectedCollectionFile> selectedFiles,
        IReadOnlyDictionary<string, int> contributions)
    {
        return selectedFiles
            .Select((file, index) => new FileListItemState(
                index,
                file.FileName,
                file.SizeBytes,
                file.Enabled,
                contributions.TryGetValue(file.FileName, out var count) ? count : null))
            .ToArray();
    }

    /// <summary>
    /// Remove-then-insert move, so "to" is the item's final index: [A,B,C] moved from 0 to 2 gives
    /// [B,C,A]. Equal indexes return before the bounds check, so they are a no-op even when out of
    /// range.
    /// </summary>
    public void ReorderFile(IList<SelectedCollectionFile> selectedFiles, int from, int to)
    {
        if (from == to)
        {
            return;
        }

        if (from < 0 || from >= selectedFiles.Count || to < 0 || to >= selectedFiles.Count)
        {
            throw new ArgumentOutOfRangeException();
        }

        var item = selectedFiles[from];
        selectedFiles.RemoveAt(from);
        selectedFiles.Insert(to, item);
    }

    /// <summary>
    /// Flips Enabled on the list's own item object and returns the new value; the list order is
    /// unchanged.
    /// </summary>
    public bool ToggleFileEnabled(IList<SelectedCollectionFile> selectedFiles, int index)
    {
        if (index < 0 || index >= selectedFiles.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        selectedFiles[index].Enabled = !selectedFiles[index].Enabled;
        return selectedFiles[index].Enabled;
    }

    public void RemoveFile(IList<SelectedCollectionFile> selectedFiles, int index)
    {
        if (index < 0 || index >= selectedFiles.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        selectedFiles.RemoveAt(index);
    }

    /// <summary>
    /// Keeps incoming names that end in .coll, in any case. An incoming file counts as a duplicate
    /// only when an existing entry has the same name (case-sensitive) and the same size, so a
    /// same-named file of another size is still added. Added files go into selectedFiles at once,
    /// so repeats within one batch are added once. Every added file is forced to Enabled.
    /// </summary>
    public FileAddResult AddFiles(IList<SelectedCollectionFile> selectedFiles, IEnumerable<SelectedCollectionFile> incomingFiles)
    {
        var validFiles = incomingFiles
            .Where(file => Regex.IsMatch(file.FileName, "\\.coll$", RegexOptions.IgnoreCase))
            .ToArray();
        // Counts only files rejected by extension; skipped duplicates are not counted and show
        // only as a lower addedCount.
        var notCollCount = incomingFiles.Count() - validFiles.Length;

        var addedCount = 0;
        foreach (var file in validFiles)
        {
            var isDuplicate = selectedFiles.Any(existing => string.Equals(existing.FileName, file.FileName, StringComparison.Ordinal) && existing.SizeBytes == file.SizeBytes);
            if (isDuplicate)
            {
                continue;
            }

            file.Enabled = true;
            selectedFiles.Add(file);
            addedCount++;
        }

        return new FileAddResult(addedCount, notCollCount, selectedFiles.Count);
    }

    /// <summary>
    /// A fresh default state; the caller replaces its own state with it.
    /// </summary>
    public CollectionManagerState ClearAllFiles()
    {
        return new CollectionManagerState();
    }

    /// <summary>
    /// Parses on a worker thread through LoadJsonAsync. JSON syntax errors are rethrown as
    /// InvalidDataException naming the file, while size-limit and I/O errors pass through
    /// unchanged. The root must be an array. The size comes from FileInfo after parsing, and the
    /// returned file starts enabled.
    /// </summary>
    public async Task<CollectionFile> LoadCollectionFileAsync(string fullPath, CancellationToken cancellationToken = default)
    {
        // Breadcrumbs carry only the file name, never the full path.
        CrashBreadcrumbs.Mark("LoadCollectionFileAsync:start", Path.GetFileName(fullPath));

        JsonNode? json;
        try
        {
            json = await LoadJsonAsync(fullPath, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"Collection file contains invalid JSON: {Path.GetFileName(fullPath)}", ex);
        }

        CrashBreadcrumbs.Mark("LoadCollectionFileAsync:parsed", Path.GetFileName(fullPath));

        if (json is not JsonArray array)
        {
            throw new InvalidDataException($"Collection file root must be a JSON array: {Path.GetFileName(fullPath)}");
        }

        var info = new FileInfo(fullPath);
        CrashBreadcrumbs.Mark("LoadCollectionFileAsync:done", $"{Path.GetFileName(fullPath)} strategies={array.Count}");
        return new CollectionFile(info.Name, info.Length, array, true, Path.GetFullPath(fullPath));
    }

    /// <summary>
    /// Loads the enabled files one after another. A file that fails or whose root is not an array
    /// becomes a warning, and the other files are still loaded. It then adds default config entries
    /// for indicator keys not seen before, which changes the caller's dictionary, and analyses all
    /// loaded strategies. A cancellation raised inside a load is caught like any other error and
    /// recorded as a warning; the check at the top of the next iteration then throws.
    /// </summary>
    public async Task<IndicatorFrequencyAnalysis> PreloadIndicatorAnalysisAsync(
        IEnumerable<SelectedCollectionFile> selectedFiles,
        IDictionary<string, IndicatorConfig> indicatorConfig,
        int globalDefaultMax,
        CancellationToken cancellationToken = default)
    {
        var active = selectedFiles.Where(file => file.Enabled).ToArray();
        var all = new List<JsonObject>();
        var warnings = new List<string>();

        foreach (var file in active)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (await LoadJsonAsync(file.FullPath, cancellationToken).ConfigureAwait(false) is JsonArray array)
                {
                    all.AddRange(array.OfType<JsonObject>());
                }
                else
                {
                    warnings.Add("Skipped — not an array: " + file.FileName);
                }
            }
            catch (Exception ex)
            {
                warnings.Add("Error: " + file.FileName + ": " + ex.Message);
            }
        }

        // Boilerplate names are removed case-insensitively before lowercasing, and the distinct
        // lower-case names become config keys.
        var keys = all
            .SelectMany(GetIndicatorNames)
            .Where(name => !BoilerplateIndicators.Contains(name))
            .Select(name => name.ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        EnsureIndicatorConfig(indicatorConfig, keys, globalDefaultMax);

        // The analysis works on an ordinal-keyed copy, so later edits to the caller's dictionary
        // cannot change it. The keys are already lower case, so ordinal lookup finds them.
        var analysis = AnalyzeIndicatorFrequency(all, new Dictionary<string, IndicatorConfig>(indicatorConfig, StringComparer.Ordinal));
        analysis.LoadedStrategyCount = all.Count;
        analysis.ActiveFileCount = active.Length;
        analysis.Warnings.AddRange(warnings);
        return analysis;
    }

    /// <summary>
    /// Clamps to at least 1, so 0 or -3 both become 1; every default max in this class goes through
    /// here.
    /// </summary>
    public int GetGlobalDefaultMax(int configuredValue)
    {
        return Math.Max(1, configuredValue);
    }

    /// <summary>
    /// Only adds keys that are missing; existing entries, including any the user has edited, are
    /// left untouched.
    /// </summary>
    public void EnsureIndicatorConfig(IDictionary<string, IndicatorConfig> config, IEnumerable<string> keys, int defaultMax)
    {
        var normalizedDefault = GetGlobalDefaultMax(defaultMax);
        foreach (var key in keys)
        {
            if (!config.ContainsKey(key))
            {
                config[key] = new IndicatorConfig(true, normalizedDefault);
            }
        }
    }

    /// <summary>
    /// For each strategy, counts how often each non-boilerplate indicator appears, matching names
    /// without regard to case. Totals are kept per indicator: all appearances, strategies
    /// containing it, and strategies where an included indicator appears more than its MaxCount.
    /// DuplicateFlags[i] marks strategy i as breaking any limit, and its index matches the input
    /// list. With RSI, rsi and MACD in one strategy and a max of 1, rsi counts 2, exceeds the limit
    /// and flags the strategy.
    /// </summary>
    public IndicatorFrequencyAnalysis AnalyzeIndicatorFrequency(
        IReadOnlyList<JsonObject> strategies,
        IReadOnlyDictionary<string, IndicatorConfig> config)
    {
        var counts = new Dictionary<string, IndicatorFrequencyAccumulator>(StringComparer.Ordinal);
        var duplicateFlags = new bool[strategies.Count];

        for (var strategyIndex = 0; strategyIndex < strategies.Count; strategyIndex++)
        {
            var names = GetIndicatorNames(strategies[strategyIndex])
                .Where(name => !BoilerplateIndicators.Contains(name))
                .ToArray();

            var perStrategyCounts = new Dictionary<string, (string Display, int Count)>(StringComparer.Ordinal);
            foreach (var name in names)
            {
                var key = name.ToLowerInvariant();
                perStrategyCounts.TryGetValue(key, out var current);
                // A missing key gives a default tuple with a null Display and Count 0, so the
                // first spelling seen becomes the display name.
                perStrategyCounts[key] = (current.Display ?? name, current.Count + 1);
            }

            var strategyHasDuplicate = false;
            foreach (var pair in perStrategyCounts)
            {
                if (!counts.TryGetValue(pair.Key, out var entry))
                {
                    entry = new IndicatorFrequencyAccumulator(pair.Value.Display);
                    counts[pair.Key] = entry;
                }

                entry.Occurrences += pair.Value.Count;
                entry.Strategies += 1;

                // Indicators without a config entry count as included with a limit of 1, so any
                // repeat flags the strategy.
                var cfg = config.TryGetValue(pair.Key, out var cfgValue) ? cfgValue : new IndicatorConfig(true, 1);
                if (cfg.Included && pair.Value.Count > cfg.MaxCount)
                {
                    entry.DuplicateStrategies += 1;
                    strategyHasDuplicate = true;
                }
            }

            duplicateFlags[strategyIndex] = strategyHasDuplicate;
        }

        // Records are sorted by total occurrences, most first, and ties are broken by key in
        // ordinal order so the output is stable.
        var records = counts
            .Select(pair =>
            {
                var cfg = config.TryGetValue(pair.Key, out var value) ? value : new IndicatorConfig(true, 1);
                return new IndicatorFrequencyRecord(
                    pair.Key,
                    pair.Value.Display,
                    pair.Value.Occurrences,
                    pair.Value.Strategies,
                    pair.Value.DuplicateStrategies,
                    cfg.Included,
                    cfg.MaxCount);
            })
            .OrderByDescending(x => x.Occurrences)
            .ThenBy(x => x.Key, StringComparer.Ordinal)
            .ToArray();

        return new IndicatorFrequencyAnalysis
        {
            Records = records,
            DuplicateFlags = duplicateFlags
        };
    }

    public IReadOnlyList<IndicatorFrequencyRecord> RenderIndicatorFrequency(IndicatorFrequencyAnalysis analysis)
    {
        return analysis.Records;
    }

    /// <summary>
    /// Returns null when nothing has been analysed yet, so callers can tell "no data" apart from an
    /// empty analysis.
    /// </summary>
    public IndicatorFrequencyAnalysis? RefreshIndicatorAnalysis(
        IReadOnlyList<JsonObject>? lastStrategies,
        IReadOnlyDictionary<string, IndicatorConfig> config)
    {
        if (lastStrategies is null || lastStrategies.Count <= 0)
        {
            return null;
        }

        return AnalyzeIndicatorFrequency(lastStrategies, config);
    }

    /// <summary>
    /// Creates a default entry if the key is missing, then replaces it through a record "with" copy
    /// that keeps MaxCount. The config change is kept even when the re-analysis returns null for
    /// lack of strategies.
    /// </summary>
    public IndicatorFrequencyAnalysis? OnIndicatorIncludeChange(
        IDictionary<string, IndicatorConfig> config,
        string key,
        bool included,
        IReadOnlyList<JsonObject>? lastStrategies)
    {
        if (!config.ContainsKey(key))
        {
            config[key] = new IndicatorConfig(true, 1);
        }

        config[key] = config[key] with { Included = included };
        return RefreshIndicatorAnalysis(lastStrategies, new Dictionary<string, IndicatorConfig>(config, StringComparer.Ordinal));
    }

    /// <summary>
    /// Same flow as the include change, with the new limit clamped to at least 1.
    /// </summary>
    public IndicatorFrequencyAnalysis? OnIndicatorMaxChange(
        IDictionary<string, IndicatorConfig> config,
        string key,
        int value,
        IReadOnlyList<JsonObject>? lastStrategies)
    {
        if (!config.ContainsKey(key))
        {
            config[key] = new IndicatorConfig(true, 1);
        }

        config[key] = config[key] with { MaxCount = Math.Max(1, value) };
        return RefreshIndicatorAnalysis(lastStrategies, new Dictionary<string, IndicatorConfig>(config, StringComparer.Ordinal));
    }

    /// <summary>
    /// Overwrites MaxCount on every existing key and keeps each Included flag. The keys are copied
    /// first so the dictionary is not changed while its key collection is being enumerated.
    /// </summary>
    public IndicatorFrequencyAnalysis? ApplyGlobalMaxToAll(
        IDictionary<string, IndicatorConfig> config,
        int value,
        IReadOnlyList<JsonObject>? lastStrategies)
    {
        var normalized = GetGlobalDefaultMax(value);
        foreach (var key in config.Keys.ToArray())
        {
            config[key] = config[key] with { MaxCount = normalized };
        }

        return RefreshIndicatorAnalysis(lastStrategies, new Dictionary<string, IndicatorConfig>(config, StringComparer.Ordinal));
    }

    public IndicatorFrequencyAnalysis? SetAllIncluded(
        IDictionary<string, IndicatorConfig> config,
        bool included,
        IReadOnlyList<JsonObject>? lastStrategies)
    {
        foreach (var key in config.Keys.ToArray())
        {
            config[key] = config[key] with { Included = included };
        }

        return RefreshIndicatorAnalysis(lastStrategies, new Dictionary<string, IndicatorConfig>(config, StringComparer.Ordinal));
    }

    /// <summary>
    /// Resets every existing key to included with the clamped default limit; keys are kept, not
    /// removed.
    /// </summary>
    public IndicatorFrequencyAnalysis? ResetIndicatorConfig(
        IDictionary<string, IndicatorConfig> config,
        int defaultMax,
        IReadOnlyList<JsonObject>? lastStrategies)
    {
        var normalized = GetGlobalDefaultMax(defaultMax);
        foreach (var key in config.Keys.ToArray())
        {
            config[key] = new IndicatorConfig(true, normalized);
        }

        return RefreshIndicatorAnalysis(lastStrategies, new Dictionary<string, IndicatorConfig>(config, StringComparer.Ordinal));
    }

    /// <summary>
    /// Charts the first 20 strategies. Each curve is shifted so it starts at 0, then thinned by
    /// keeping every step-th point, where step is length / 100 with a minimum of 1: 250 points
    /// gives step 2 and 125 points, while 99 points are all kept. A NaN first point turns the whole
    /// shifted curve into NaN. Series numbers start at 1.
    /// </summary>
    public IReadOnlyList<EquitySeries> RenderEquityChart(IReadOnlyList<JsonObject> strategies, string source)
    {
        return strategies.Take(20).Select((strategy, index) =>
        {
            var curve = GetCurve(strategy, source);
            var normalized = curve.Count > 0 ? curve.Select(value => value - curve[0]).ToArray() : Array.Empty<double>();
            var step = Math.Max(1, normalized.Length / 100);
            return new EquitySeries(index + 1, normalized.Where((_, i) => i % step == 0).ToArray());
        }).ToArray();
    }

    /// <summary>
    /// Copies the list so later changes by the caller do not alter the projection.
    /// </summary>
    public TableProjection RenderPreview(IReadOnlyList<JsonObject> strategies)
    {
        return new TableProjection(strategies.ToArray(), strategies.Count);
    }

    /// <summary>
    /// Case-insensitive substring match against the short family label, including any "+N" suffix.
    /// An empty query returns the input list itself, not a copy.
    /// </summary>
    public IReadOnlyList<JsonObject> FilterTable(IReadOnlyList<JsonObject> mergedStrategies, string query)
    {
        if (mergedStrategies.Count == 0)
        {
            return Array.Empty<JsonObject>();
        }

        var q = (query ?? string.Empty).ToLowerInvariant();
        if (string.IsNullOrEmpty(q))
        {
            return mergedStrategies;
        }

        var filtered = mergedStrategies
            .Where(s => GetShortFamily(s).ToLowerInvariant().Contains(q, StringComparison.Ordinal))
            .ToArray();
        return filtered;
    }

    /// <summary>
    /// Sorts only when a column is given, keeps the first "cap" rows and numbers them from 1 after
    /// sorting. Balance and AnnualizedProfit use the k format and the rest use two decimals.
    /// Missing metrics show as "0" or "0.00", not a dash, because MetricValue has already turned
    /// them into 0.
    /// </summary>
    public IReadOnlyList<StrategyTableRow> RenderTablePage(IReadOnlyList<JsonObject> strategies, string? sortColumn = null, bool sortAscending = true, int cap = 200)
    {
        IReadOnlyList<JsonObject> ordered;
        if (sortColumn is not null)
        {
            // Both branches copy into an array, so the caller's list is never reordered.
            var sourceList = strategies.ToArray();
            var sorted = SortTableData(sourceList, sortColumn, sortAscending);
            ordered = sorted;
        }
        else
        {
            var source = strategies.ToArray();
            ordered = source;
        }

        return ordered
            .Take(cap)
            .Select((strategy, index) => new StrategyTableRow(
                index + 1,
                GetShortFamily(strategy),
                FmtK(MetricValue(strategy, "Balance")),
                Fmt(MetricValue(strategy, "SystemQualityNumber"), 2),
                Fmt(MetricValue(strategy, "SharpeRatio"), 2),
                Fmt(MetricValue(strategy, "ProfitFactor"), 2),
                Fmt(MetricValue(strategy, "MaxDrawdownPercent"), 2),
                FmtK(MetricValue(strategy, "AnnualizedProfit")),
                IsCriteriaPassed(strategy)))
            .ToArray();
    }

    /// <summary>
    /// The column "family", in any case, sorts by short label using the current culture. Any other
    /// name sorts numerically through MetricValue. A column no strategy has gives all zeros, and
    /// because LINQ ordering is stable the input order is kept.
    /// </summary>
    public List<JsonObject> SortTableData(IReadOnlyList<JsonObject> data, string column, bool ascending)
    {
        if (column.Equals("family", StringComparison.OrdinalIgnoreCase))
        {
            return ascending
                ? data.OrderBy(GetShortFamily, StringComparer.CurrentCulture).ToList()
                : data.OrderByDescending(GetShortFamily, StringComparer.CurrentCulture).ToList();
        }

        return ascending
            ? data.OrderBy(s => MetricValue(s, column)).ToList()
            : data.OrderByDescending(s => MetricValue(s, column)).ToList();
    }

    public ExpandedStrategyRow ToggleExpandRow(JsonObject strategy, bool currentlyExpanded)
    {
        // Names are HTML-escaped because they are meant for direct insertion into markup.
        var names = GetIndicatorNames(strategy).Select(Esc).ToArray();
        return new ExpandedStrategyRow(!currentlyExpanded, names);
    }

    /// <summary>
    /// Averages and totals cover every strategy, and missing metrics count as 0, which pulls the
    /// averages toward zero. The empty check is needed because Average throws on an empty sequence.
    /// </summary>
    public PortfolioSummary RenderPortfolioSummary(IReadOnlyList<JsonObject> strategies)
    {
        if (strategies.Count == 0)
        {
            return PortfolioSummary.Empty;
        }

        return new PortfolioSummary(
            Fmt(Avg("SystemQualityNumber"), 2),
            Fmt(Avg("SharpeRatio"), 2),
            Fmt(Avg("ProfitFactor"), 2),
            Fmt(Avg("MaxDrawdownPercent"), 2) + "%",
            FmtKFull(Sum("AnnualizedProfit")),
            FmtKFull(Sum("Balance")),
            RenderHistogram(strategies, "SystemQualityNumber", 10),
            RenderHistogram(strategies, "MaxDrawdownPercent", 8),
            RenderHistogram(strategies, "ProfitFactor", 8));

        double Avg(string key) => strategies.Select(s => MetricValue(s, key)).Average();
        double Sum(string key) => strategies.Select(s => MetricValue(s, key)).Sum();
    }

    /// <summary>
    /// Puts finite values into equal-width bins between their min and max; bins must be at least 1.
    /// With values 0 to 10 and 10 bins, 5 lands in bin 5, and 10 would compute bin 10, which is
    /// clamped into bin 9 so the maximum is counted.
    /// </summary>
    public HistogramProjection RenderHistogram(IReadOnlyList<JsonObject> strategies, string key, int bins)
    {
        var values = strategies.Select(s => MetricValue(s, key)).Where(double.IsFinite).ToArray();
        if (values.Length == 0)
        {
            return HistogramProjection.Empty;
        }

        var min = values.Min();
        var max = values.Max();
        // When all values are equal the width is forced to 1, so every value lands in bin 0
        // instead of dividing by zero.
        var width = max - min == 0 ? 1 : max - min;
        var frequencies = new int[bins];

        foreach (var value in values)
        {
            var index = Math.Min(bins - 1, (int)Math.Floor(((value - min) / width) * bins));
            frequencies[index]++;
        }

        return new HistogramProjection(frequencies, min, max);
    }

    /// <summary>
    /// Each bar's fraction is relative to the largest count: counts 200 and 50 give 1.0 and 0.25.
    /// The floor of 1 keeps an empty or all-zero funnel from dividing by zero.
    /// </summary>
    public IReadOnlyList<FunnelBar> RenderFunnel(IReadOnlyList<FunnelStep> steps)
    {
        var max = Math.Max(1, steps.Count == 0 ? 0 : steps.Max(s => s.Count));
        return steps
            .Select(step => new FunnelBar(step.Label, step.Count, step.Count / (double)max))
            .ToArray();
    }

    /// <summary>
    /// Builds all view data for a pipeline result in one call and checks for cancellation between
    /// stages. Only the table uses the search-filtered list, unsorted and capped at 200 rows. The
    /// equity chart, summary, heatmap and splits all use the full list.
    /// </summary>
    public PipelineProjection PreparePipelineProjection(
        IReadOnlyList<JsonObject> strategies,
        IReadOnlyList<FunnelStep> funnel,
        string searchText,
        string correlationSource,
        bool splitEnabled,
        string splitMode,
        int splitCount,
        int splitSize,
        string collectionFilename,
        string? splitPattern,
        CancellationToken cancellationToken = default)
    {
        var strategiesList = strategies.ToArray();
        cancellationToken.ThrowIfCancellationRequested();

        var filteredStrategies = FilterTable(strategiesList, searchText).ToArray();
        var tableRows = RenderTablePage(filteredStrategies);

        cancellationToken.ThrowIfCancellationRequested();

        var equitySeries = RenderEquityChart(strategiesList, correlationSource);
        var summary = RenderPortfolioSummary(strategiesList);

        var funnelBars = RenderFunnel(funnel.ToArray());

        cancellationToken.ThrowIfCancellationRequested();

        var heatmapRows = RenderHeatmap(strategiesList, correlationSource);

        IReadOnlyList<CollectionSplit> splitItems = Array.Empty<CollectionSplit>();
        var splitResult = SplitSummary.Empty;
        // Splits are built only when enabled and there is something to split; otherwise the empty
        // defaults are returned.
        if (splitEnabled && strategiesList.Length != 0)
        {
            splitItems = UpdateSplitPreview(strategiesList, splitMode, splitCount, splitSize, collectionFilename, splitPattern);
            var baseName = SanitizeBaseName(collectionFilename);
            if (string.IsNullOrWhiteSpace(baseName))
            {
                baseName = DefaultBaseName();
            }

            splitResult = RenderSplitCards(splitItems, baseName);
        }

        return new PipelineProjection(
            filteredStrategies,
            tableRows,
            equitySeries,
            summary,
            funnelBars,
            heatmapRows,
            splitItems,
            splitResult);
    }

    /// <summary>
    /// A full correlation matrix for the first 20 strategies, with 1 on the diagonal. Curves are
    /// read once and reused, and each off-diagonal pair is computed from both sides. Fewer than two
    /// strategies gives no rows.
    /// </summary>
    public IReadOnlyList<HeatmapRow> RenderHeatmap(IReadOnlyList<JsonObject> strategies, string source)
    {
        var top = strategies.Take(20).ToArray();
        if (top.Length < 2)
        {
            return Array.Empty<HeatmapRow>();
        }

        var curves = top.Select(s => GetCurve(s, source)).ToArray();
        return top.Select((strategy, i) => new HeatmapRow(
            i + 1,
            GetShortFamily(strategy),
            top.Select((_, j) => i == j ? 1d : Correlation(curves[i], curves[j])).ToArray())).ToArray();
    }

    public CollectionPreset ApplyPresetObj(CollectionPreset preset)
    {
        // Service mode has no direct widget assignment step; this remains a pure state transition.
        return preset;
    }

    /// <summary>
    /// Unknown names give null instead of throwing.
    /// </summary>
    public CollectionPreset? LoadPreset(string name)
    {
        return CollectionPresets.BuiltIn.TryGetValue(name, out var preset) ? preset : null;
    }

    public async Task<CollectionPreset?> LoadCustomPresetAsync(IConfigPresetStore store, CancellationToken cancellationToken = default)
    {
        return await store.LoadAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies ten settings fields into a preset that can be saved or exported.
    /// </summary>
    public CollectionPreset GetCurrentSettings(PipelineSettings settings)
    {
        return new CollectionPreset(
            settings.SortMetric,
            settings.EnableCorrelation,
            settings.AbsoluteCorrelation,
            settings.MaxCorrelation,
            settings.RemoveDuplicates,
            settings.FamilyFilter,
            settings.DuplicateIndicatorFilter,
            settings.MinMetric,
            settings.MinMetricType,
            settings.TargetPortfolio);
    }

    public async Task SavePresetAsync(IConfigPresetStore store, string name, CollectionPreset preset, CancellationToken cancellationToken = default)
    {
        await store.SaveAsync(name, preset, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The file name comes from the saved name, with any character other than a letter, digit,
    /// underscore or hyphen replaced by an underscore: "My preset!" becomes "My_preset_.json". With
    /// no name a fixed fallback name is used. The preset is serialized with camelCase names, parsed
    /// back into a node so one property can be renamed, and serialized again.
    /// </summary>
    public PresetExport ExportPreset(CollectionPreset preset, string? savedName)
    {
        var safeName = string.IsNullOrEmpty(savedName) ? string.Empty : Regex.Replace(savedName, "[^a-z0-9_\\-]", "_", RegexOptions.IgnoreCase);
        var filename = (string.IsNullOrEmpty(safeName) ? "NHS_preset" : safeName) + ".json";
        // Starts from the indented options and adds camelCase for dictionary keys too, so nested
        // maps follow the same naming.
        var serializerOptions = new JsonSerializerOptions(PrettyJsonOptions)
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DictionaryKeyPolicy = JsonNamingPolicy.CamelCase,
        };

        var payload = JsonSerializer.SerializeToUtf8Bytes(preset, serializerOptions);
        var obj = JsonNode.Parse(payload) as JsonObject ?? new JsonObject();

        // The exported file uses the key "dupIndicatorFilter" rather than the serialized property
        // name; ImportPreset maps it back.
        if (obj.TryGetPropertyValue("duplicateIndicatorFilter", out var filterValue))
        {
            // The clone is needed because a JSON node that still has a parent cannot be attached
            // under a second parent.
            obj["dupIndicatorFilter"] = filterValue?.DeepClone();
            obj.Remove("duplicateIndicatorFilter");
        }

        return new PresetExport(filename, JsonSerializer.SerializeToUtf8Bytes(obj, serializerOptions));
    }

    /// <summary>
    /// Requires eight camelCase keys, checked case-sensitively, before deserializing, and maps the
    /// exported "dupIndicatorFilter" key back. Every failure, malformed JSON included, comes back
    /// as an Invalid result with a message; the method does not throw.
    /// </summary>
    public PresetImportResult ImportPreset(ReadOnlySpan<byte> json, string? suggestedName)
    {
        try
        {
            var node = JsonNode.Parse(json);
            if (node is not JsonObject obj)
            {
                return PresetImportResult.Invalid("Preset root must be an object.");
            }

            var required = new[] { "sortMetric", "enableCorrelation", "maxCorrelation", "removeDuplicates", "familyFilter", "minSQN", "minMetricType", "targetPortfolio" };
            var missing = required.Where(key => !obj.ContainsKey(key)).ToArray();
            if (missing.Length != 0)
            {
                return PresetImportResult.Invalid("Invalid preset file — missing: " + string.Join(", ", missing));
            }

            // A removed node no longer has a parent, so it can be attached under the new key
            // without cloning, unlike the export path.
            if (obj.Remove("dupIndicatorFilter", out var dupIndicatorFilter))
            {
                obj["duplicateIndicatorFilter"] = dupIndicatorFilter;
            }

            // Matching ignores case on top of the camelCase policy, so hand-edited files with
            // other casing still bind.
            var parsed = JsonSerializer.Deserialize<CollectionPreset>(obj, new JsonSerializerOptions(PrettyJsonOptions)
            {
                PropertyNameCaseInsensitive = true,
            });

            if (parsed is null)
            {
                return PresetImportResult.Invalid("Preset could not be deserialized.");
            }

            return PresetImportResult.Success(suggestedName, parsed);
        }
        catch (Exception ex)
        {
            return PresetImportResult.Invalid("Failed to read preset file: " + ex.Message);
        }
    }

    public Task DeleteCustomPresetAsync(IConfigPresetStore store, CancellationToken cancellationToken = default)
    {
        return store.DeleteAsync(cancellationToken);
    }

    /// <summary>
    /// With no snapshot the undo fails and returns an empty list; otherwise it returns a copy of
    /// the snapshot.
    /// </summary>
    public PipelineUndoResult UndoPipeline(IReadOnlyList<JsonObject>? previousStrategies)
    {
        if (previousStrategies is null)
        {
            return new PipelineUndoResult(false, Array.Empty<JsonObject>());
        }

        return new PipelineUndoResult(true, previousStrategies.ToArray());
    }

    /// <summary>
    /// Drops the internal "__sourceFile" marker before export. Only strategies that have it are
    /// deep-cloned, so the caller's objects are never changed, and strategies without it are
    /// returned as the same instances.
    /// </summary>
    public List<JsonObject> CleanStrategiesForExport(IReadOnlyList<JsonObject> list)
    {
        return list.Select(strategy =>
        {
            if (!strategy.ContainsKey("__sourceFile"))
            {
                return strategy;
            }

            var clone = strategy.DeepClone().AsObject();
            clone.Remove("__sourceFile");
            return clone;
        }).ToList();
    }

    /// <summary>
    /// Compact JSON with relaxed escaping, encoded as UTF-8 with no byte-order mark, since GetBytes
    /// never writes a preamble.
    /// </summary>
    public byte[] CollBlob(IReadOnlyList<JsonObject> list)
        => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(CleanStrategiesForExport(list), JsJsonOptions));

    public FileExport TriggerDownload(byte[] bytes, string filename)
    {
        return new FileExport(filename, bytes);
    }

    /// <summary>
    /// Trims the name, strips one trailing ".coll" in any case, and replaces each of the nine
    /// characters Windows forbids in file names with an underscore. For example " A/B.COLL "
    /// becomes "A_B". The extension is removed before the replacements run.
    /// </summary>
    public string SanitizeBaseName(string? raw)
    {
        return Regex.Replace((raw ?? string.Empty).Trim(), "\\.coll$", string.Empty, RegexOptions.IgnoreCase)
            .Replace("\\", "_", StringComparison.Ordinal)
            .Replace("/", "_", StringComparison.Ordinal)
            .Replace(":", "_", StringComparison.Ordinal)
            .Replace("*", "_", StringComparison.Ordinal)
            .Replace("?", "_", StringComparison.Ordinal)
            .Replace("\"", "_", StringComparison.Ordinal)
            .Replace("<", "_", StringComparison.Ordinal)
            .Replace(">", "_", StringComparison.Ordinal)
            .Replace("|", "_", StringComparison.Ordinal);
    }

    /// <summary>
    /// The UTC stamp uses the pattern yyyy-MM-ddTHH-mm, with hyphens in place of colons so the
    /// result is a valid file name.
    /// </summary>
    public string DefaultBaseName(DateTimeOffset? now = null)
    {
        var stamp = (now ?? DateTimeOffset.UtcNow).UtcDateTime.ToString("yyyy-MM-dd'T'HH-mm", CultureInfo.InvariantCulture);
        return "MergedCollection_" + stamp;
    }

    /// <summary>
    /// Returns null when there is nothing to export. A name that sanitizes to empty falls back to
    /// the timestamped default, and ".coll" is always appended.
    /// </summary>
    public FileExport? DownloadMerged(IReadOnlyList<JsonObject> mergedStrategies, string filename, DateTimeOffset? now = null)
    {
        if (mergedStrategies.Count == 0)
        {
            return null;
        }

        var baseName = SanitizeBaseName(filename);
        if (string.IsNullOrEmpty(baseName))
        {
            baseName = DefaultBaseName(now);
        }

        return TriggerDownload(CollBlob(mergedStrategies), baseName + ".coll");
    }

    /// <summary>
    /// Writes a header row of "#", "IndicatorFamily" and the CsvColumns names, then one row per
    /// strategy numbered from 1. Every cell is quoted. Lines end in CRLF, including the last one,
    /// and the bytes are UTF-8 with no byte-order mark. The file name carries a UTC stamp down to
    /// the second.
    /// </summary>
    public FileExport? ExportCsv(IReadOnlyList<JsonObject> mergedStrategies, DateTimeOffset? now = null)
    {
        if (mergedStrategies.Count == 0)
        {
            return null;
        }

        var header = string.Join(',', new[] { "#", "IndicatorFamily" }.Concat(CsvColumns).Select(CsvEscape));
        var lines = new List<string> { header };

        for (var index = 0; index < mergedStrategies.Count; index++)
        {
            var strategy = mergedStrategies[index];
            var family = GetShortFamily(strategy);
            // Cells use JavaScript-style string conversion: booleans become true or false, numbers
            // keep up to 15 significant digits, and missing properties become empty cells.
            var cells = CsvColumns.Select(column => CsvEscape(CsvScalar(strategy[column])));
            var leading = new[]
            {
                CsvEscape((index + 1).ToString(CultureInfo.InvariantCulture)),
                CsvEscape(family),
            };

            lines.Add(string.Join(',', leading.Concat(cells)));
        }

        var stamp = (now ?? DateTimeOffset.UtcNow).UtcDateTime.ToString("yyyy-MM-dd'T'HH-mm-ss", CultureInfo.InvariantCulture);
        return TriggerDownload(Encoding.UTF8.GetBytes(string.Join("\r\n", lines) + "\r\n"), "NHS_Portfolio_" + stamp + ".csv");
    }

    /// <summary>
    /// Only messages are joined; types and timestamps are left out of the copied text.
    /// </summary>
    public string CopyLog(IEnumerable<LogEntry> entries)
    {
        return string.Join(Environment.NewLine, entries.Select(entry => entry.Message));
    }

    public SplitUiState ResetSplitState()
    {
        // UI layer owns visual updates; service provides pure state object.
        return SplitUiState.Empty;
    }

    public SplitUiState ClearStaleSplitCards()
    {
        return SplitUiState.Empty;
    }

    /// <summary>
    /// Turning splits off always clears them; turning them on without a list shows an empty set.
    /// </summary>
    public SplitUiState OnSplitToggle(bool enabled, IReadOnlyList<CollectionSplit>? splits = null)
    {
        if (!enabled)
        {
            return SplitUiState.Empty;
        }

        return new SplitUiState(true, splits ?? Array.Empty<CollectionSplit>());
    }

    /// <summary>
    /// Never goes below one split: 1 plus -1 gives 1.
    /// </summary>
    public int AdjustSplitCount(int current, int delta)
    {
        return Math.Max(1, current + delta);
    }

    /// <summary>
    /// In "size" mode the strategies are cut into chunks of a fixed size, with a shorter last
    /// chunk: 10 strategies at size 4 gives 4, 4 and 2. Any other mode makes "count" parts and
    /// gives one extra item to each of the first total % count parts: 10 into 3 gives 4, 3 and 3.
    /// Plans are contiguous, with a 1-based index, a start and an exclusive end.
    /// </summary>
    public IReadOnlyList<SplitPlan> ComputeSplitPlan(int total, string mode, int splitCount, int splitSize)
    {
        if (total <= 0)
        {
            return Array.Empty<SplitPlan>();
        }

        var sizes = new List<int>();
        if (string.Equals(mode, "size", StringComparison.Ordinal))
        {
            // A size below 1 is raised to 1, so the loop always ends.
            var chunk = Math.Max(1, splitSize);
            var remaining = total;
            while (remaining > 0)
            {
                var take = Math.Min(chunk, remaining);
                sizes.Add(take);
                remaining -= take;
            }
        }
        else
        {
            // The count is clamped to between 1 and total so no part is empty: asking for 15 parts
            // of 10 strategies gives 10 parts of 1.
            var count = Math.Max(1, Math.Min(splitCount, total));
            var baseSize = total / count;
            var extra = total % count;
            for (var i = 0; i < count; i++)
            {
                sizes.Add(baseSize + (extra > 0 ? 1 : 0));
                if (extra > 0)
                {
                    extra--;
                }
            }
        }

        var start = 0;
        var plans = new List<SplitPlan>(sizes.Count);
        for (var index = 0; index < sizes.Count; index++)
        {
            var size = sizes[index];
            plans.Add(new SplitPlan(index + 1, sizes.Count, size, start, start + size));
            start += size;
        }

        return plans;
    }

    /// <summary>
    /// Fills the {base}, {total} and {n} placeholders, with n zero-padded to the number of digits
    /// in total: part 3 of 12 gives "03", so the default template yields "Report_split_03". The
    /// result is sanitized. If that leaves nothing, or only underscores, the default naming is used
    /// instead; a pattern of "&lt;&gt;" sanitizes to "__" and falls back.
    /// </summary>
    public string SplitFilenameFor(string baseName, int number, int total, string? pattern = null)
    {
        var template = string.IsNullOrEmpty(pattern) ? "{base}_split_{n}" : pattern!;
        var width = total.ToString(CultureInfo.InvariantCulture).Length;
        var paddedN = number.ToString(CultureInfo.InvariantCulture).PadLeft(width, '0');
        var raw = template
            .Replace("{base}", baseName, StringComparison.Ordinal)
            .Replace("{total}", total.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{n}", paddedN, StringComparison.Ordinal);
        var cleaned = SanitizeBaseName(raw);
        return string.IsNullOrEmpty(cleaned) || !cleaned.Any(c => c != '_')
            ? baseName + "_split_" + paddedN
            : cleaned;
    }

    /// <summary>
    /// Clamps the active mode's parameter to between 1 and the total, plans the parts, names them
    /// and slices out each part's strategies. Start + 1 and End form a 1-based inclusive range for
    /// display: a plan from 4 to 7 covers strategies 5 to 7.
    /// </summary>
    public IReadOnlyList<CollectionSplit> UpdateSplitPreview(IReadOnlyList<JsonObject> mergedStrategies, string mode, int splitCount, int splitSize, string filename, string? pattern = null)
    {
        if (mergedStrategies.Count == 0)
        {
            return Array.Empty<CollectionSplit>();
        }

        var total = mergedStrategies.Count;
        splitCount = mode.Equals("count", StringComparison.Ordinal) ? Math.Min(Math.Max(1, splitCount), total) : splitCount;
        splitSize = mode.Equals("size", StringComparison.Ordinal) ? Math.Min(Math.Max(1, splitSize), total) : splitSize;
        var plans = ComputeSplitPlan(total, mode, splitCount, splitSize);
        var baseName = SanitizeBaseName(filename);
        if (string.IsNullOrEmpty(baseName))
        {
            baseName = DefaultBaseName();
        }

        return plans.Select(p => new CollectionSplit(
            SplitFilenameFor(baseName, p.Index, p.Total, pattern),
            mergedStrategies.Skip(p.Start).Take(p.Count).ToArray(),
            p.Index,
            p.Total,
            p.Start + 1,
            p.End)).ToArray();
    }

    /// <summary>
    /// Sums the part sizes and finds the smallest and largest part. The byte estimate treats all
    /// parts as one combined array.
    /// </summary>
    public SplitSummary RenderSplitCards(IReadOnlyList<CollectionSplit> splits, string baseName)
    {
        if (splits.Count == 0)
        {
            return SplitSummary.Empty;
        }

        var counts = splits.Select(s => s.Strategies.Count).ToArray();
        return new SplitSummary(
            splits.Count,
            splits.Sum(s => s.Strategies.Count),
            counts.Min(),
            counts.Max(),
            baseName,
            FormatBytes(GetApproxDatasetBytes(splits.SelectMany(s => s.Strategies).ToArray())));
    }

    /// <summary>
    /// Measures the compact JSON of one cleaned array, so it is close to, but not exactly, the sum
    /// of the split files, which each carry their own brackets.
    /// </summary>
    public long GetApproxDatasetBytes(IReadOnlyList<JsonObject> mergedStrategies)
        => Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(CleanStrategiesForExport(mergedStrategies), JsJsonOptions));

    /// <summary>
    /// Uses binary units: 1536 gives "1.5 KB" and 1048576 gives "1.00 MB".
    /// </summary>
    public string FormatBytes(long bytes)
    {
        if (bytes < 1024L)
        {
            return bytes.ToString() + " B";
        }

        return bytes < 1048576L
            ? (bytes / 1024d).ToString("F1", CultureInfo.InvariantCulture) + " KB"
            : (bytes / 1048576d).ToString("F2", CultureInfo.InvariantCulture) + " MB";
    }

    /// <summary>
    /// An index out of range returns null instead of throwing.
    /// </summary>
    public FileExport? DownloadSingleSplit(IReadOnlyList<CollectionSplit> splits, int index)
    {
        if (index < 0 || index >= splits.Count)
        {
            return null;
        }

        var split = splits[index];
        return TriggerDownload(CollBlob(split.Strategies), split.Name + ".coll");
    }

    public IReadOnlyList<FileExport> DownloadAllSplitsSeparately(IReadOnlyList<CollectionSplit> splits, CancellationToken cancellationToken = default)
    {
        var exports = new List<FileExport>(splits.Count);
        foreach (var split in splits)
        {
            // Keep per-file export while supporting cooperative cancellation during long runs.
            cancellationToken.ThrowIfCancellationRequested();
            exports.Add(TriggerDownload(CollBlob(split.Strategies), split.Name + ".coll"));
        }

        return exports;
    }

    /// <summary>
    /// Builds the whole archive in memory and cannot be cancelled. Each split becomes an entry
    /// named after it with ".coll" appended.
    /// </summary>
    public byte[] DownloadAllSplitsAsZip(IReadOnlyList<CollectionSplit> splits, string baseName, IProgress<int>? progress = null)
    {
        using var output = new MemoryStream();
        WriteAllSplitsAsZipCore(splits, output, progress, CancellationToken.None);
        return output.ToArray();
    }

    /// <summary>
    /// Writes the zip to a uniquely named temporary file beside the target, then swaps it into
    /// place. A failed or cancelled write therefore never leaves a partial archive at outputPath.
    /// Keeping the temporary file in the same directory keeps the replace or move on one volume.
    /// The finally block removes any leftover temporary file.
    /// </summary>
    public void WriteAllSplitsAsZipToFile(
        IReadOnlyList<CollectionSplit> splits,
        string outputPath,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The GUID suffix makes the name unique, and CreateNew fails instead of overwriting a file
        // that already has that name.
        var tempPath = outputPath + ".tmp-" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
        try
        {
            using (var output = new FileStream(
                tempPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 65536,
                FileOptions.WriteThrough | FileOptions.SequentialScan))
            {
                // The archive is disposed inside the core method, which writes the zip's central
                // directory, before this flush pushes the bytes to disk.
                WriteAllSplitsAsZipCore(splits, output, progress, cancellationToken);
                output.Flush(flushToDisk: true);
            }

            // A last cancellation check before the swap, so a cancelled export leaves any earlier
            // file at outputPath untouched.
            cancellationToken.ThrowIfCancellationRequested();
            // File.Replace needs an existing destination, so a first-time write moves the file
            // instead.
            if (File.Exists(outputPath))
            {
                File.Replace(tempPath, outputPath, destinationBackupFileName: null);
            }
            else
            {
                File.Move(tempPath, outputPath);
            }
        }
        finally
        {
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch (Exception cleanupEx)
            {
                // A cleanup failure is only recorded, so it cannot hide the exception or result of
                // the write itself.
                CrashBreadcrumbs.Mark("CollectionManager.ZipCleanup", cleanupEx.Message);
            }
        }
    }

    /// <summary>
    /// The archive leaves the caller's stream open, because the caller still has to flush it or
    /// read it. Cancellation is checked between entries. Progress is reported as a whole-number
    /// percent after each entry: with 3 splits it reports 33, 66 and 100.
    /// </summary>
    private void WriteAllSplitsAsZipCore(
        IReadOnlyList<CollectionSplit> splits,
        Stream output,
        IProgress<int>? progress,
        CancellationToken cancellationToken)
    {
        using var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
        var processed = 0;
        foreach (var split in splits)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // In create mode a zip archive allows only one open entry at a time; the using
            // declaration closes each entry at the end of its loop iteration.
            using var entryStream = archive.CreateEntry(split.Name + ".coll", CompressionLevel.Optimal).Open();
            var blob = CollBlob(split.Strategies);
            entryStream.Write(blob, 0, blob.Length);

            processed++;
            progress?.Report(processed * 100 / Math.Max(1, splits.Count));
        }
    }

    public Task<PipelineResult> MergeCollectionsAsync(IReadOnlyList<CollectionFile> files, PipelineSettings settings, IDictionary<string, IndicatorConfig> indicatorConfig, CancellationToken cancellationToken = default, IProgress<PipelineProgress>? progress = null)
    {
        return RunPipelineAsync(files, settings, indicatorConfig, cancellationToken, progress);
    }

    /// <summary>
    /// Settings are checked on the calling thread, and invalid ones return a completed task holding
    /// an empty result and the message instead of throwing. Valid runs execute RunPipelineCore on a
    /// dedicated background thread with a large stack. The task is cancelled only when the token
    /// really was cancelled; any other exception, including having no enabled files, faults it.
    /// </summary>
    public Task<PipelineResult> RunPipelineAsync(IReadOnlyList<CollectionFile> files, PipelineSettings settings, IDictionary<string, IndicatorConfig> indicatorConfig, CancellationToken cancellationToken = default, IProgress<PipelineProgress>? progress = null)
    {
        var validationMessage = ValidateSettings(settings);
        if (validationMessage is not null)
        {
            return Task.FromResult(new PipelineResult
            {
                Strategies = new List<JsonObject>(),
                Funnel = new List<FunnelStep>(),
                FileContributions = new Dictionary<string, int>(StringComparer.Ordinal),
                FilesLoaded = 0,
                StrategyCount = 0,
                ValidationMessage = validationMessage,
            });
        }

        // Asynchronous continuations keep the caller's await from resuming on the worker thread.
        var tcs = new TaskCompletionSource<PipelineResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var worker = new Thread(() =>
        {
            try
            {
                CrashBreadcrumbs.Mark("RunPipelineAsync:thread-start");
                var result = RunPipelineCore(files, settings, indicatorConfig, cancellationToken, progress);
                CrashBreadcrumbs.Mark("RunPipelineAsync:thread-complete");
                tcs.TrySetResult(result);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                tcs.TrySetCanceled(cancellationToken);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        },
        WorkerStackSize)
        {
            // A background thread does not keep the process alive if the app exits mid-run.
            IsBackground = true,
            Name = "CollectionManagerPipeline",
        };

        worker.Start();
        return tcs.Task;
    }

    /// <summary>
    /// Runs the filter stages in a fixed order over the enabled files' strategies and records a
    /// funnel step after each. It also adds missing keys to the caller's indicatorConfig. Progress
    /// reports "done" for one step index and "active" for the next, with a rising percent.
    /// </summary>
    private PipelineResult RunPipelineCore(IReadOnlyList<CollectionFile> files, PipelineSettings settings, IDictionary<string, IndicatorConfig> indicatorConfig, CancellationToken cancellationToken, IProgress<PipelineProgress>? progress)
    {
        CrashBreadcrumbs.Mark("RunPipelineCore:start", $"files={files.Count}");

        var active = files.Where(file => file.Enabled).ToArray();
        progress?.Report(new PipelineProgress(0, "active", 5));
        if (active.Length == 0)
        {
            // With no enabled file there is nothing to run; RunPipelineAsync turns this into a
            // faulted task.
            throw new InvalidOperationException("Select at least one .coll file.");
        }

        var loaded = new List<JsonObject>();
        // JsonObject keys are compared by reference, so each strategy instance maps to the file it
        // came from. Later stages only keep or drop instances, never copy them, so these lookups
        // keep working.
        var sourceByStrategy = new Dictionary<JsonObject, string>();
        foreach (var file in active)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var strategy in file.Strategies.OfType<JsonObject>())
            {
                loaded.Add(strategy);
                sourceByStrategy[strategy] = file.SourceKey ?? file.FileName;
            }
        }

        CrashBreadcrumbs.Mark("RunPipelineCore:loaded", $"strategies={loaded.Count}");

        // Snapshot taken before any filter, returned as PreFilterStrategies so the caller can undo
        // the run.
        var preFilterStrategies = loaded.ToArray();
        var funnel = new List<FunnelStep>
        {
            new("Loaded", loaded.Count),
        };

        // Counts strategies before dedupe, for the result's StrategyCount.
        var strategyCount = loaded.Count;
        var duplicatesRemoved = 0;
        // Dedupe runs before sorting, so the copy kept for each fingerprint is the first in file
        // order, and reordering files changes which copy survives.
        if (settings.RemoveDuplicates)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var next = new List<JsonObject>();
            var seenProcessed = 0;
            foreach (var strategy in loaded)
            {
                if (seenProcessed % 100 == 0)
                {
                    CrashBreadcrumbs.Mark("RunPipelineCore:dedupe-progress", $"{seenProcessed}/{loaded.Count}");
                }

                seenProcessed++;
                var key = GetParamFingerprint(strategy);
                if (seen.Add(key))
                {
                    next.Add(strategy);
                }
                else
                {
                    duplicatesRemoved++;
                }
            }

            loaded = next;
        }

        CrashBreadcrumbs.Mark("RunPipelineCore:deduped", $"remaining={loaded.Count}");
        funnel.Add(new FunnelStep("After deduplicate", loaded.Count));

        progress?.Report(new PipelineProgress(0, "done", 12));
        progress?.Report(new PipelineProgress(1, "active", 12));

        // Names are gathered after dedupe, so removed copies add no config keys.
        var indicatorNames = loaded
            .SelectMany(GetIndicatorNames)
            .Where(name => !BoilerplateIndicators.Contains(name))
            .Select(name => name.ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        CrashBreadcrumbs.Mark("RunPipelineCore:indicator-names-collected", $"names={indicatorNames.Length}");
        // MaxIndicatorCount becomes the limit for newly seen indicators; existing entries keep
        // their own limits.
        EnsureIndicatorConfig(indicatorConfig, indicatorNames, settings.MaxIndicatorCount);
        CrashBreadcrumbs.Mark("RunPipelineCore:indicator-config-ensured");
        // The analysis runs on the list exactly as it stands here, so DuplicateFlags indexes match
        // loaded. The filter below depends on that, and no stage may reorder or filter the list
        // between the two.
        var frequency = AnalyzeIndicatorFrequency(loaded, new Dictionary<string, IndicatorConfig>(indicatorConfig, StringComparer.Ordinal));
        CrashBreadcrumbs.Mark("RunPipelineCore:frequency-analyzed");

        var duplicateIndicatorRejected = 0;
        if (settings.DuplicateIndicatorFilter)
        {
            var next = loaded.Where((_, index) => !frequency.DuplicateFlags[index]).ToList();
            duplicateIndicatorRejected = frequency.DuplicateStrategyCount;
            loaded = next;
        }

        CrashBreadcrumbs.Mark("RunPipelineCore:indicator-filtered", $"remaining={loaded.Count}");
        funnel.Add(new FunnelStep("After indicator filter", loaded.Count));

        progress?.Report(new PipelineProgress(1, "done", 28));
        progress?.Report(new PipelineProgress(2, "active", 28));

        // MaxDrawdownPercent sorts ascending and every other metric sorts descending. Sorting
        // before the family and correlation stages means the top-ranked strategy of each family
        // survives, and earlier-ranked strategies take precedence in the correlation check.
        var sortMetric = settings.SortMetric;
        var sortAscending = sortMetric.Equals("MaxDrawdownPercent", StringComparison.Ordinal);
        loaded = SortTableData(loaded, sortMetric, sortAscending);
        CrashBreadcrumbs.Mark("RunPipelineCore:sorted");

        progress?.Report(new PipelineProgress(2, "done", 42));
        progress?.Report(new PipelineProgress(3, "active", 42));

        var familyRejected = 0;
        // Keeps the first strategy of each family after sorting. Unlike the fingerprint, family
        // ignores parameters and logical groups, so strategies that differ only in settings
        // collapse to one.
        if (settings.FamilyFilter)
        {
            var seenFamilies = new HashSet<string>(StringComparer.Ordinal);
            var next = new List<JsonObject>();
            var seenProcessed = 0;
            foreach (var strategy in loaded)
            {
                if (seenProcessed % 100 == 0)
                {
                    CrashBreadcrumbs.Mark("RunPipelineCore:family-progress", $"{seenProcessed}/{loaded.Count}");
                }

                seenProcessed++;
                var family = GetStrategyFamily(strategy);
                if (seenFamilies.Add(family))
                {
                    next.Add(strategy);
                }
                else
                {
                    familyRejected++;
                }
            }

            loaded = next;
        }

        CrashBreadcrumbs.Mark("RunPipelineCore:family-filtered", $"remaining={loaded.Count}");
        funnel.Add(new FunnelStep("After family filter", loaded.Count));
        progress?.Report(new PipelineProgress(3, "done", 56));
        progress?.Report(new PipelineProgress(4, "active", 56));

        var metricRejected = 0;
        // A negative threshold counts as 0, and 0 turns the stage off. For MaxDrawdownPercent the
        // test is inverted and rejects values above the threshold. With a minimum of 1.5 on
        // another metric, 1.2 is rejected; with a drawdown limit of 20, 25 is rejected. A missing
        // metric reads as 0, so it fails a minimum but passes the drawdown limit.
        var minThreshold = Math.Max(0d, settings.MinMetric);
        if (minThreshold > 0d)
        {
            var inverse = settings.MinMetricType.Equals("MaxDrawdownPercent", StringComparison.Ordinal);
            // The rejected count is raised inside the predicate, so it is only correct because
            // ToList runs the filter at once and only once.
            loaded = loaded.Where(strategy =>
            {
                var metricValue = MetricValue(strategy, settings.MinMetricType);
                var rejected = inverse ? metricValue > minThreshold : metricValue < minThreshold;
                if (rejected)
                {
                    metricRejected++;
                }

                return !rejected;
            }).ToList();
        }

        CrashBreadcrumbs.Mark("RunPipelineCore:metric-filtered", $"remaining={loaded.Count}");
        funnel.Add(new FunnelStep("After metric threshold", loaded.Count));

        progress?.Report(new PipelineProgress(4, "done", 68));
        progress?.Report(new PipelineProgress(5, "active", 68));

        var correlationRejected = 0;
        // A greedy pass in sorted order: a candidate is accepted unless its correlation with some
        // already-accepted strategy exceeds MaxCorrelation. The work grows with candidates times
        // accepted strategies. Both curves of each pair are read again through GetCurve on every
        // comparison.
        if (settings.EnableCorrelation)
        {
            CrashBreadcrumbs.Mark("RunPipelineCore:correlation-start", $"candidates={loaded.Count}");
            var accepted = new List<JsonObject>();
            var candidateIndex = 0;
            foreach (var strategy in loaded)
            {
                if (candidateIndex % 25 == 0)
                {
                    CrashBreadcrumbs.Mark("RunPipelineCore:correlation-progress", $"candidate {candidateIndex}/{loaded.Count}, accepted={accepted.Count}");
                }

                candidateIndex++;
                cancellationToken.ThrowIfCancellationRequested();
                var isTooCorrelated = false;
                var curve = GetCurve(strategy, settings.CorrelationSource);

                foreach (var previous in accepted)
                {
                    var correlation = Correlation(curve, GetCurve(previous, settings.CorrelationSource));
                    if (settings.AbsoluteCorrelation)
                    {
                        // With the absolute option a strong negative correlation also rejects: at
                        // a limit of 0.7, r = -0.9 is accepted without it and rejected with it.
                        correlation = Math.Abs(correlation);
                    }

                    // A value equal to the limit is accepted. Because a comparison with NaN is
                    // false, a NaN correlation from curves with bad points never rejects a
                    // candidate.
                    if (!(correlation > settings.MaxCorrelation))
                    {
                        continue;
                    }

                    isTooCorrelated = true;
                    correlationRejected++;
                    break;
                }

                if (!isTooCorrelated)
                {
                    accepted.Add(strategy);
                }
            }

            loaded = accepted;
        }

        CrashBreadcrumbs.Mark("RunPipelineCore:correlation-done", $"remaining={loaded.Count}");
        funnel.Add(new FunnelStep("After correlation filter", loaded.Count));
        progress?.Report(new PipelineProgress(5, "done", 80));
        progress?.Report(new PipelineProgress(6, "active", 80));

        // A TargetPortfolio of 0 means no cap; otherwise the top of the sorted, filtered list is
        // kept.
        if (settings.TargetPortfolio > 0 && loaded.Count > settings.TargetPortfolio)
        {
            loaded = loaded.Take(settings.TargetPortfolio).ToList();
        }

        CrashBreadcrumbs.Mark("RunPipelineCore:final-portfolio", $"count={loaded.Count}");
        funnel.Add(new FunnelStep("Final portfolio", loaded.Count));
        progress?.Report(new PipelineProgress(6, "done", 90));
        progress?.Report(new PipelineProgress(7, "active", 90));
        // Step 7 has no work of its own and only completes the progress sequence.
        progress?.Report(new PipelineProgress(7, "done", 100));

        // Contribution keys must round-trip through `sourceByStrategy` above, which was
        // built from `SourceKey ?? FileName`.
        var contributions = active.ToDictionary(file => file.SourceKey ?? file.FileName, _ => 0, StringComparer.OrdinalIgnoreCase);
        // Every enabled file gets an entry, starting at 0, so files with nothing left still show
        // up. Keys are compared ignoring case, so two enabled files whose keys differ only in case
        // make ToDictionary throw.
        foreach (var strategy in loaded)
        {
            if (sourceByStrategy.TryGetValue(strategy, out var fileName))
            {
                contributions[fileName] = contributions.GetValueOrDefault(fileName) + 1;
            }
        }

        return new PipelineResult
        {
            Strategies = loaded,
            Funnel = funnel,
            FileContributions = contributions,
            FilesLoaded = active.Length,
            StrategyCount = strategyCount,
            DuplicatesRemoved = duplicatesRemoved,
            FamilyRejected = familyRejected,
            DuplicateIndicatorRejected = duplicateIndicatorRejected,
            MetricRejected = metricRejected,
            CorrelationRejected = correlationRejected,
            PreFilterStrategies = preFilterStrategies,
            IndicatorAnalysis = frequency,
        };
    }

    /// <summary>
    /// Returns the first failing rule's message, or null when all pass, and checks in this order:
    /// portfolio size, metric threshold, indicator limit, correlation.
    /// </summary>
    private static string? ValidateSettings(PipelineSettings settings)
    {
        if (settings.TargetPortfolio < 0)
        {
            return "Target portfolio size must be 0 or a positive integer.";
        }

        if (settings.MinMetric < 0)
        {
            return "Min metric threshold must be 0 or a positive number.";
        }

        if (settings.MaxIndicatorCount < 1)
        {
            return "Max indicator count must be at least 1.";
        }

        // A correlation is a value in [-1, 1] that (unless AbsoluteCorrelation is on)
        // is compared against this threshold, so a negative threshold is meaningless
        // rather than "allow negatives" — reject it the same way as an above-1 value.
        if (double.IsNaN(settings.MaxCorrelation) || settings.MaxCorrelation < 0 || settings.MaxCorrelation > 1)
        {
            return "Correlation must be between 0 and 1.";
        }

        return null;
    }

    private static void Pick(JsonNode? raw, JsonObject parameters, bool useIndex)
    {
        if (raw is null)
        {
            return;
        }

        IEnumerable<JsonObject> nodes = raw switch
        {
            JsonArray array => array.OfType<JsonObject>(),
            JsonObject obj => new[] { obj },
            _ => Array.Empty<JsonObject>(),
        };

        foreach (var node in nodes)
        {
            var paramName = GetString(node, "caption");
            var paramNumber = GetString(node, "@paramNumber");
            if (string.IsNullOrEmpty(paramNumber))
            {
                paramNumber = "0";
            }

            var key = paramName + "#" + paramNumber;
            // For list parameters a missing or null "index" falls back to "value", and a parameter
            // with neither is stored as an empty string.
            var value = !useIndex
                ? GetNullableString(node, "value") ?? string.Empty
                : GetNullableString(node, "index") ?? GetNullableString(node, "value") ?? string.Empty;

            parameters[key] = value;
        }
    }

    /// <summary>
    /// Stores raw nodes instead of strings so the fingerprint keeps value types apart. Each node is
    /// cloned because it still belongs to the strategy and cannot take a second parent.
    /// </summary>
    private static void PickRawValues(JsonNode? raw, JsonObject parameters, bool useIndex)
    {
        if (raw is null)
        {
            return;
        }

        IEnumerable<JsonObject> nodes = raw switch
        {
            JsonArray array => array.OfType<JsonObject>(),
            JsonObject obj => new[] { obj },
            _ => Array.Empty<JsonObject>(),
        };

        foreach (var node in nodes)
        {
            var paramName = GetString(node, "caption");
            var paramNumber = GetString(node, "@paramNumber");
            if (string.IsNullOrEmpty(paramNumber))
            {
                paramNumber = "0";
            }

            var key = paramName + "#" + paramNumber;
            // The ?? fallback applies both when "index" is missing and when it is JSON null.
            var value = !useIndex
                ? node["value"]
                : node["index"] ?? node["value"];

            parameters[key] = value?.DeepClone() ?? JsonValue.Create(string.Empty);
        }
    }

    /// <summary>
    /// Strings are returned as they are, and numbers are formatted in the invariant culture: 5
    /// gives "5" and 1.5 gives "1.5". Anything else, such as booleans, objects or arrays, becomes
    /// compact JSON with surrounding quotes trimmed, so true gives "true". A missing or null
    /// property gives an empty string.
    /// </summary>
    private static string GetString(JsonObject? obj, string property)
    {
        if (obj is null)
        {
            return string.Empty;
        }

        if (!obj.TryGetPropertyValue(property, out var value) || value is null)
        {
            return string.Empty;
        }

        if (value is JsonValue jsonValue)
        {
            if (jsonValue.TryGetValue<string>(out var text))
            {
                return text ?? string.Empty;
            }

            if (jsonValue.TryGetValue<double>(out var number))
            {
                return number.ToString(CultureInfo.InvariantCulture);
            }
        }

        return value.ToJsonString(JsJsonOptions).Trim('"');
    }

    /// <summary>
    /// Tells a missing or null property (null) apart from a present one, so the ?? chains in Pick
    /// can fall back to another property.
    /// </summary>
    private static string? GetNullableString(JsonObject obj, string property)
    {
        if (!obj.TryGetPropertyValue(property, out var value) || value is null)
        {
            return null;
        }

        return GetString(obj, property);
    }

    /// <summary>
    /// Copies JavaScript's Number() conversion: null gives 0, numbers and numeric strings give
    /// their value, and booleans give 1 or 0. Objects give NaN.
    /// </summary>
    private static double? ToJsNumber(JsonNode? value)
    {
        if (value is null)
        {
            return 0d;
        }

        if (value is JsonValue jsonValue)
        {
            if (jsonValue.TryGetValue<double>(out var d))
            {
                return d;
            }

            if (jsonValue.TryGetValue<decimal>(out var dec))
            {
                return (double)dec;
            }

            if (jsonValue.TryGetValue<string>(out var text))
            {
                if (string.IsNullOrWhiteSpace(text))
                {
                    // JS: Number("") === 0.
                    return 0d;
                }

                // NumberStyles.Float allows surrounding spaces, a sign, a decimal point and an
                // exponent, but no thousands separators, so "1,000" comes out as NaN.
                if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                {
                    return parsed;
                }

                // JS: Number("Infinity") === Infinity.
                // .NET double.TryParse does not accept these spellings, so handle them
                // explicitly to keep boundary semantics aligned.
                if (string.Equals(text.Trim(), "Infinity", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(text.Trim(), "+Infinity", StringComparison.OrdinalIgnoreCase))
                {
                    return double.PositiveInfinity;
                }

                if (string.Equals(text.Trim(), "-Infinity", StringComparison.OrdinalIgnoreCase))
                {
                    return double.NegativeInfinity;
                }

                // JS: Number("not-a-number") === NaN.
                // Non-blank, non-numeric text must not silently collapse to 0; that would
                // weaken every `ToJsNumber(...) is null || NaN` guard at call sites.
                return double.NaN;
            }

            if (jsonValue.TryGetValue<bool>(out var b))
            {
                return b ? 1d : 0d;
            }
        }
        else if (value is JsonArray array)
        {
            // As in JavaScript, an empty array gives 0, a one-item array converts that item (["7"]
            // gives 7), and a longer array gives NaN.
            return array.Count == 0 ? 0d : array.Count == 1 ? ToJsNumber(array[0]) : double.NaN;
        }

        return double.NaN;
    }

    /// <summary>
    /// Copies JavaScript's String() conversion for CSV cells. Numbers keep up to 15 significant
    /// digits, so the sum 0.1 + 0.2 prints as "0.3". Arrays are joined with commas, recursively,
    /// and any object becomes "[object Object]".
    /// </summary>
    private static string JsString(JsonNode? value)
    {
        if (value is null)
        {
            return string.Empty;
        }

        if (value is JsonValue jsonValue)
        {
            if (jsonValue.TryGetValue<string>(out var s))
            {
                return s ?? string.Empty;
            }

            if (jsonValue.TryGetValue<bool>(out var b))
            {
                return b ? "true" : "false";
            }

            if (jsonValue.TryGetValue<double>(out var d))
            {
                return d.ToString("G15", CultureInfo.InvariantCulture);
            }

            if (jsonValue.TryGetValue<decimal>(out var dec))
            {
                return ((double)dec).ToString("G15", CultureInfo.InvariantCulture);
            }
        }

        if (value is JsonArray array)
        {
            return string.Join(",", array.Select(JsString));
        }

        if (value is JsonObject)
        {
            return "[object Object]";
        }

        return value.ToJsonString(JsJsonOptions);
    }

    private static string CsvScalar(JsonNode? value)
    {
        return JsString(value);
    }

    /// <summary>
    /// Always quotes the cell and doubles any quote inside it: a"b becomes "a""b".
    /// </summary>
    private static string CsvEscape(string value)
    {
        var escaped = (value ?? string.Empty).Replace("\"", "\"\"", StringComparison.Ordinal);
        return "\"" + escaped + "\"";
    }

    /// <summary>
    /// Trims the name and replaces every character other than a letter a to z in either case, a
    /// digit, an underscore or a hyphen with an underscore.
    /// </summary>
    private static string SanitizePresetName(string? name)
        => Regex.Replace((name ?? string.Empty).Trim(), "[^a-z0-9_\\-]", "_", RegexOptions.IgnoreCase);

    /// <summary>
    /// Only a JSON false or the string "false", in any case, fails. A missing or null property, a
    /// number or any other text counts as passed.
    /// </summary>
    private static bool IsCriteriaPassed(JsonObject strategy)
    {
        if (!strategy.TryGetPropertyValue("IsCriteriaPassed", out var value) || value is null)
        {
            return true;
        }

        if (value is JsonValue jsonValue)
        {
            if (jsonValue.TryGetValue<bool>(out var b))
            {
                return b;
            }

            if (jsonValue.TryGetValue<string>(out var s))
            {
                return !s.Equals("false", StringComparison.OrdinalIgnoreCase);
            }
        }

        return true;
    }

    /// <summary>
    /// Opens the file for reading, lets other readers share it, and checks its length before any
    /// parsing. When it is too large, the stream is disposed before the exception leaves so the
    /// handle is not left open, and the bare throw keeps the original stack trace.
    /// </summary>
    private static FileStream OpenBoundedCollectionStream(string path)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, bufferSize: 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
        try
        {
            if (stream.Length > MaxCollectionBytes)
            {
                var length = stream.Length;
                throw new InvalidDataException(
                    $"Collection file '{Path.GetFileName(path)}' exceeds the " +
                    $"{MaxCollectionBytes / (1024 * 1024)} MiB safety limit (size {length:N0} bytes).");
            }
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Matched without regard to case. These names are left out of family keys, short labels and
    /// frequency analysis, but not out of GetIndicatorNames or the dedupe fingerprint.
    /// </summary>
    private static readonly HashSet<string> BoilerplateIndicators = new(StringComparer.OrdinalIgnoreCase)
    {
        "bar opening",
        "bar closing",
    };

    private static readonly JsonSerializerOptions JsJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    /// <summary>
    /// Inherits the relaxed encoder and adds indentation and camelCase property names for preset
    /// files.
    /// </summary>
    private static readonly JsonSerializerOptions PrettyJsonOptions = new(JsJsonOptions)
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// CSV column order after the "#" and family columns; each name is also the exact strategy
    /// property that is read.
    /// </summary>
    private static readonly string[] CsvColumns =
    {
        "Balance",
        "SystemQualityNumber",
        "SharpeRatio",
        "ProfitFactor",
        "MaxDrawdownPercent",
        "AnnualizedProfit",
        "MoneyProfitPerDay",
        "IsCriteriaPassed",
    };

    /// <summary>
    /// Parses each file on its own background thread with a large stack. It opens the file through
    /// the size check and waits on ParseAsync inside that thread. As in RunPipelineAsync, the task
    /// is cancelled only when the token was actually cancelled, and any other error faults it.
    /// </summary>
    private static Task<JsonNode?> LoadJsonAsync(string path, CancellationToken cancellationToken)
    {
        var tcs = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var worker = new Thread(() =>
        {
            try
            {
                CrashBreadcrumbs.Mark("LoadJsonAsync:thread-start", Path.GetFileName(path));
                using var stream = OpenBoundedCollectionStream(path);
                var json = JsonNode.ParseAsync(stream, cancellationToken: cancellationToken).GetAwaiter().GetResult();
                CrashBreadcrumbs.Mark("LoadJsonAsync:thread-parsed", Path.GetFileName(path));
                tcs.TrySetResult(json);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                tcs.TrySetCanceled(cancellationToken);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        },
        WorkerStackSize)
        {
            IsBackground = true,
            Name = "CollectionManagerJsonParse",
        };
        worker.Start();
        return tcs.Task;
    }
    /// <summary>
    /// Mutable per-indicator totals used only while one AnalyzeIndicatorFrequency call runs.
    /// </summary>
    private sealed class IndicatorFrequencyAccumulator
    {
        public IndicatorFrequencyAccumulator(string display)
        {
            Display = display;
        }

        /// <summary>
        /// The first spelling seen across all strategies, used as the display name.
        /// </summary>
        public string Display { get; }

        /// <summary>
        /// Every appearance, including repeats within a single strategy.
        /// </summary>
        public int Occurrences { get; set; }

        /// <summary>
        /// Number of strategies that contain the indicator at least once.
        /// </summary>
        public int Strategies { get; set; }

        /// <summary>
        /// Number of strategies where the indicator is included and appears more than its MaxCount.
        /// </summary>
        public int DuplicateStrategies { get; set; }
    }
}
