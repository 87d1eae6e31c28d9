/*
 * Holds plain data for a collection manager: a selected file whose Enabled flag can change, plus
 * immutable records for theme, toast, log, step, file-list and add-result values, none with logic
 * of their own.
 */
using System;

namespace AlraRen.Engine.CollectionManager;

public sealed class SelectedCollectionFile
{
    /// <summary>
    /// New files start enabled unless false is passed.
    /// </summary>
    public SelectedCollectionFile(string fullPath, string fileName, long sizeBytes, bool enabled = true)
    {
        FullPath = fullPath;
        FileName = fileName;
        SizeBytes = sizeBytes;
        Enabled = enabled;
    }

    public string FullPath { get; }
    public string FileName { get; }
    public long SizeBytes { get; }
    /// <summary>
    /// Only Enabled is settable, so a file can be toggled while its path, name and size stay fixed.
    /// </summary>
    public bool Enabled { get; set; }
}

public sealed record ThemeUiState(bool IsLight, string Icon, string Label);
public sealed record ChartThemeState(string TextColor, string GridColor);
public sealed record ThemePalette(string TextMuted, string Grid);
public sealed record ToastMessage(string Message, string Icon, int Duration);
public sealed record LogEntry(string Message, string Type, DateTimeOffset Timestamp);
public sealed record StepState(int Index, string State);
public sealed record FileListItemState(int Index, string FileName, long SizeBytes, bool Enabled, int? Contribution);
public sealed record FileAddResult(int Added, int SkippedNonColl, int TotalSelected);

/// <summary>
/// With no members, any two instances compare equal under record value equality.
/// </summary>
public sealed record CollectionManagerState()
{
}
