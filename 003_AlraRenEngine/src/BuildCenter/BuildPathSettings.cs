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
    bool UniqueNameOnConflict = true);
