/*
 * Async store for a CollectionPreset: SaveAsync takes a name, while LoadAsync and DeleteAsync take
 * none, and LoadAsync may yield null.
 */
namespace AlraRen.Engine.CollectionManager;

/// <summary>Persists and loads user presets.</summary>
public interface IConfigPresetStore
{
    Task<CollectionPreset?> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(string name, CollectionPreset preset, CancellationToken cancellationToken = default);

    Task DeleteAsync(CancellationToken cancellationToken = default);
}
