/*
 * Builds one MQL5 portfolio expert-advisor source out of several single-strategy sources, and
 * provides the text-patching and diagnostic helpers used along the way. Generate takes the shared
 * framework from the first file and patches it so each ActionTrade carries its own magic number.
 * It merges indicator classes found in every file and renames each file's GetStrategy to an
 * indexed function. It then emits inputs, framework, helper blocks, a switch-based StrategyManager
 * and event handlers that drive an array of traders, with g_activeStrategyIndex telling the
 * dispatcher which strategy is being initialized. Most edits are regex or ordinal replacements
 * that leave the text unchanged when their anchor is missing.
 */
using System.Text.RegularExpressions;

namespace AlraRen.Engine.EaEnhancement;

public sealed class IndicatorAndFrameworkService
{
    /// <summary>
    /// Collaborators are fixed at construction; when the portfolio service is defaulted it is built
    /// around the same hedging engine instance stored here, so both share one engine.
    /// </summary>
    private readonly PortfolioMergeService _portfolio;
    private readonly MoneyManagementInjector _mmInjector;
    private readonly HedgingConversionEngine _hedging;
    private readonly DashboardInjector _dashboard;
    private readonly MetadataService _metadata;

    /// <summary>
    /// Every dependency is optional and a null argument gets a default instance, so the service can
    /// be created with no arguments.
    /// </summary>
    public IndicatorAndFrameworkService(
        PortfolioMergeService? portfolio = null,
        HedgingConversionEngine? hedging = null,
        MoneyManagementInjector? mmInjector = null,
        DashboardInjector? dashboard = null,
        MetadataService? metadata = null)
    {
        // The hedging engine is resolved first because the default PortfolioMergeService on the
        // next line takes it as its constructor argument.
        _hedging = hedging ?? new HedgingConversionEngine();
        _portfolio = portfolio ?? new PortfolioMergeService(_hedging);
        _mmInjector = mmInjector ?? new MoneyManagementInjector();
        _dashboard = dashboard ?? new DashboardInjector();
        _metadata = metadata ?? new MetadataService();
    }

    /// <summary>
    /// Gives ActionTrade a per-instance magic number: a field, a SetMagic setter and a zero
    /// initialization in the constructor, each added only when not already present, so calling this
    /// twice leaves the text as after the first call. It then routes every Magic_Number reference
    /// to that field.
    /// </summary>
    public string PatchFrameworkMagic(string framework)
    {
        // Normalization runs first because each regex below anchors on '\n' line breaks and on
        // exact line starts such as "\nclass ActionTrade\n".
        framework = _hedging.NormalizeSourceText(framework);
        // The word-boundary check means only the exact token m_magic counts as present; a longer
        // identifier containing it does not stop the insertion.
        if (!Regex.IsMatch(framework, @"\bm_magic\b"))
        {
            // The lazy match stops at the first "double epsilon;" line after the ActionTrade
            // header, and the count of 1 inserts the field once, directly after that line; without
            // that header or line nothing changes.
            framework = new Regex(@"(\nclass ActionTrade\n[\s\S]*?\n\s*double\s+epsilon;\n)", RegexOptions.CultureInvariant).Replace(framework, "$1   int               m_magic;\n", 1);
        }
        if (!Regex.IsMatch(framework, @"SetMagic\s*\(\s*int\s+magic\s*\)"))
        {
            // The setter goes right after the first "public:" line following the class header, so
            // it is publicly callable; the generated OnInit calls SetMagic on each trader.
            framework = new Regex(@"(\nclass ActionTrade\n[\s\S]*?\npublic:\n)", RegexOptions.CultureInvariant).Replace(framework, "$1   void              SetMagic(int magic) { m_magic = magic; }\n", 1);
        }
        if (!Regex.IsMatch(framework, @"m_magic\s*=\s*0\s*;"))
        {
            // Only matches a constructor whose body starts with the epsilon assignment; any other
            // constructor shape leaves m_magic without this explicit zeroing.
            framework = new Regex(@"(void\s+ActionTrade::ActionTrade\(void\)\n\s*\{\n\s*epsilon\s*=\s*0\.000001;\n)", RegexOptions.CultureInvariant).Replace(framework, "$1   m_magic  = 0;\n", 1);
        }
        // Applied to the whole framework text, so every whole-word Magic_Number, not only those
        // inside ActionTrade, becomes m_magic.
        return Regex.Replace(framework, @"\bMagic_Number\b", "m_magic", RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Prepares the first file's framework for multi-strategy output: magic patching, then removal
    /// of the framework's own StrategyManager so Generate can emit a dispatcher, then string,
    /// entry-size and hedging rewrites. Each hedging pass returns a result whose Text feeds the
    /// next pass.
    /// </summary>
    public string PatchFrameworkForDispatch(string framework)
    {
        framework = PatchFrameworkMagic(framework);
        // The class body match is [^}]*, so it only removes a StrategyManager declaration whose
        // body contains no '}' of its own; a marker comment is left in its place.
        framework = Regex.Replace(framework, @"class\s+StrategyManager\s*\{[^}]*\}\s*;", "// [StrategyManager dispatcher class declared below]", RegexOptions.CultureInvariant);
        // Removes only a declaration ending in ';' with no '{' before it; a GetStrategy definition
        // with a body does not match and stays.
        framework = Regex.Replace(framework, @"Strategy\s*\*\s*StrategyManager::GetStrategy[^;{]*;", string.Empty, RegexOptions.CultureInvariant);
        framework = PatchFrameworkStringFixes(framework);
        framework = WireNativeEntrySizeMode(framework);
        framework = _hedging.HedgingAddIdentifierField(framework).Text;
        framework = _hedging.HedgingBackfillIdentifierAssignments(framework).Text;
        framework = _hedging.HedgingFixDetectPositionClosing(framework).Text;
        return framework;
    }

    /// <summary>
    /// Applies a fixed list of exact, case-sensitive text swaps, each stored as a pair of find text
    /// and replacement text. Each pair removes IntegerToString(...) wrappers around one or more
    /// operands and concatenates the values with '+' directly; one pair turns
    /// Slot[slot].IntegerToString(IndicatorName) into Slot[slot].IndicatorName followed by padding
    /// spaces. Text that does not match a pair exactly, even by one space, is left untouched.
    /// </summary>
    public string PatchFrameworkStringFixes(string framework)
    {
        string[][] pairs =
        [
            ["string message=IntegerToString(IndicatorName) + \" \"", "string message=IndicatorName+\" \""],
            ["string format=IntegerToString(sFr1) + \"    \" + IntegerToString(sFr0)", "string format=sFr1+\"    \"+sFr0"],
            ["string format=\"\\n%-40s \" + IntegerToString(sFr)+\"    \" + IntegerToString(sFr)+\"    \" + IntegerToString(sFr)", "string format=\"\\n%-40s \"+sFr+\"    \"+sFr+\"    \"+sFr"],
            ["\"Stop Loss: \" + IntegerToString(stopLoss)+\"\\n\"", "\"Stop Loss: \"+stopLoss+\"\\n\""],
            ["\"Take Profit: \" + IntegerToString(takeProfit)+\"\\n\"", "\"Take Profit: \"+takeProfit+\"\\n\""],
            ["\"Break Even: \" + IntegerToString(breakEven)+\"\\n\\n\"", "\"Break Even: \"+breakEven+\"\\n\\n\""],
            ["\"Martingale: \" + IntegerToString(martingale)+\"\\n\\n\"", "\"Martingale: \"+martingale+\"\\n\\n\""],
            ["Slot[slot].IntegerToString(IndicatorName) + \"\\n\" +", "Slot[slot].IndicatorName                             + \"\\n\" +"],
            ["text+=\", \\\"\" + IntegerToString(PosComment)+\"\\\"\"", "text+=\", \\\"\"+PosComment+\"\\\"\""],
            ["\"Period: \" + IntegerToString(period) + \"\\n\"", "\"Period: \"+period+\"\\n\""],
            ["IntegerToString(expertMagic)+\"_\" + IntegerToString(time)+\"_\" + IntegerToString(rnd)+\".log\"", "IntegerToString(expertMagic)+\"_\"+time+\"_\"+rnd+\".log\""],
            ["\"Indicator values: \" + dataSet[0].IntegerToString(Chart) + \", Time last bar: \" + IntegerToString(timeLastBar)", "\"Indicator values: \" + dataSet[0].Chart + \", Time last bar: \" + timeLastBar"],
            ["\"ManageOrderSend: \" + IntegerToString(_Symbol)+\", Type=", "\"ManageOrderSend: \"+_Symbol+\", Type="],
            ["stopMessage=\"Activated StopLoss=\" + IntegerToString(closePriceText)", "stopMessage=\"Activated StopLoss=\"+closePriceText"],
            ["stopMessage=\"Activated TakeProfit=\" + IntegerToString(closePriceText)", "stopMessage=\"Activated TakeProfit=\"+closePriceText"],
            ["string message=IntegerToString(account)", "string message=account"],
        ];
        // Pairs are applied in array order, each over the output of the previous one; every
        // occurrence of a find text is replaced.
        foreach (var pair in pairs)
        {
            framework = framework.Replace(pair[0], pair[1], StringComparison.Ordinal);
        }

        return framework;
    }

    /// <summary>
    /// Makes strategies follow the portfolio-wide entry size mode instead of their own hardcoded
    /// setting.
    /// </summary>
    public string WireNativeEntrySizeMode(string framework)
    {
        // After each ReducingLots assignment, a line assigning the global UseAccountPercentEntry
        // to the strategy is appended, with the original line re-emitted in canonical spacing.
        framework = Regex.Replace(
            framework,
            @"strategy\.ReducingLots\s*=\s*ReducingAmount\s*;",
            "strategy.ReducingLots = ReducingAmount;\n   strategy.UseAccountPercentEntry = UseAccountPercentEntry; // GARRADEX: portfolio Entry_Size_Mode",
            RegexOptions.CultureInvariant);
        // Rewrites any literal true/false assignment of UseAccountPercentEntry to read the global;
        // the line inserted just above already uses the global, so this pattern does not match it.
        framework = Regex.Replace(
            framework,
            @"strategy\.UseAccountPercentEntry\s*=\s*(true|false)\s*;",
            "strategy.UseAccountPercentEntry = UseAccountPercentEntry;",
            RegexOptions.CultureInvariant);
        return framework;
    }

    /// <summary>
    /// Convenience overload: with the code serving as its own file content and no input
    /// descriptors, only the signature rename and the Magic_Number substitution take effect.
    /// </summary>
    public string RenameGetStrategy(string code, int strategyIndex = 0) =>
        RenameGetStrategy(code, strategyIndex, code, Array.Empty<StrategyInputDescriptor>(), false);

    /// <summary>
    /// Turns one file's StrategyManager::GetStrategy(void) into a free function
    /// GetStrategy_{index}(int overrideMagic), so the dispatcher can pass Base_Magic_Number +
    /// index. Strategy inputs are then either compiled in as const locals (hidden mode) or renamed
    /// to their prefixed per-strategy global names.
    /// </summary>
    public string RenameGetStrategy(string funcText, int index, string fileContent, IEnumerable<StrategyInputDescriptor> stratInputs, bool hideStratInputs)
    {
        // Exact, case-sensitive text match: a signature written with different spacing is not
        // renamed, but the rest of the method still runs.
        string renamed = funcText.Replace("Strategy *StrategyManager::GetStrategy(void)", $"Strategy *GetStrategy_{index}(int overrideMagic)", StringComparison.Ordinal);
        // Every whole-word Magic_Number inside the function now reads the parameter, so each
        // strategy builds with the magic the dispatcher hands it.
        renamed = Regex.Replace(renamed, @"\bMagic_Number\b", "overrideMagic", RegexOptions.CultureInvariant);
        // Header descriptors are group labels and are dropped before either branch.
        var descriptors = stratInputs.Where(x => !x.IsHeader).ToArray();
        // Hidden mode declares the inputs as constants inside the function instead of renaming
        // them, so the function keeps using the original variable names.
        if (hideStratInputs)
        {
            if (descriptors.Length == 0)
            {
                // With nothing to lock, the renamed function is returned without the parameter
                // banner.
                return renamed;
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"   // -- Strategy {index} params (locked: strategy inputs hidden) --");
            foreach (var input in descriptors)
            {
                // Only a type of "double", in any letter case, keeps double; every other type,
                // including bool or string, is emitted as int. For example a descriptor of type
                // "int", name "Period", default "14", comment "MA period" yields "const int Period
                // = 14; // MA period", with the type padded to 8 and the name to 28 columns.
                string mqlType = string.Equals(input.Type, "double", StringComparison.OrdinalIgnoreCase) ? "double" : "int";
                sb.Append("   const ").Append(mqlType.PadRight(8)).Append(' ').Append(input.VarName.PadRight(28)).Append("= ").Append(input.DefaultValue).Append("; // ").AppendLine(input.Comment);
            }
            sb.AppendLine("   // ----------------------------------------------------------");
            // Inserts the block after the first '{' that is followed by whitespace and a newline,
            // normally the function's opening brace; $1 restores that whitespace after the block,
            // and the count of 1 touches only that brace.
            renamed = new Regex(@"\{(\s*\n)", RegexOptions.CultureInvariant).Replace(renamed, "{\n" + sb + "$1", 1);
            return renamed;
        }

        // Renames run from the longest variable name down, and each is whole-word, so renaming
        // "Period" does not alter "Period2".
        foreach (var input in descriptors.OrderByDescending(x => x.VarName.Length))
        {
            renamed = Regex.Replace(renamed, string.Concat("\\b", Regex.Escape(input.VarName), "\\b"), input.PrefixedName, RegexOptions.CultureInvariant);
        }

        return renamed;
    }

    /// <summary>
    /// Adds an early return when the indicator has no bars, placed right after "Data =
    /// GetPointer(dataSet);" at the top of ClassName::Calculate(DataSet &amp;dataSet). Returns the
    /// code unchanged when no class name is given, when the guard comment text is already present,
    /// or when Calculate does not begin in that exact shape.
    /// </summary>
    public string GuardIndicatorCalculateAgainstEmptyData(string code, string? className = null)
    {
        if (string.IsNullOrWhiteSpace(className))
        {
            return code;
        }
        // The check looks for the guard's own comment text, which keeps repeated calls from
        // stacking guards.
        if (code.Contains("v53: no history yet for this indicator", StringComparison.Ordinal))
        {
            return code;
        }
        var pattern = new Regex(
            @"(void\s+" + Regex.Escape(className!) + @"::Calculate\s*\(\s*DataSet\s*&\s*dataSet\s*\)\s*\n\s*\{\s*\n\s*Data\s*=\s*GetPointer\(dataSet\)\s*;\s*\n)",
            RegexOptions.CultureInvariant);
        if (!pattern.IsMatch(code))
        {
            return code;
        }
        // $1 keeps the matched method head; the guard becomes the first statement after the Data
        // assignment, and only the first matching Calculate is changed.
        var injection = "$1   if(Data.Bars <= 0) return; // v53: no history yet for this indicator's (possibly retargeted) symbol — skip safely instead of array-out-of-range\n";
        return pattern.Replace(code, injection, 1);
    }

    /// <summary>
    /// Returns the distinct indicator class names found in a single source text, using the same
    /// extraction as the multi-file path.
    /// </summary>
    public IReadOnlyList<string> ExtractAllIndicatorClasses(string code)
    {
        return ExtractIndicatorClassDefinitions([code])
            .Select(x => x.Name)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    public IReadOnlyList<IndicatorClassDefinition> ExtractIndicatorClassDefinitions(IEnumerable<string> files)
    {
        return ExtractIndicatorClassDefinitionsCore(files);
    }

    /// <summary>
    /// This overload does not insert class code: it appends a BEGIN/END block of comment lines, one
    /// "// indicator-class: Name" per distinct name. For ["A","B"] it appends the BEGIN marker, "//
    /// indicator-class: A", "// indicator-class: B" and the END marker. Once the BEGIN marker is
    /// present, later calls return the framework unchanged, even with new names.
    /// </summary>
    public string MergeIndicatorClassesIntoFramework(string framework, IEnumerable<string> indicatorClasses)
    {
        var classes = indicatorClasses.Distinct(StringComparer.Ordinal).ToArray();
        if (classes.Length == 0)
        {
            return framework;
        }

        var marker = "// GARRADEX_INDICATOR_CLASSES_BEGIN\n";
        if (framework.Contains(marker, StringComparison.Ordinal))
        {
            return framework;
        }

        return framework + "\n" + marker + string.Join("\n", classes.Select(x => "// indicator-class: " + x)) + "\n// GARRADEX_INDICATOR_CLASSES_END\n";
    }

    /// <summary>
    /// Inserts the code of indicator classes that the framework lacks and registers them in the
    /// factory. Names already declared as "class X : public Indicator" are skipped, and only the
    /// first definition per name is used.
    /// </summary>
    public string MergeIndicatorClassesIntoFramework(string framework, IEnumerable<IndicatorClassDefinition> definitions)
    {
        var alreadyDefined = new HashSet<string>(
            Regex.Matches(framework, @"\bclass\s+(\w+)\s*:\s*public\s+Indicator\b", RegexOptions.CultureInvariant).Cast<Match>().Select(m => m.Groups[1].Value),
            StringComparer.Ordinal);

        var missing = definitions
            .Where(d => !alreadyDefined.Contains(d.Name))
            .GroupBy(d => d.Name, StringComparer.Ordinal)
            .Select(g => g.First())
            .ToArray();
        if (missing.Length == 0)
        {
            return framework;
        }

        // Class bodies go immediately before the IndicatorManager class; when that text is absent
        // no bodies are inserted, but factory lines below are still attempted.
        int classManagerIdx = framework.IndexOf("class IndicatorManager", StringComparison.Ordinal);
        if (classManagerIdx >= 0)
        {
            // Each body is preceded by a banner comment naming the class, and bodies are separated
            // by blank lines.
            var classBlock = string.Join("\n\n", missing.Select(d =>
                "//+--[ Auto-merged: " + d.Name + " ]------------------------------------------+\n" + d.Body));
            framework = framework.Substring(0, classManagerIdx) + classBlock + "\n\n" + framework.Substring(classManagerIdx);
        }

        // Classes without a factory name get no factory line; for the others a line like
        // if(indicatorName == "Name") return new Class(slotType); is built.
        var factoryInserts = missing
            .Where(d => !string.IsNullOrWhiteSpace(d.FactoryName))
            .Select(d => $"   if(indicatorName == \"{d.FactoryName}\") return new {d.Name}(slotType);")
            .ToArray();
        if (factoryInserts.Length > 0)
        {
            // Takes the first "return NULL;" directly followed by a closing brace anywhere in the
            // framework, treated here as the factory's fallback return.
            var nullMatch = Regex.Match(
                framework,
                @"\n\s*return\s+NULL\s*;\s*\n\s*\}",
                RegexOptions.CultureInvariant);
            if (nullMatch.Success)
            {
                // Insertion at the match index, which is the newline before "return NULL", places
                // the new lines just above that return, so they are tested before the fallback.
                framework = framework.Insert(nullMatch.Index, "\n" + string.Join("\n", factoryInserts));
            }
        }

        return framework;
    }

    /// <summary>
    /// Scans each source for classes deriving from Indicator and captures, for each, the class
    /// declaration plus the out-of-class method definitions that follow it, plus the name the
    /// factory uses to create it. Braces are counted raw, so braces inside strings or comments
    /// affect the depth. The first definition seen for a name, across all files in order, is kept.
    /// </summary>
    private static IReadOnlyList<IndicatorClassDefinition> ExtractIndicatorClassDefinitionsCore(IEnumerable<string> fileContents)
    {
        // Framework names listed here are skipped even if their headers match the Indicator
        // pattern.
        var frameworkNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "BarClosing", "BarOpening", "NBarsExit", "IndicatorSlot", "IndicatorManager"
        };
        var definitions = new Dictionary<string, IndicatorClassDefinition>(StringComparer.Ordinal);
        foreach (var rawContent in fileContents)
        {
            // Line endings become '\n' so the "\nclass " search and the regexes work on CRLF and
            // lone-CR files alike.
            var content = rawContent.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\r", "\n", StringComparison.Ordinal);
            int searchStart = 0;
            while (true)
            {
                // A class must start at the beginning of a line preceded by '\n', so a class on
                // the very first line of a file is never found.
                int classMarker = content.IndexOf("\nclass ", searchStart, StringComparison.Ordinal);
                if (classMarker < 0)
                {
                    break;
                }
                int headerEnd = content.IndexOf('\n', classMarker + 1);
                // Only the header line itself is tested, so a base clause written on the following
                // line is not recognized.
                int headerSearchTo = headerEnd < 0 ? content.Length : headerEnd;
                var headerMatch = Regex.Match(
                    content.Substring(classMarker + 1, headerSearchTo - (classMarker + 1)),
                    @"class\s+(\w+)\s*:\s*public\s+Indicator\b",
                    RegexOptions.CultureInvariant);
                if (!headerMatch.Success)
                {
                    // Advancing by two moves past the '\n' and the 'c' of this marker, so the same
                    // "\nclass " is not found again.
                    searchStart = classMarker + 2;
                    continue;
                }
                string className = headerMatch.Groups[1].Value;
                if (frameworkNames.Contains(className))
                {
                    searchStart = classMarker + 2;
                    continue;
                }

                // The first '{' after the header, possibly on a later line, is taken as the start
                // of the class body.
                int bodyOpenBrace = content.IndexOf('{', classMarker);
                if (bodyOpenBrace < 0)
                {
                    searchStart = classMarker + 2;
                    continue;
                }
                // Depth starts at 1 for the opening brace; scan ends one past the matching '}', or
                // at the end of the text when braces never balance.
                int depth = 1, scan = bodyOpenBrace + 1;
                for (; scan < content.Length && depth > 0; scan++)
                {
                    if (content[scan] == '{') depth++;
                    else if (content[scan] == '}') depth--;
                }
                int classEnd = scan;

                var strategyManagerMarker = "Strategy *StrategyManager::GetStrategy(void)";
                // Method collection stops at the file's GetStrategy definition, or at the end of
                // the file when it is absent, so strategy code is never swallowed into an
                // indicator body.
                int cutoff = content.IndexOf(strategyManagerMarker, classEnd, StringComparison.Ordinal);
                if (cutoff < 0)
                {
                    cutoff = content.Length;
                }

                // Each pass finds the next "ClassName::" occurrence, brace-matches its body and
                // extends classEnd to its end; the loop stops when no further occurrence or '{'
                // lies before the cutoff.
                for (int methodSearch = classEnd; methodSearch < cutoff;)
                {
                    int methodStart = content.IndexOf(className + "::", methodSearch, StringComparison.Ordinal);
                    if (methodStart < 0 || methodStart >= cutoff)
                    {
                        break;
                    }
                    int methodBraceOpen = content.IndexOf('{', methodStart);
                    if (methodBraceOpen < 0 || methodBraceOpen >= cutoff)
                    {
                        break;
                    }
                    int methodDepth = 1, methodScan = methodBraceOpen + 1;
                    // Method brace matching is bounded by the cutoff instead of the text length,
                    // so an unbalanced method ends at the cutoff.
                    for (; methodScan < cutoff && methodDepth > 0; methodScan++)
                    {
                        if (content[methodScan] == '{') methodDepth++;
                        else if (content[methodScan] == '}') methodDepth--;
                    }
                    classEnd = methodScan;
                    methodSearch = methodScan;
                }

                // The body is one contiguous slice from the class header to the last collected
                // method, so any text lying between those pieces is included as well.
                string body = content.Substring(classMarker + 1, classEnd - (classMarker + 1)).TrimEnd();
                // The empty-data guard is added to the extracted copy here, so merged classes
                // carry it even when the source did not.
                body = GuardIndicatorCalculateAgainstEmptyDataForClass(body, className);

                string? factoryName = null;
                // The factory is searched in the whole file, once per class found.
                int factoryMarker = content.IndexOf("IndicatorManager::CreateIndicator", StringComparison.Ordinal);
                if (factoryMarker >= 0)
                {
                    // The factory slice ends at the first line that starts with '}' after the
                    // marker, or at the end of the file.
                    int factoryClose = content.IndexOf("\n}", factoryMarker, StringComparison.Ordinal);
                    if (factoryClose < 0)
                    {
                        factoryClose = content.Length;
                    }
                    var factorySlice = content.Substring(factoryMarker, factoryClose - factoryMarker);
                    var factoryLines = factorySlice.Split('\n');
                    for (int i = 0; i < factoryLines.Length; i++)
                    {
                        var line = factoryLines[i];
                        if (line.Contains("return new " + className, StringComparison.Ordinal))
                        {
                            // The slice before the matching line ends with a newline, so the first
                            // item of the reversed split is empty and the two lines directly
                            // above, nearest first, are the ones searched for an indicatorName ==
                            // "..." test.
                            var lookbackLines = factorySlice.Substring(0, factorySlice.IndexOf(line, StringComparison.Ordinal)).Split('\n').Reverse().Take(3);
                            foreach (var prev in lookbackLines)
                            {
                                var nmMatch = Regex.Match(prev, @"indicatorName\s*==\s*""([^""]+)""", RegexOptions.CultureInvariant);
                                if (nmMatch.Success)
                                {
                                    factoryName = nmMatch.Groups[1].Value;
                                    break;
                                }
                            }
                            // Only the first line returning this class is examined; if no name is
                            // found nearby, the factory name stays null.
                            break;
                        }
                    }
                }

                // A name already seen in an earlier file keeps its first definition.
                if (!definitions.ContainsKey(className))
                {
                    definitions.Add(className, new IndicatorClassDefinition(className, body, factoryName));
                }
                // Searching resumes just after this class header, not after its body, so a
                // "\nclass " inside the captured range is still visited.
                searchStart = classMarker + 2;
            }
        }

        return definitions.Values.ToArray();
    }

    /// <summary>
    /// Class-level form of the empty-data guard; it is skipped when "Data.Bars &lt;= 0" already
    /// appears anywhere in the body, and it writes a shorter trailing comment than the public
    /// method.
    /// </summary>
    private static string GuardIndicatorCalculateAgainstEmptyDataForClass(string classBody, string className)
    {
        if (classBody.Contains("Data.Bars <= 0", StringComparison.Ordinal))
        {
            return classBody;
        }
        var pattern = new Regex(
            @"(void\s+" + Regex.Escape(className) + @"::Calculate\s*\(\s*DataSet\s*&\s*dataSet\s*\)\s*\n\s*\{\s*\n\s*Data\s*=\s*GetPointer\(dataSet\)\s*;\s*\n)",
            RegexOptions.CultureInvariant);
        if (!pattern.IsMatch(classBody))
        {
            return classBody;
        }
        return pattern.Replace(classBody, "$1   if(Data.Bars <= 0) return; // v53: no history yet for this indicator\n", 1);
    }

    /// <summary>
    /// Plain concatenation: the framework, a newline, then the functions separated by blank lines,
    /// with no patching.
    /// </summary>
    public string Generate(string framework, IEnumerable<string> strategyFunctions)
    {
        return framework + "\n" + string.Join("\n\n", strategyFunctions);
    }

    /// <summary>
    /// Multi-strategy portfolio generation. Each strategy is assigned a unique magic number
    /// (BaseMagic + index) — no conflict because framework ActionTrade now has SetMagic().
    ///
    ///   • Strategy GetStrategy functions renamed to GetStrategy_0(overrideMagic), GetStrategy_1, etc.
    ///   • StrategyManager dispatcher class added with switch on global g_activeStrategyIndex.
    ///   • Each ActionTrade instance gets SetMagic(Base_Magic_Number + index) before OnInit.
    /// </summary>
    public string Generate(IReadOnlyList<PortfolioFile> uploadedFiles, PortfolioGenerateOptions opts)
    {
        // At least one file is required; the framework comes from uploadedFiles[0], so an empty
        // list fails at that index.
        int n = uploadedFiles.Count;

        // ── Step 1: take framework from file[0] ─────────────────────────
        string framework = _portfolio.ExtractFramework(uploadedFiles[0].Content);
        // Dispatch patching must precede the emission below, which adds its own StrategyManager
        // and relies on ActionTrade.SetMagic.
        framework = PatchFrameworkForDispatch(framework);

        // ── Step 1.5: merge non-builtin indicator classes from every file ─
        var indClassDefs = ExtractIndicatorClassDefinitions(uploadedFiles.Select(f => f.Content));
        // Definitions are gathered from every file, including the first, and only classes the
        // framework does not already declare are merged.
        framework = MergeIndicatorClassesIntoFramework(framework, indClassDefs);

        // ── Step 2: extract enum DataPeriod from framework (stays in global scope) ─
        string enumDataPeriod = string.Empty;
        // The enum body match is [^}]*; the enum is cut out of the framework and emitted after the
        // PORTFOLIO_SIZE define, before the input declarations, which themselves come before the
        // framework in the output.
        var enumMatch = Regex.Match(framework, @"enum\s+DataPeriod\s*\{[^}]*\}\s*;\s*", RegexOptions.CultureInvariant);
        if (enumMatch.Success)
        {
            enumDataPeriod = enumMatch.Value;
            framework = framework.Substring(0, enumMatch.Index) + framework.Substring(enumMatch.Index + enumMatch.Length);
        }

        // ── Step 3: extract strategy inputs (renamed with strategy index prefix) ─
        var inputSets = uploadedFiles.Select((f, i) => _portfolio.ExtractStrategyInputs(f.Content, i)).ToArray();
        // When symbol or period exposure is off each file gets an empty list, so the per-file
        // patch steps and override blocks below have nothing to do.
        var indSymSets = uploadedFiles.Select(f =>
            opts.ExposeIndicatorSymbols
                ? _portfolio.ExtractHardcodedIndicatorSymbols(f.Content)
                : (IReadOnlyList<IndicatorSymbolGroup>)Array.Empty<IndicatorSymbolGroup>()).ToArray();
        var indPeriodSets = uploadedFiles.Select(f =>
            opts.ExposeIndicatorPeriods
                ? _portfolio.ExtractHardcodedIndicatorPeriods(f.Content)
                : (IReadOnlyList<IndicatorPeriodGroup>)Array.Empty<IndicatorPeriodGroup>()).ToArray();

        // ── Dashboard pre-extract ───────────────────────────────────────
        var dashSettings = opts.PortfolioDashboard;
        // True only when settings exist and Enabled is true; the same flag gates every dashboard
        // section emitted below.
        bool dashEnableEarly = dashSettings is { Enabled: true };
        string dashSource = dashEnableEarly ? _dashboard.LoadEmbeddedMqhSource() : string.Empty;

        // ── Step 4: rename GetStrategy functions in each file ───────────
        var renamedFunctions = new string[n];
        // A file whose GetStrategy cannot be extracted aborts the whole generation with an
        // exception naming that file.
        for (int i = 0; i < n; i++)
        {
            var raw = _portfolio.ExtractGetStrategy(uploadedFiles[i].Content);
            if (raw == null)
            {
                throw new InvalidOperationException($"Cannot extract GetStrategy from {uploadedFiles[i].Name}");
            }

            // The index i must match the case number in the dispatcher and the magic offset used
            // in OnInit.
            string fn = RenameGetStrategy(raw, i, uploadedFiles[i].Content, inputSets[i], opts.HideStrategyInputs);

            if (indSymSets[i].Count > 0)
            {
                fn = _portfolio.PatchIndicatorSymbolAssignments(fn, i, indSymSets[i]);
            }
            if (indPeriodSets[i].Count > 0)
            {
                fn = _portfolio.PatchIndicatorPeriodAssignments(fn, i, indPeriodSets[i]);
            }
            // Strategy-level UseAccountPercentEntry follows the portfolio Entry_Size_Mode
            fn = Regex.Replace(fn, @"strategy\.UseAccountPercentEntry\s*=\s*(true|false)\s*;", "strategy.UseAccountPercentEntry = UseAccountPercentEntry;", RegexOptions.CultureInvariant);
            // Functions are stored by index so the implementations are emitted in the same order
            // as the forward declarations.
            renamedFunctions[i] = fn;
        }

        // ── Step 5: build combined source ───────────────────────────────
        var sb = new System.Text.StringBuilder();

        // Source heading
        sb.Append("//+------------------------------------------------------------------+\n");
        sb.Append("#include <Trade/Trade.mqh>\n");
        sb.Append("//| SELNOTO Pro Hedging Portfolio EA                                       |\n");
        sb.Append("//| Generated by GARRADEX SELNOTO Pro MQL5 EA Enhancer and Portfolio Builder                              |\n");
        sb.Append($"//| Strategies ({n}):                                                  |\n");
        for (int i = 0; i < n; i++)
        {
            string nm = SanitizeMqlComment(uploadedFiles[i].Analysis.StrategyName).PadRight(24);
            sb.Append($"//|   [{i}] {nm} Magic=Base+{i}         |\n");
        }
        sb.Append("//+------------------------------------------------------------------+\n");
        string copyright = string.IsNullOrWhiteSpace(opts.EaCopyright) ? "GARRADEX SELNOTO Pro MQL5 EA Enhancer and Portfolio Builder" : opts.EaCopyright.Trim();
        sb.Append($"#property copyright \"{EscapeMqlString(copyright)}\"\n");
        string property = (opts.EaVersion ?? string.Empty).Trim();
        if (property.Length == 0)
        {
            property = "1.00";
        }
        // Accepts only digits with an optional one- or two-digit fraction. "2.5" becomes "2.50",
        // "3" becomes "3.00", while "1.234" or "v2" fail the match and produce "1.00".
        var versionMatch = Regex.Match(property, @"^(\d+)(?:\.(\d{1,2}))?$", RegexOptions.CultureInvariant);
        string versionMajor = versionMatch.Success ? versionMatch.Groups[1].Value : "1";
        string versionMinor = versionMatch.Success ? (versionMatch.Groups[2].Success ? versionMatch.Groups[2].Value : "00").PadRight(2, '0')[..2] : "00";
        sb.Append($"#property version   \"{versionMajor}.{versionMinor}\"\n");
        sb.Append("#property strict\n");
        // Icon and description property lines are built by the metadata service from the options
        // and added right after the version properties.
        sb.Append(_metadata.BuildMetaPropertyLines(
            opts.MetadataIconFilename, opts.MetadataIconEnabled, opts.MetadataIconPathMode,
            opts.MetadataDescriptionLines, opts.MetadataDescriptionEnabled, opts.MetadataDescriptionMode));
        sb.Append('\n');
        // ─── #define PORTFOLIO_SIZE FIRST — before any #ifdef PORTFOLIO_SIZE below ───
        // (ENH helpers use #ifdef PORTFOLIO_SIZE to select magic-cache size at compile time)
        sb.Append("// PORTFOLIO_SIZE must be defined before any #ifdef PORTFOLIO_SIZE test\n");
        sb.Append("// (ENH helpers use #ifdef PORTFOLIO_SIZE to select magic-context branch)\n");
        // Emitted before anything that tests PORTFOLIO_SIZE and also sizes the g_traders array
        // below.
        sb.Append($"#define PORTFOLIO_SIZE {n}\n");
        sb.Append('\n');
        if (enumDataPeriod.Length > 0)
        {
            sb.Append(enumDataPeriod);
            sb.Append('\n');
        }

        // Money management or grid sizing takes entry sizing away from the built-in inputs; either
        // one forces the locked forms below.
        bool mmEnabled = IsMoneyManagementEnabled(opts.EnhancementOptions);
        bool gridEnabled = opts.AdvancedEnhancements is { GridPointsEnabled: true } or { GridAtrEnabled: true };
        bool hideSelnotoExtra = mmEnabled || gridEnabled;
        bool hideAnySelnoto = opts.HideSelnotoInputs || hideSelnotoExtra;

        // Enum values 0 and 1 back the Entry_Size_Mode setting that OnInit turns into
        // UseAccountPercentEntry.
        sb.Append("enum ENUM_GARRADEX_ENTRY_SIZE_MODE\n{\n");
        sb.Append("   GARRADEX_ENTRY_FIXED_LOTS     = 0, // Fixed lots\n");
        sb.Append("   GARRADEX_ENTRY_PERCENT_EQUITY = 1  // % of equity (SELNOTO native)\n");
        sb.Append("};\n\n");
        // (DataPeriod enum is already emitted above in the framework extraction)

        sb.Append("//=== SELNOTO PRO BUILT-IN BASIC INPUTS =========================================\n");
        // When SELNOTO inputs are hidden the group heading is left out.
        if (!opts.HideSelnotoInputs)
        {
            sb.Append("input group \"══════ SELNOTO PRO BUILT-IN BASIC INPUTS ══════\";\n");
        }
        else
        {
            sb.Append("// SELNOTO built-ins locked (Hide SELNOTO inputs)\n");
        }
        // Base_Magic_Number stays an input in every branch because the dispatcher and each
        // SetMagic call read it.
        sb.Append($"static input int    Base_Magic_Number     = {opts.BaseMagic}; // Base magic (each strategy = base + index)\n");
        // Three forms: all built-ins as inputs; entry, maximum, mode and martingale locked as
        // constants while MM or grid owns sizing; or everything constant when the user hides the
        // built-ins.
        if (!hideAnySelnoto)
        {
            sb.Append($"static input double Entry_Amount          = {FormatNum(opts.EntryAmount)}; // Entry lot size\n");
            sb.Append($"static input double Maximum_Amount        = {FormatNum(opts.MaximumAmount)};  // Max open lots\n");
            sb.Append($"static input double Adding_Amount         = {FormatNum(opts.AddingAmount)}; // Adding lot size (SELNOTO add; not MM)\n");
            sb.Append($"static input double Reducing_Amount       = {FormatNum(opts.ReducingAmount)};  // Reducing lot size (SELNOTO reverse; not MM)\n");
            sb.Append($"static input ENUM_GARRADEX_ENTRY_SIZE_MODE Entry_Size_Mode = {(opts.UsePercent ? "GARRADEX_ENTRY_PERCENT_EQUITY" : "GARRADEX_ENTRY_FIXED_LOTS")}; // Fixed lots or % of equity\n");
            // This is a plain global, not an input or const, because OnInit assigns it from
            // Entry_Size_Mode.
            sb.Append("bool UseAccountPercentEntry = false; // Synced from Entry_Size_Mode in OnInit (SELNOTO TradingSize)\n");
            sb.Append($"static input double Martingale_Multiplier = {FormatNum(opts.MartingaleMultiplier)}; // Martingale multiplier (0 = off)\n");
            sb.Append($"static input int    Protection_Min_Account= {opts.ProtectionMinAccount}; // Min account equity\n");
            sb.Append($"static input int    Bar_Close_Advance     = {opts.BarCloseAdvance}; // Bar close advance [sec]\n");
            sb.Append("static input bool   Write_Log_File        = false; // Write log file\n");
        }
        else if (!opts.HideSelnotoInputs && (mmEnabled || gridEnabled))
        {
            // MM wins the label when both MM and grid are on.
            string reason = mmEnabled ? "MM owns entry sizing" : "Grid owns entry sizing";
            sb.Append($"// Entry/Max/%/Martingale locked ({reason})\n");
            sb.Append($"const double Entry_Amount           = {FormatNum(opts.EntryAmount)};\n");
            sb.Append($"const double Maximum_Amount         = {FormatNum(opts.MaximumAmount)};\n");
            sb.Append($"static input double Adding_Amount         = {FormatNum(opts.AddingAmount)}; // SELNOTO add — not resized by MM\n");
            sb.Append($"static input double Reducing_Amount       = {FormatNum(opts.ReducingAmount)};  // SELNOTO reduce/reverse — not resized by MM\n");
            sb.Append($"const ENUM_GARRADEX_ENTRY_SIZE_MODE Entry_Size_Mode = {(opts.UsePercent ? "GARRADEX_ENTRY_PERCENT_EQUITY" : "GARRADEX_ENTRY_FIXED_LOTS")}; // Locked entry size mode\n");
            sb.Append("bool UseAccountPercentEntry = false; // Synced from Entry_Size_Mode in OnInit\n");
            sb.Append($"const double Martingale_Multiplier  = {FormatNum(opts.MartingaleMultiplier)}; // 0 = off\n");
            sb.Append($"static input int    Protection_Min_Account= {opts.ProtectionMinAccount}; // Min account equity\n");
            sb.Append($"static input int    Bar_Close_Advance     = {opts.BarCloseAdvance}; // Bar close advance [sec]\n");
            sb.Append("static input bool   Write_Log_File        = false; // Write log file\n");
        }
        else
        {
            // Reached whenever HideSelnotoInputs is set, whatever the MM and grid state.
            sb.Append("// Locked SELNOTO built-ins (Hide SELNOTO inputs)\n");
            sb.Append($"const double Entry_Amount           = {FormatNum(opts.EntryAmount)};\n");
            sb.Append($"const double Maximum_Amount         = {FormatNum(opts.MaximumAmount)};\n");
            sb.Append($"const double Adding_Amount          = {FormatNum(opts.AddingAmount)};\n");
            sb.Append($"const double Reducing_Amount        = {FormatNum(opts.ReducingAmount)};\n");
            sb.Append($"const ENUM_GARRADEX_ENTRY_SIZE_MODE Entry_Size_Mode = {(opts.UsePercent ? "GARRADEX_ENTRY_PERCENT_EQUITY" : "GARRADEX_ENTRY_FIXED_LOTS")}; // Locked entry size mode\n");
            sb.Append("bool UseAccountPercentEntry = false; // Synced from Entry_Size_Mode in OnInit\n");
            sb.Append($"const double Martingale_Multiplier  = {FormatNum(opts.MartingaleMultiplier)}; // 0 = off\n");
            sb.Append($"const int    Protection_Min_Account = {opts.ProtectionMinAccount};\n");
            sb.Append($"const int    Bar_Close_Advance      = {opts.BarCloseAdvance};\n");
            sb.Append("const bool   Write_Log_File         = false;\n");
        }
        sb.Append("\n");

        // ── Pre-split advanced emitter output so inputs land before the framework and helpers after it ──
        string mmInputsBlock = string.Empty;
        string mmHelpersBlock = string.Empty;
        // The MM block is built only from a non-empty options dictionary; the copy uses
        // case-insensitive keys and always sets mm_AllowMartingale to true, overriding any value
        // the caller passed.
        if (opts.EnhancementOptions is { Count: > 0 })
        {
            var mmOptsForEmitter = new Dictionary<string, object>(opts.EnhancementOptions, StringComparer.OrdinalIgnoreCase)
            {
                ["mm_AllowMartingale"] = true, // portfolio: allow martingale by default
            };
            var emitted = _mmInjector.MmBuildMql5Block(mmOptsForEmitter, isPortfolio: true);
            (mmInputsBlock, mmHelpersBlock) = SplitGeneratedBlock(emitted, "bool GARRADEX_TickCache()");
        }

        string gridInputsBlock = string.Empty;
        string gridHelpersBlock = string.Empty;
        if (opts.AdvancedEnhancements is not null)
        {
            // Grid output is split at its helper marker comment; without the marker everything
            // lands in the inputs section.
            var emitted = PortfolioAdvancedEnhancementEmitter.Emit(opts.AdvancedEnhancements, n);
            (gridInputsBlock, gridHelpersBlock) = SplitGeneratedBlock(emitted, "// HTML v54 grid helper implementation follows.");
        }

        // All input declarations are emitted before the framework, and the matching helper code
        // after it, in the same MM, grid, dashboard order.
        if (!string.IsNullOrEmpty(mmInputsBlock))
        {
            sb.Append("//=== GARRADEX PROFESSIONAL ENHANCEMENT SUITE — INPUTS =============================\n");
            sb.Append(mmInputsBlock);
            sb.Append("\n\n");
        }
        if (!string.IsNullOrEmpty(gridInputsBlock))
        {
            sb.Append(gridInputsBlock);
            sb.Append("\n\n");
        }
        if (dashEnableEarly)
        {
            sb.Append(_dashboard.EmitDashInputs(dashSettings!));
            sb.Append("\n\n");
        }

        sb.Append(opts.HideStrategyInputs
            ? "//=== Per-strategy indicator parameters (hidden — compiled-in as const locals) ==\n"
            : "//=== Per-strategy indicator parameters (editable per strategy) ==============\n");
        // Each strategy contributes its parameter block and, when exposed, its indicator symbol
        // and period override blocks.
        for (int i = 0; i < n; i++)
        {
            sb.Append(_portfolio.EmitStrategyInputBlock(uploadedFiles[i].Analysis.StrategyName, inputSets[i], opts.HideStrategyInputs));
            sb.Append(_portfolio.EmitIndicatorSymbolOverrideBlock(i, indSymSets[i]));
            sb.Append(_portfolio.EmitIndicatorPeriodOverrideBlock(i, indPeriodSets[i]));
        }
        // These hold the chart symbol and timeframe seen by the last OnTick; __period starts at
        // -1, so the first tick only records them and does not re-initialize.
        sb.Append("string __symbol = \"\";\n");
        sb.Append("int    __period = -1;\n\n");

        // Global active-strategy tracking — set before each ActionTrade::OnInit call
        sb.Append("// Active strategy index — set before each ActionTrade::OnInit call\n");
        // The dispatcher switches on this value; OnInit, the OnTick re-init and OnDeinit set it
        // before calling a trader.
        sb.Append("int g_activeStrategyIndex = 0;\n\n");

        // Framework (classes, enums, helpers)
        sb.Append("//=== SHARED FRAMEWORK (enums, classes, helpers) =============================\n");
        sb.Append(framework);
        sb.Append("\n\n");

        // Dashboard implementation follows the framework, and its inputs were emitted earlier with
        // the other inputs.
        if (dashEnableEarly)
        {
            sb.Append(_dashboard.EmitDashImpl(dashSource));
            sb.Append("\n\n");
        }

        if (!string.IsNullOrEmpty(mmHelpersBlock))
        {
            sb.Append("//=== GARRADEX PROFESSIONAL ENHANCEMENT SUITE — HELPERS ============================\n");
            sb.Append(mmHelpersBlock);
            sb.Append("\n\n");
        }
        if (!string.IsNullOrEmpty(gridHelpersBlock))
        {
            sb.Append(gridHelpersBlock);
            sb.Append("\n\n");
        }

        // ── StrategyManager-compatible global fn declarations ─────────────
        sb.Append("//=== Forward declarations for per-strategy GetStrategy functions =============\n");
        // Declarations let the dispatcher class, emitted before the implementations, call every
        // GetStrategy_i.
        for (int i = 0; i < n; i++)
        {
            sb.Append($"Strategy *GetStrategy_{i}(int overrideMagic);\n");
        }
        sb.Append('\n');

        // Dispatcher class
        sb.Append("//=== STRATEGY MANAGER (dispatcher) ==========================================\n");
        // With a base of 10001 and two strategies, case 0 calls GetStrategy_0(10001) and case 1
        // calls GetStrategy_1(10002); any other index falls back to strategy 0 with the base
        // magic.
        sb.Append("class StrategyManager {\npublic:\n   Strategy *GetStrategy(void) {\n");
        sb.Append("      switch(g_activeStrategyIndex) {\n");
        for (int i = 0; i < n; i++)
        {
            sb.Append($"         case {i}: return GetStrategy_{i}(Base_Magic_Number + {i});\n");
        }
        sb.Append("         default: return GetStrategy_0(Base_Magic_Number);\n");
        sb.Append("      }\n   }\n};\n\n");

        // Per-strategy GetStrategy implementations
        sb.Append("//=== PER-STRATEGY GetStrategy IMPLEMENTATIONS ================================\n");
        for (int i = 0; i < n; i++)
        {
            sb.Append($"// ── [{i}] {uploadedFiles[i].Analysis.StrategyName} ──────────────\n");
            sb.Append(renamedFunctions[i]);
            sb.Append("\n\n");
        }

        // Global trader array (each strategy gets its own)
        sb.Append("//=== GLOBAL PORTFOLIO TRADERS ================================================\n");
        // One ActionTrade pointer per strategy; slots stay NULL until OnInit creates them, and the
        // handlers skip NULL slots.
        sb.Append("ActionTrade *g_traders[PORTFOLIO_SIZE];\n\n");

        // OnInit — initializes each strategy with a distinct magic
        sb.Append("int OnInit() {\n   int successCount = 0;\n");
        // When SELNOTO inputs are hidden, OnInit redeclares the values as const locals, which shadow
        // the globals of the same names.
        if (opts.HideSelnotoInputs)
        {
            sb.Append("\n   // ── SELNOTO built-in values (locked — SELNOTO inputs hidden) ──\n");
            sb.Append($"   const double Entry_Amount           = {FormatNum(opts.EntryAmount)};\n");
            sb.Append($"   const double Maximum_Amount         = {FormatNum(opts.MaximumAmount)};\n");
            sb.Append($"   const double Adding_Amount          = {FormatNum(opts.AddingAmount)};\n");
            sb.Append($"   const double Reducing_Amount        = {FormatNum(opts.ReducingAmount)};\n");
            sb.Append($"   const double Martingale_Multiplier  = {FormatNum(opts.MartingaleMultiplier)};\n");
            sb.Append($"   const int    Protection_Min_Account = {opts.ProtectionMinAccount};\n");
            sb.Append($"   const int    Bar_Close_Advance      = {opts.BarCloseAdvance};\n");
            sb.Append("   const bool   Write_Log_File         = false;\n");
            sb.Append("   // ─────────────────────────────────────────────────────\n");
        }
        // Assigned before any trader is created so each strategy built during OnInit sees the
        // chosen entry mode.
        sb.Append("   UseAccountPercentEntry = (Entry_Size_Mode == GARRADEX_ENTRY_PERCENT_EQUITY); // SELNOTO native: equity / MarginRequired\n");
        // Per trader: shared settings, SetMagic before OnInit so trades use Base + i, and the
        // active index set so the dispatcher returns this strategy; a trader that initializes gets
        // one immediate OnTick.
        for (int i = 0; i < n; i++)
        {
            string safeName = SanitizeMqlComment(uploadedFiles[i].Analysis.StrategyName);
            // The name is escaped here because it is embedded in Print string literals, while
            // safeName goes into a comment line.
            string escName = EscapeMqlString(uploadedFiles[i].Analysis.StrategyName);
            sb.Append($"\n   //--- Strategy {i}: {safeName}\n");
            sb.Append($"   g_traders[{i}] = new ActionTrade();\n");
            sb.Append($"   g_traders[{i}].EntryAmount            = Entry_Amount;\n");
            sb.Append($"   g_traders[{i}].MaximumAmount          = Maximum_Amount;\n");
            sb.Append($"   g_traders[{i}].AddingAmount           = Adding_Amount;\n");
            sb.Append($"   g_traders[{i}].ReducingAmount         = Reducing_Amount;\n");
            sb.Append($"   g_traders[{i}].MinDataBars            = 0;\n");
            sb.Append($"   g_traders[{i}].ProtectionMinAccount   = Protection_Min_Account;\n");
            sb.Append($"   g_traders[{i}].SeparateSLTP           = false;\n");
            sb.Append($"   g_traders[{i}].WriteLogFile           = Write_Log_File;\n");
            sb.Append($"   g_traders[{i}].TrailingStopMovingStep = 10;\n");
            sb.Append($"   g_traders[{i}].MaxLogLinesInFile      = 2000;\n");
            sb.Append($"   g_traders[{i}].BarCloseAdvance        = Bar_Close_Advance;\n");
            sb.Append($"   g_traders[{i}].SetMagic(Base_Magic_Number + {i});\n");
            sb.Append($"   g_activeStrategyIndex = {i};\n");
            sb.Append($"   if(g_traders[{i}].OnInit() == INIT_SUCCEEDED) {{\n");
            sb.Append($"      g_traders[{i}].OnTick();\n");
            sb.Append($"      successCount++;\n");
            sb.Append($"      Print(\"[Portfolio] Strategy {i} ({escName}, Magic \", Base_Magic_Number + {i}, \") OK.\");\n");
            sb.Append($"   }} else {{ Print(\"[Portfolio] Strategy {i} ({escName}) FAILED.\"); }}\n");
        }
        sb.Append($"\n   Print(\"[Portfolio] {n} strategies loaded, \", successCount, \" succeeded.\");\n");
        if (dashEnableEarly)
        {
            sb.Append(_dashboard.EmitOnInitWiring(
                "portfolio",
                uploadedFiles.Select(f => f.Analysis.StrategyName),
                dashSettings!));
        }
        // The portfolio starts if at least one strategy initialized; failed traders remain
        // allocated and still receive ticks.
        sb.Append("   return (successCount > 0) ? INIT_SUCCEEDED : INIT_FAILED;\n}\n\n");

        // OnTick
        sb.Append("void OnTick() {\n");
        // On a symbol or timeframe change after the first tick, every trader is de-initialized
        // with reason -1 and re-initialized with its index set, then all traders tick.
        sb.Append("   if(__symbol != _Symbol || __period != _Period) {\n");
        sb.Append("      if(__period > 0) { for(int i=0; i<PORTFOLIO_SIZE; i++) if(g_traders[i]!=NULL) { g_activeStrategyIndex=i; g_traders[i].OnDeinit(-1); g_traders[i].OnInit(); } }\n");
        sb.Append("      __symbol = _Symbol; __period = _Period;\n   }\n");
        sb.Append("   for(int i=0; i<PORTFOLIO_SIZE; i++) if(g_traders[i]!=NULL) g_traders[i].OnTick();\n}\n\n");

        if (dashEnableEarly)
        {
            sb.Append(_dashboard.EmitOnTimerWiring());
            sb.Append("\n");
            sb.Append(_dashboard.EmitOnChartEventWiring());
            sb.Append("\n");
        }

        // OnTrade
        sb.Append("void OnTrade() {\n   for(int i=0; i<PORTFOLIO_SIZE; i++) if(g_traders[i]!=NULL) g_traders[i].OnTrade();\n}\n\n");

        // OnDeinit
        sb.Append("void OnDeinit(const int reason) {\n   for(int i=0; i<PORTFOLIO_SIZE; i++) {\n");
        // Each trader is de-initialized with its index active, deleted only when it is a dynamic
        // pointer, and its slot cleared.
        sb.Append("      if(g_traders[i]!=NULL) { g_activeStrategyIndex=i; g_traders[i].OnDeinit(reason); if(CheckPointer(g_traders[i])==POINTER_DYNAMIC) delete g_traders[i]; g_traders[i]=NULL; }\n   }\n");
        if (dashEnableEarly)
        {
            // Timer and dashboard teardown are emitted only when the dashboard was wired in
            // OnInit.
            sb.Append("   if(GARRADEX_Dash_Enable) { EventKillTimer(); GARRADEX_Dashboard.Deinit(); }\n");
        }
        sb.Append("}\n");

        string rawCode = sb.ToString();

        // ── Post-process: apply runtime hooks, HUD disable, trade safety and multi-symbol/timeframe emitters ────
        if (opts.EnhancementOptions is not null || opts.AdvancedEnhancements is not null)
        {
            // Runtime hooks run when either options object is present; a missing MM dictionary is
            // replaced by an empty one.
            rawCode = _mmInjector.ApplyPortfolioRuntimeHooks(rawCode, opts.EnhancementOptions ?? new Dictionary<string, object>(), opts.AdvancedEnhancements);
        }
        if (dashEnableEarly)
        {
            // Dashboard gating is applied to the assembled text, so it sees the final event
            // handlers.
            rawCode = _dashboard.GateEntries(rawCode);
        }
        rawCode = _mmInjector.PatchHUDDisable(rawCode);
        rawCode = Mql5TradeSafetyPatcher.Patch(rawCode);

        // When both are enabled, only the combined emitter runs; the single-axis emitters are used
        // only when exactly one is on.
        if (opts.MultiSymbol.Enabled && opts.MultiTimeframe.Enabled)
        {
            // Combined path — each target gets the cartesian product of its MS and MT targets.
            rawCode = MultiSymbolMultiTimeframeEmitter.Apply(rawCode, opts.MultiSymbol,
                opts.MultiTimeframe, MultiSymbolTarget.Portfolio, n).Code;
        }
        else if (opts.MultiSymbol.Enabled)
        {
            rawCode = MultiSymbolEmitter.Apply(rawCode, opts.MultiSymbol, MultiSymbolTarget.Portfolio, n).Code;
        }
        else if (opts.MultiTimeframe.Enabled)
        {
            rawCode = MultiTimeframeEmitter.Apply(rawCode, opts.MultiTimeframe, MultiSymbolTarget.Portfolio, n).Code;
        }

        // The safety patcher runs a second time so code added by the multi-symbol or
        // multi-timeframe emitters also passes through it.
        return Mql5TradeSafetyPatcher.Patch(rawCode);
    }


    /// <summary>
    /// Splits generated text at the first occurrence of a marker into an inputs part and a helpers
    /// part. Empty text gives two empty parts, a missing marker puts everything in the inputs part,
    /// and otherwise the marker starts the helpers part, with both sides trimmed at the cut.
    /// </summary>
    private static (string Inputs, string Helpers) SplitGeneratedBlock(string block, string helperMarker)
    {
        if (string.IsNullOrEmpty(block))
        {
            return (string.Empty, string.Empty);
        }

        int idx = block.IndexOf(helperMarker, StringComparison.Ordinal);
        if (idx < 0)
        {
            return (block, string.Empty);
        }

        return (block.Substring(0, idx).TrimEnd(), block.Substring(idx).TrimStart());
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes are
    /// not doubled again: a"b\c becomes a\"b\\c. Line breaks become spaces so the literal stays on
    /// one line; null becomes empty.
    /// </summary>
    private static string EscapeMqlString(string value)
        => (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");

    private static string SanitizeMqlComment(string value)
        => (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Replace("*/", "* /");

    /// <summary>
    /// Whole numbers print with "0.##", so 2.0 gives "2"; other values use the invariant round-trip
    /// form, so 0.1 gives "0.1" with a dot regardless of culture. NaN fails the equality test and
    /// takes the second branch.
    /// </summary>
    private static string FormatNum(double value)
    {
        if (value == Math.Floor(value) && !double.IsInfinity(value))
        {
            return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// One line per group, such as "SYM: Slot[0,2]" for symbol SYM used by slots 0 and 2.
    /// </summary>
    public string RenderIndSymbolsPreview(IEnumerable<IndicatorSymbolGroup> groups) =>
        string.Join(Environment.NewLine, groups.Select(g => g.Symbol + ": Slot[" + string.Join(',', g.Slots) + "]"));

    /// <summary>
    /// Same layout as the symbol preview, keyed by period.
    /// </summary>
    public string RenderIndPeriodsPreview(IEnumerable<IndicatorPeriodGroup> groups) =>
        string.Join(Environment.NewLine, groups.Select(g => g.Period + ": Slot[" + string.Join(',', g.Slots) + "]"));

    /// <summary>
    /// Text checks on a single source, each adding one message: missing
    /// StrategyManager::GetStrategy, a ticket declared as long or int alongside Position.Ticket
    /// use, PositionSelect(_Symbol) without the hedging marker text, and an exact volume
    /// comparison. An empty list means none of these matched.
    /// </summary>
    public IReadOnlyList<string> RunDiagnostics(string code)
    {
        var d = new List<string>();
        if (!code.Contains("StrategyManager::GetStrategy", StringComparison.Ordinal))
        {
            d.Add("StrategyManager::GetStrategy not found");
        }
        if (Regex.IsMatch(code, @"\bPosition\.Ticket\s*;", RegexOptions.CultureInvariant) &&
            Regex.IsMatch(code, @"\b(?:long|int)\s+Ticket\s*;", RegexOptions.CultureInvariant))
        {
            d.Add("Position.Ticket is not ulong");
        }
        if (code.Contains("PositionSelect(_Symbol)", StringComparison.Ordinal) &&
            !code.Contains("HEDGING FIX", StringComparison.Ordinal))
        {
            d.Add("Blind PositionSelect(_Symbol) remains in source");
        }
        if (code.Contains("volume == orderLots", StringComparison.Ordinal))
        {
            d.Add("Exact floating-point comparison remains");
        }
        return d;
    }

    /// <summary>
    /// Builds status items for a set of uploaded files: count, magic assignment, hedging marker,
    /// GetStrategy extraction, and notes for global overrides switched on in the options. Assigned
    /// magics use the base plus index, with 10001 standing in for a base of zero or less, so a base
    /// of 0 with three files lists 10001, 10002, 10003.
    /// </summary>
    public IReadOnlyList<DiagnosticItem> RunDiagnostics(System.Collections.Generic.IEnumerable<PortfolioFile> uploadedFiles, int baseMagic, System.Collections.Generic.IReadOnlyDictionary<string, object> options = null)
    {
        int resolveMagic(int idx) => (baseMagic <= 0 ? 10001 : baseMagic) + idx;
        var files = uploadedFiles.ToArray();
        var d = new List<DiagnosticItem>();

        if (files.Length < 2)
            d.Add(new DiagnosticItem("warn", "Only 1 EA loaded — portfolio requires 2+. Single-strategy output will still work."));

        int hedgedCount = files.Count(f => !f.WasHedged);
        if (hedgedCount > 0)
            d.Add(new DiagnosticItem("ok", $"{hedgedCount} EA(s) were auto-hedged during import (⚡ badges above)."));

        // Magic identification — we now ASSIGN magics to each EA (BaseMagic + idx), so
        // duplicates in the source files are no longer a problem. This diag warns when
        // original files share magics so the user knows the portfolio overrode them.
        var originalMagics = files.Select((f, i) => System.Text.RegularExpressions.Regex.Match(f.Content, @"static\s+input\s+int\s+Magic_Number\s*=\s*(\d+)", System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                                  .Select(m => m.Success ? (int?)int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : null)
                                  .Where(x => x.HasValue).Select(x => x.Value).ToArray();
        // Only files that declare a Magic_Number input take part; a value appearing in two or more
        // of them is reported once.
        var dupMagics = originalMagics.GroupBy(x => x).Where(g => g.Count() > 1).Select(g => g.Key).ToArray();
        var assignedMagics = files.Select((f, i) => resolveMagic(i)).ToArray();
        // Either the duplicate warning or the assigned-magics line is added, never both.
        if (dupMagics.Length > 0)
            d.Add(new DiagnosticItem("warn", "Original files share magic numbers: " + string.Join(", ", dupMagics) + ". Portfolio assigns unique magics automatically."));
        else
            d.Add(new DiagnosticItem("ok", "Portfolio magics assigned: " + string.Join(", ", assignedMagics) + "."));

        // Hedging compatibility
        if (files.All(f => f.Content.Contains("HEDGING ACCOUNT PATCH", System.StringComparison.Ordinal)))
            d.Add(new DiagnosticItem("ok", "All EAs confirmed hedging-compatible."));
        else
            d.Add(new DiagnosticItem("err", "One or more EAs still missing HEDGING ACCOUNT PATCH — this should not happen, please re-import."));

        // GetStrategy extraction check
        for (int i = 0; i < files.Length; i++)
        {
            // Extraction is the same call Generate uses, so an error here predicts the exception
            // Generate would throw for that file.
            var fn = _portfolio.ExtractGetStrategy(files[i].Content);
            d.Add(fn != null
                ? new DiagnosticItem("ok", $"[{i}] {files[i].Analysis.StrategyName}: GetStrategy extracted ({fn.Length} chars).")
                : new DiagnosticItem("err", $"[{i}] {files[i].Name}: Cannot extract GetStrategy — file may be truncated."));
        }

        // v27 — when Global N Bars Exit is on, report how many strategies owned a per-strategy
        // N Bars Exit slot that the global override has now suppressed, and how many have none.
        var optsLocal = options ?? new System.Collections.Generic.Dictionary<string, object>();
        // A missing or null key counts as false; a string value goes through Convert.ToBoolean,
        // which throws for text other than true or false.
        bool flagTrue(string k) { return optsLocal.TryGetValue(k, out var v) && v != null && System.Convert.ToBoolean(v); }
        // Values are converted to text and parsed as an integer, so 20 or "20" work while 2.5 or a
        // missing key yield the default.
        int readInt(string k, int def) { if (!optsLocal.TryGetValue(k, out var v) || v == null) return def; if (int.TryParse(System.Convert.ToString(v), out var r)) return r; return def; }
        if (flagTrue("enhGlobalNBarsExit"))
        {
            // A file counts as having its own N Bars Exit when the text "N Bars Exit" appears
            // anywhere in it.
            int suppressed = files.Count(f => f.Content.Contains("N Bars Exit", System.StringComparison.Ordinal));
            int missing    = files.Length - suppressed;
            int globalN    = readInt("enhGlobalNBarsCount", 20);
            if (suppressed > 0)
                d.Add(new DiagnosticItem("ok", $"Global N Bars Exit Override: {suppressed} strateg{(suppressed == 1 ? "y" : "ies")} had per-strategy N Bars Exit (suppressed by global N={globalN})."));
            if (missing > 0)
                d.Add(new DiagnosticItem("info", $"Global N Bars Exit Override: {missing} strateg{(missing == 1 ? "y has" : "ies have")} no N Bars Exit slot — global N={globalN} will still apply when ENH_GlobalNBarsExit_Enable=true."));
        }

        // v36 — when Global GARRADEX Regime Classifier is on, report how many strategies own per-strategy Regime params.
        if (flagTrue("enhGlobalRegime"))
        {
            // Presence is judged by the classifier's name appearing anywhere in the file text.
            int withRegimeFile = files.Count(f => f.Content.Contains("GARRADEX Regime Classifier", System.StringComparison.Ordinal));
            int missingRegime  = files.Length - withRegimeFile;
            if (withRegimeFile > 0)
                d.Add(new DiagnosticItem("ok", $"Global GARRADEX Regime Classifier: {withRegimeFile} strateg{(withRegimeFile == 1 ? "y" : "ies")} had per-strategy Regime params (will be wrapped by global override when ENH_GlobalRegime_Enable=true)."));
            if (missingRegime > 0)
                d.Add(new DiagnosticItem("warn", $"Global GARRADEX Regime Classifier: {missingRegime} strateg{(missingRegime == 1 ? "y has" : "ies have")} no GARRADEX Regime Classifier slot — the global override will have no effect on {(missingRegime == 1 ? "it" : "them")}."));
        }

        // v36 — when Global Exits Override is on, echo the chosen global SL/TP/BE.
        if (flagTrue("enhGlobalExits"))
        {
            // Missing values read as 0; TP and BE of 0 are reported as off, and an SL of 0 also
            // adds a warning.
            int gSL = readInt("enhGlobalExitsSL", 0);
            int gTP = readInt("enhGlobalExitsTP", 0);
            int gBE = readInt("enhGlobalExitsBE", 0);
            d.Add(new DiagnosticItem("ok", $"Global Exits Override: {files.Length} strateg{(files.Length == 1 ? "y" : "ies")} will use SL={gSL}pt, TP={(gTP > 0 ? gTP.ToString() + "pt" : "off")}, BE={(gBE > 0 ? gBE.ToString() + "pt" : "off")} when ENH_GlobalExits_Enable=true."));
            if (gSL == 0)
                d.Add(new DiagnosticItem("warn", "Global Exits Override: Global Stop Loss is 0 — trades will open with no stop loss when the override is active. Confirm this is intentional."));
        }
        return d;
    }

    /// <summary>
    /// Each message becomes a bullet line, joined with the platform line separator.
    /// </summary>
    public string RenderDiagnostics(IEnumerable<string> diagnostics) =>
        string.Join(Environment.NewLine, diagnostics.Select(x => "• " + x));

    /// <summary>
    /// Returns zero-based line indices: the first line containing the signature, and the line where
    /// braces counted from there first return to depth zero. Closing braces seen before the first
    /// opening brace are ignored. For lines "void f()", "{", "x;", "}" the result is (0, 3); an
    /// unclosed function ends at lines.Length, one past the last index, and a missing signature
    /// gives null.
    /// </summary>
    public (int Start, int End)? FunctionRangeFor(string source, string signature)
    {
        var lines = source.Split('\n');
        int start = Array.FindIndex(lines, line => line.Contains(signature, StringComparison.Ordinal));
        if (start < 0) return null;

        int depth = 0;
        bool opened = false;
        for (int i = start; i < lines.Length; i++)
        {
            foreach (var ch in lines[i])
            {
                if (ch == '{')
                {
                    depth++;
                    opened = true;
                }
                else if (ch == '}' && opened)
                {
                    depth--;
                }
            }
            if (opened && depth == 0)
            {
                return (start, i);
            }
        }

        return (start, lines.Length);
    }

    /// <summary>
    /// Inserts right after the first occurrence of the anchor; with "ab" as anchor in "xaby" and
    /// injection "Z" the result is "xabZy", and an absent anchor leaves the source unchanged.
    /// </summary>
    public string InjectAfterAnchor(string source, string anchor, string injection)
    {
        int pos = source.IndexOf(anchor, StringComparison.Ordinal);
        return pos >= 0 ? source.Insert(pos + anchor.Length, injection) : source;
    }

    /// <summary>
    /// Reads mm_Enable from the options: a bool is used as is, a string only when it parses as a
    /// boolean, an int or long counts when nonzero, and any other type, a null value or a missing
    /// key means disabled. Key matching follows the dictionary's own comparer.
    /// </summary>
    private static bool IsMoneyManagementEnabled(IReadOnlyDictionary<string, object> options)
    {
        if (options is null || options.Count == 0)
        {
            return false;
        }
        if (!options.TryGetValue("mm_Enable", out var value) || value is null)
        {
            return false;
        }
        return value switch
        {
            bool b => b,
            string s when bool.TryParse(s, out var parsed) => parsed,
            int i => i != 0,
            long l => l != 0,
            _ => false
        };
    }

    /// <summary>
    /// Name is the class name, Body the extracted class text with its methods, and FactoryName the
    /// string the factory compares indicatorName with, or null when none was found.
    /// </summary>
    public sealed record IndicatorClassDefinition(string Name, string Body, string? FactoryName);
}
