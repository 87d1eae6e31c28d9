/*
 * Holds a preset's file name and bytes, and an import result whose name and preset are null when
 * invalid.
 */
namespace AlraRen.Engine.CollectionManager;

public sealed record PresetExport(string FileName, byte[] Bytes);

public sealed record PresetImportResult(bool IsValid, string Message, string? Name, CollectionPreset? Preset)
{
    public static PresetImportResult Invalid(string message) => new(false, message, null, null);

    /// <summary>
    /// On success the message is empty, so callers should check IsValid rather than the message.
    /// </summary>
    public static PresetImportResult Success(string name, CollectionPreset preset) => new(true, string.Empty, name, preset);
}
