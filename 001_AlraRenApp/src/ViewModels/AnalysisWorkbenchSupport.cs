/*
 * Immutable value records pair workspace names with module indexes, hold layout settings, and pair
 * a file name with source text.
 */
namespace AlraRen.App.ViewModels;

public sealed record WorkspaceOption(string DisplayName, int ModuleIndex);

/// <summary>
/// Density is a plain string, so this record accepts any value without checking it.
/// </summary>
public sealed record MainWindowLayoutPreferences(
    bool NavigationCollapsed,
    double NavigationWidth,
    bool RestoreLastWorkspace,
    int StartupModuleIndex,
    int LastModuleIndex,
    string Density);

public sealed record GeneratedEaHandoff(string FileName, string Source);
