/*
 * Adds a licence guard to the source of a recognized EA. Analyze wraps the recognizer's verdict in
 * a Target, and Inject requires a recognized Target. Inject places the given block above OnInit, a
 * ProtCheckInit call as the first statement of OnInit, and optionally a tick-counted
 * ProtCheckLicense call at the top of OnTick. Every returned text passes through
 * Mql5TradeSafetyPatcher.Patch last, including a source that already holds Marker and so skips the
 * splice.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace AlraRen.Engine.EaEnhancement;

/// <summary>
/// Splices the protection block of <see cref="ProtectionService.ProtBuildProtectionBlock"/> into a
/// recognized EA: the block before OnInit, the licence check at the start of OnInit, a periodic
/// re-check in OnTick. Idempotent through <see cref="Marker"/>.
/// </summary>
public static class CommercialEaProtectionAdapter
{
    public const string Marker = "// ALRAREN_EA_PROTECTION_BLOCK v1";

    public enum EaVariant { SelnotoProMql5 }

    public sealed record Target(bool Recognized, EaVariant Variant, IReadOnlyList<string> Diagnostics);

    public static Target Analyze(string source, SelnotoMql5EaRecognizer recognizer)
    {
        var analysis = recognizer.Analyze(source);
        return new Target(analysis.IsRecognized, EaVariant.SelnotoProMql5, analysis.Diagnostics);
    }

    public static EnhancementResult Inject(ProtectionService protection, Target target, string source, string block, string variableName, string eaName, IReadOnlyDictionary<string, object?> options)
    {
        if (!target.Recognized) throw new InvalidOperationException("The source is not a recognized SELNOTO Pro EA.");
        if (source.Contains(Marker, StringComparison.Ordinal))
            return new EnhancementResult(Mql5TradeSafetyPatcher.Patch(source), [new("skip", "Protection block already present")]);

        var onInit = Regex.Match(source, @"^[ \t]*int\s+OnInit\s*\(\s*(?:void)?\s*\)\s*\{", RegexOptions.Multiline);
        if (!onInit.Success) throw new InvalidOperationException("The EA has no OnInit() to guard.");
        var changes = new List<EnhancementChange>();
        // The insertion into the OnInit body comes first because it lies after the match.
        // Inserting the block at onInit.Index first would shift the position of the opening brace.
        string code = source.Insert(onInit.Index + onInit.Length, "\n   if(!ProtCheckInit()) return(INIT_FAILED);")
            .Insert(onInit.Index, block.TrimEnd() + "\n\n");
        changes.Add(new("protection", $"Activation check on input '{variableName}' added before and into OnInit() for {eaName}"));

        // A missing tickInterval counts as 0 and disables the re-check. With 100, the EA calls
        // ProtCheckLicense on every 100th tick and removes itself when the check fails. A failMode
        // of "warn", in any case, also skips the re-check.
        int every = Convert.ToInt32(options.GetValueOrDefault("tickInterval") ?? 0, CultureInfo.InvariantCulture);
        var onTick = Regex.Match(code, @"^[ \t]*void\s+OnTick\s*\(\s*(?:void)?\s*\)\s*\{", RegexOptions.Multiline);
        if (every > 0 && onTick.Success && !string.Equals(options.GetValueOrDefault("failMode") as string, "warn", StringComparison.OrdinalIgnoreCase))
        {
            code = code.Insert(onTick.Index + onTick.Length, $"\n   static int protTicks=0;\n   if(++protTicks>={every}) {{ protTicks=0; if(!ProtCheckLicense()) {{ ExpertRemove(); return; }} }}");
            changes.Add(new("protection", $"Licence re-check every {every} ticks in OnTick()"));
        }

        return new EnhancementResult(Mql5TradeSafetyPatcher.Patch(code), changes);
    }
}
