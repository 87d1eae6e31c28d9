/*
 * Rewrites the text of a netting-account MQL5 EA so it selects, opens and reports only positions
 * carrying its own magic number. RunHedgingConversion normalizes the text and returns early when
 * the marker header is present. It then runs each enabled step in a fixed order on the text left
 * by the previous step. Each step returns new text plus a change record, or null when nothing
 * changed. Steps find method bodies by counting braces in InBody and insert shared MQL5 helpers
 * once, before class ActionTrade. The header step runs last, and its marker makes a second run a
 * no-op.
 */
using System.Text.RegularExpressions;

namespace AlraRen.Engine.EaEnhancement;

/// <summary>Text after one hedging step, and the change it made (null when it changed nothing).</summary>
public sealed record HedgingStepResult(string Text, EnhancementChange? Change);

/// <summary>
/// Converts a SELNOTO Pro MQL5 EA written for a netting account so that it trades only the
/// positions of its own magic on a hedging account. Every step detects its own earlier patch, so a
/// converted file converts to itself.
/// </summary>
public sealed class HedgingConversionEngine
{
    /// <summary>
    /// Serves both as the check in IsAlreadyHedged and as text in the header banner.
    /// </summary>
    private const string Marker = "HEDGING ACCOUNT PATCH";
    /// <summary>
    /// Signatures are regex fragments ending at the closing parenthesis. InBody appends the opening
    /// brace, so only definitions with a body match, never declarations ending in ';'.
    /// </summary>
    private const string AggregateSig = @"\bActionTrade\s*::\s*SetAggregatePosition\s*\([^)]*\)";
    private const string ManageOrderSig = @"\bActionTrade\s*::\s*ManageOrderSend\s*\([^)]*\)";
    private const string DetectClosingSig = @"\bActionTrade\s*::\s*DetectPositionClosing\s*\([^)]*\)";
    private const string PositionClassSig = @"\bclass\s+Position\b[^{;]*";
    private const string BlindSelect = @"PositionSelect\s*\(\s*_Symbol\s*\)";

    private const string SelectHelperSig = "bool HedgeSelectOwnPosition(string symbol,long magic)";
    /// <summary>
    /// Scans positions from the last index down, with PositionGetTicket(i) selecting each one in
    /// turn. It returns true while the first position matching both symbol and magic is still
    /// selected, so callers can read it with PositionGet* as they would after PositionSelect.
    /// </summary>
    private const string SelectHelper =
        "// HEDGING FIX: several positions may share a symbol; select the one that carries this magic.\n" +
        SelectHelperSig + "\n  {\n" +
        "   for(int i=PositionsTotal()-1; i>=0; i--)\n     {\n" +
        "      if(PositionGetTicket(i)==0)\n         continue;\n" +
        "      if(PositionGetString(POSITION_SYMBOL)==symbol && PositionGetInteger(POSITION_MAGIC)==magic)\n         return(true);\n" +
        "     }\n   return(false);\n  }\n\n";

    private const string ProfitHelperSig = "double HedgeClosedProfit(ulong positionId,double fallback)";
    /// <summary>
    /// Sums profit, commission and swap over the closed position's exit deals (OUT and OUT_BY). For
    /// example, profit 12.5, commission -1.0 and swap -0.3 give 11.2. A zero id, a failed history
    /// selection or no exit deals all return the caller's fallback.
    /// </summary>
    private const string ProfitHelper =
        "// HEDGING FIX: realized P&L of a closed position, summed over its exit deals.\n" +
        ProfitHelperSig + "\n  {\n" +
        "   if(positionId==0 || !HistorySelectByPosition((long)positionId))\n      return(fallback);\n" +
        "   double profit=0;\n   bool   closed=false;\n" +
        "   for(int i=HistoryDealsTotal()-1; i>=0; i--)\n     {\n" +
        "      ulong deal=HistoryDealGetTicket(i);\n      long  entry=HistoryDealGetInteger(deal,DEAL_ENTRY);\n" +
        "      if(entry!=DEAL_ENTRY_OUT && entry!=DEAL_ENTRY_OUT_BY)\n         continue;\n" +
        "      profit+=HistoryDealGetDouble(deal,DEAL_PROFIT)+HistoryDealGetDouble(deal,DEAL_COMMISSION)+HistoryDealGetDouble(deal,DEAL_SWAP);\n" +
        "      closed=true;\n     }\n   return(closed ? profit : fallback);\n  }\n\n";

    /// <summary>Null becomes empty; a leading BOM is dropped and CRLF/CR line ends become LF.</summary>
    public string NormalizeSourceText(string? text) =>
        (text ?? string.Empty).TrimStart('\uFEFF').Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');

    public bool IsAlreadyHedged(string code) => code.Contains(Marker, StringComparison.Ordinal);

    /// <summary>Every fix and the header, as the portfolio import applies them.</summary>
    public string AutoHedge(string source) => RunHedgingConversion(source, EnhancementOptions.AutoHedge()).Code;

    /// <summary>
    /// Applies the selected fixes in order, one change per applied fix, the header last. A source
    /// that already carries the header is returned normalized and unchanged.
    /// </summary>
    public EnhancementResult RunHedgingConversion(string source, EnhancementOptions options)
    {
        // Normalizing first means the marker check and every regex see LF-only text without a BOM.
        var code = NormalizeSourceText(source);
        if (IsAlreadyHedged(code))
            return new EnhancementResult(code, [new EnhancementChange("info", Marker + " header found; source left unchanged.")], false);

        var changes = new List<EnhancementChange>();
        // An enabled step replaces the text, and its change is recorded only when the text
        // actually differs.
        void Apply(bool on, Func<string, HedgingStepResult> step)
        {
            if (!on) return;
            var r = step(code);
            code = r.Text;
            if (r.Change is not null) changes.Add(r.Change);
        }

        // Order matters. The Identifier field must exist before its assignments are backfilled,
        // and both must exist before DetectPositionClosing is patched, because those steps skip
        // when the field is absent. The backfill regex also accepts the (ulong) cast that
        // FixTicketType adds earlier.
        Apply(options.MagicNumber is not null, c => SetMagicNumber(c, options.MagicNumber!.Value));
        Apply(options.FixTicketType, FixTicketType);
        Apply(options.FixAggregate, c => Step(c, SelectOwnPosition(c, AggregateSig), "patched", "SetAggregatePosition: magic-filtered position loop (HEDGING FIX)"));
        Apply(options.FixManageOrder, FixManageOrder);
        Apply(options.FixAddReduce, FixAddReduce);
        Apply(options.FixFloat, FixFloat);
        Apply(options.FixDetectClosing, HedgingAddIdentifierField);
        Apply(options.FixDetectClosing, HedgingBackfillIdentifierAssignments);
        Apply(options.FixDetectClosing, HedgingFixDetectPositionClosing);
        // The header reads the change list built so far, so it lists every fix applied in this
        // run.
        Apply(options.AddHeader, c => AddHeader(c, changes));
        return new EnhancementResult(code, changes);
    }

    /// <summary>Adds <c>ulong Identifier;</c> (the POSITION_IDENTIFIER) after the Ticket field of class Position.</summary>
    public HedgingStepResult HedgingAddIdentifierField(string framework)
    {
        // Any ulong Identifier declaration anywhere in the text counts as already added.
        if (Regex.IsMatch(framework, @"\bulong\s+Identifier\s*;")) return new(framework, null);
        // Inserts after the first Ticket line of the class body only, copying its indentation and
        // its gap between type and name. For example, "   ulong  Ticket;" gets "   ulong
        // Identifier;" on the next line.
        var text = InBody(framework, PositionClassSig, body => new Regex(@"^([ \t]*)(?:u?long|int)(\s+)Ticket\s*;[^\n]*\n", RegexOptions.Multiline)
            .Replace(body, m => m.Value + m.Groups[1].Value + "ulong" + m.Groups[2].Value + "Identifier;\n", 1));
        return Step(framework, text, "added", "Position: Identifier field (POSITION_IDENTIFIER)");
    }

    /// <summary>Resets and fills <c>Identifier</c> wherever the position's Ticket is reset or read.</summary>
    public HedgingStepResult HedgingBackfillIdentifierAssignments(string framework)
    {
        // Runs only when the field exists and no .Identifier assignment is present yet, so a
        // second run adds nothing.
        if (!Regex.IsMatch(framework, @"\bulong\s+Identifier\s*;") || Regex.IsMatch(framework, @"\.\s*Identifier\s*=")) return new(framework, null);
        // After each line of the form x.Ticket = 0; a line x.Identifier = 0; with the same
        // indentation and variable is added. The next replacement does the same for
        // POSITION_TICKET reads.
        var text = Regex.Replace(framework, @"^([ \t]*)(\w+)\.Ticket\s*=\s*0\s*;[^\n]*\n", "$0$1$2.Identifier = 0;\n", RegexOptions.Multiline);
        text = Regex.Replace(text, @"^([ \t]*)(\w+)\.Ticket\s*=\s*(?:\(ulong\)\s*)?PositionGetInteger\s*\(\s*POSITION_TICKET\s*\)\s*;[^\n]*\n",
            "$0$1$2.Identifier = (ulong)PositionGetInteger(POSITION_IDENTIFIER);\n", RegexOptions.Multiline);
        return Step(framework, text, "patched", "SetAggregatePosition: Identifier read from POSITION_IDENTIFIER");
    }

    /// <summary>DetectPositionClosing takes the closed position's realized P&amp;L from the deal history, not its stale floating profit.</summary>
    public HedgingStepResult HedgingFixDetectPositionClosing(string framework)
    {
        if (!Regex.IsMatch(framework, @"\bulong\s+Identifier\s*;")) return new(framework, null);
        // Splits the profit assignment into the position's id and a profit taken from history,
        // with position.Profit as the fallback.
        var text = InBody(framework, DetectClosingSig, body => Regex.Replace(body, @"^([ \t]*)double(\s+)oldProfit(\s*)=\s*position\.Profit\s*;[^\n]*\n",
            "$1ulong$2oldId$3= position.Identifier;\n$1double$2oldProfit$3= HedgeClosedProfit(oldId,position.Profit); // HEDGING FIX\n", RegexOptions.Multiline));
        // The profit helper is added only when the body changed, so the helper appears only where
        // it is called.
        if (text != framework) text = EnsureHelper(text, ProfitHelperSig, ProfitHelper);
        return Step(framework, text, "patched", "DetectPositionClosing: realized P&L read from deal history (HEDGING FIX)");
    }

    private static HedgingStepResult SetMagicNumber(string code, int magic)
    {
        // Keeps everything up to the equals sign and replaces the signed default. For example,
        // magic 4242 turns "= -7" into "= 4242".
        var text = Regex.Replace(code, @"(static\s+input\s+int\s+Magic_Number\s*=\s*)[+-]?\d+", "${1}" + magic.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return Step(code, text, "patched", "Magic_Number set to " + magic);
    }

    private static HedgingStepResult FixTicketType(string code)
    {
        // Changes a long or int type before a Ticket field to ulong, and casts POSITION_TICKET
        // reads assigned to .Ticket.
        var text = Regex.Replace(code, @"\b(?:long|int) ?(\s+Ticket\s*;)", "ulong$1");
        text = Regex.Replace(text, @"(\.Ticket\s*=\s*)(PositionGetInteger\s*\(\s*POSITION_TICKET\s*\))", "$1(ulong)$2");
        return Step(code, text, "patched", "Position.Ticket is ulong");
    }

    /// <summary>Replaces the blind PositionSelect(_Symbol) in one ActionTrade method by the magic-filtered helper.</summary>
    private static string SelectOwnPosition(string code, string signature)
    {
        // MagicExpression runs before the body is searched, so a text with neither magic name
        // throws even if the method has no blind select.
        var magic = MagicExpression(code);
        var text = InBody(code, signature, body => Regex.Replace(body, BlindSelect, "HedgeSelectOwnPosition(_Symbol," + magic + ")"));
        return text == code ? code : EnsureHelper(text, SelectHelperSig, SelectHelper);
    }

    private static HedgingStepResult FixManageOrder(string code)
    {
        var text = SelectOwnPosition(code, ManageOrderSig);
        var magic = MagicExpression(text);
        // When the body sets no request.magic, one assignment is inserted after the first
        // request.symbol line, at the same indentation.
        text = InBody(text, ManageOrderSig, body => Regex.IsMatch(body, @"request\.magic\s*=") ? body
            : new Regex(@"^([ \t]*)request\.symbol\s*=[^;\n]*;[^\n]*\n", RegexOptions.Multiline).Replace(body, "$0$1request.magic        = " + magic + ";\n", 1));
        return Step(code, text, "patched", "ManageOrderSend: magic-filtered position selection and request.magic (HEDGING FIX)");
    }

    /// <summary>Adding opens a new position; a reverse closes only the owned volume.</summary>
    private static HedgingStepResult FixAddReduce(string code)
    {
        var text = InBody(code, ManageOrderSig, body =>
        {
            // Both rewrites tell the two request.position = ticket lines apart only by their
            // trailing // Adding and // Reverse comments.
            body = Regex.Replace(body, @"request\.position\s*=\s*ticket\s*;\s*//\s*Adding\b[^\n]*", "request.position=0; // Adding: a new position on hedging (HEDGING FIX)");
            return Regex.Replace(body, @"request\.position\s*=\s*ticket\s*;\s*//\s*Reverse\b[^\n]*",
                "{ orderLots=volume; request.volume=orderLots; request.position=ticket; } // Reverse: close only the owned volume (HEDGING FIX)");
        });
        return Step(code, text, "patched", "ManageOrderSend: adding opens a new position, reverse closes only the owned volume");
    }

    private static HedgingStepResult FixFloat(string code)
    {
        // Uses the EA's own double epsilon when one is declared, otherwise 0.000001. For example,
        // volume==orderLots becomes MathAbs(volume-orderLots)<epsilon.
        var epsilon = Regex.IsMatch(code, @"\bdouble\s+epsilon\s*;") ? "epsilon" : "0.000001";
        var text = Regex.Replace(code, @"\bvolume\s*==\s*orderLots\b", "MathAbs(volume-orderLots)<" + epsilon);
        return Step(code, text, "patched", "ManageOrderSend: exact lot comparison replaced with epsilon-safe MathAbs");
    }

    /// <summary>The banner goes before the first #property line (after any leading comment banner).</summary>
    private static HedgingStepResult AddHeader(string code, IReadOnlyList<EnhancementChange> applied)
    {
        var lines = string.Concat(applied.Select(c => "//|  - " + c.Text + "\n"));
        var banner = "//+------------------------------------------------------------------+\n" +
                     "//| " + Marker + ": trades only the positions of its own magic\n" +
                     "//| on a hedging account (ACCOUNT_MARGIN_MODE_RETAIL_HEDGING).\n" + lines +
                     "//+------------------------------------------------------------------+\n";
        var property = Regex.Match(code, @"^#property\b", RegexOptions.Multiline);
        return Step(code, code.Insert(property.Success ? property.Index : 0, banner), "added", Marker + " header");
    }

    /// <summary>
    /// Comparing the text before and after is how each step reports "no change", which keeps
    /// re-runs free of duplicate change records.
    /// </summary>
    private static HedgingStepResult Step(string before, string after, string tag, string text) =>
        new(after, after == before ? null : new EnhancementChange(tag, text));

    /// <summary>The portfolio framework has already renamed Magic_Number to the per-instance m_magic.</summary>
    private static string MagicExpression(string code)
    {
        if (Regex.IsMatch(code, @"\bm_magic\b")) return "m_magic";
        if (Regex.IsMatch(code, @"\bMagic_Number\b")) return "Magic_Number";
        throw new InvalidOperationException("No Magic_Number found; positions cannot be filtered by magic.");
    }

    /// <summary>Rewrites the body of the first definition matching <paramref name="signature"/>; brace depth finds its end.</summary>
    private static string InBody(string code, string signature, Func<string, string> rewrite)
    {
        // The first match anywhere in the text is used, without anchoring to line starts. The
        // rewritten span runs from just after the opening brace through the matching closing
        // brace, so the closing brace stays part of the body text.
        var m = Regex.Match(code, signature + @"\s*\{");
        if (!m.Success) return code;
        int start = m.Index + m.Length, depth = 1, i = start;
        for (; i < code.Length && depth > 0; i++)
        {
            if (code[i] == '{') depth++;
            else if (code[i] == '}') depth--;
        }
        return code[..start] + rewrite(code[start..i]) + code[i..];
    }

    /// <summary>Puts a helper function once before <c>class ActionTrade</c>, whose methods call it.</summary>
    private static string EnsureHelper(string code, string signature, string helper)
    {
        if (code.Contains(signature, StringComparison.Ordinal)) return code;
        // The lookahead skips a forward declaration such as "class ActionTrade;", so the helper
        // lands before the column-0 class definition.
        var anchor = Regex.Match(code, @"^class\s+ActionTrade\b(?!\s*;)", RegexOptions.Multiline);
        if (!anchor.Success) throw new InvalidOperationException("class ActionTrade not found; the hedging helpers have no place.");
        return code.Insert(anchor.Index, helper);
    }
}
