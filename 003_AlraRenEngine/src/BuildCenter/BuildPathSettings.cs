namespace AlraRen.Engine.BuildCenter;

/// <summary>
/// The user's build paths: MT5 terminal, MetaEditor64.exe, MQL5 data folder and EX5 output folder.
/// An empty path means "discover it".
/// </summary>
public sealed record BuildPathSettings(
    string Mt5TerminalPath = "",
    string MetaEditorPath = "",
    string Mql5DataPath = "",
    string Ex5OutputPath = "",
    bool UniqueNameOnConflict = true)
{
    /// <summary>
    /// The effective compiler/runtime roots: a saved path wins, else the given environment value.
    /// </summary>
    public (string? Mql5Root, string? Mt5InstallPath) SelectEffectiveRoots(string? envMql5DataPath, string? envMt5InstallPath) =>
        (Pick(Mql5DataPath, envMql5DataPath), Pick(Mt5TerminalPath, envMt5InstallPath));

    private static string? Pick(string? saved, string? env) =>
        !string.IsNullOrWhiteSpace(saved) ? saved : string.IsNullOrWhiteSpace(env) ? null : env.Trim();
}
