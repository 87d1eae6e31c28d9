/*
 * Stores one custom Collection Manager preset and its name through IConfigPersistence, keeping
 * both together in a single bundle entry and falling back to two older separate keys when no
 * bundle exists. Deleting writes a bundle marked deleted instead of removing the entry, so later
 * loads return null rather than reaching the older keys, and then removes those keys as well.
 */
using System.Threading;
using System.Threading.Tasks;
using AlraRen.Engine.Shared;

namespace AlraRen.Engine.CollectionManager;

/// <summary>
/// Engine-side preset store. Persistence stays mediated by IConfigPersistence, so this store only shapes Collection Manager data.
/// </summary>
public sealed class FileSystemConfigPresetStore : IConfigPresetStore
{
    private const string BundleKey = "collection-manager.custom-preset-bundle";
    private const string LegacyPresetKey = "collection-manager.custom-preset";
    private const string LegacyNameKey = "collection-manager.custom-preset-name";

    private readonly IConfigPersistence _persistence;

    public FileSystemConfigPresetStore(IConfigPersistence persistence)
    {
        _persistence = persistence;
    }

    public async Task<CollectionPreset?> LoadAsync(CancellationToken cancellationToken = default)
    {
        PresetBundle? bundle = await _persistence.LoadAsync<PresetBundle>(BundleKey, cancellationToken).ConfigureAwait(false);
        if (bundle is not null)
        {
            // A deletion marker hides any legacy entries that are still stored.
            return bundle.Deleted ? null : bundle.Preset;
        }

        // Reached only when no bundle has ever been saved.
        return await _persistence.LoadAsync<CollectionPreset>(LegacyPresetKey, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Saving replaces the whole bundle and so clears any deletion marker; legacy keys stay stored
    /// but are no longer read.
    /// </summary>
    public Task SaveAsync(string name, CollectionPreset preset, CancellationToken cancellationToken = default)
        => _persistence.SaveAsync(BundleKey, new PresetBundle(name, preset, false), cancellationToken);

    public async Task DeleteAsync(CancellationToken cancellationToken = default)
    {
        // The marker is written first, so loads already return null even if the legacy deletes
        // below throw.
        await _persistence.SaveAsync(BundleKey, new PresetBundle(null, null, true), cancellationToken).ConfigureAwait(false);
        await _persistence.DeleteAsync(LegacyPresetKey, cancellationToken).ConfigureAwait(false);
        await _persistence.DeleteAsync(LegacyNameKey, cancellationToken).ConfigureAwait(false);
    }

    public async Task<string?> LoadNameAsync(CancellationToken cancellationToken = default)
    {
        PresetBundle? bundle = await _persistence.LoadAsync<PresetBundle>(BundleKey, cancellationToken).ConfigureAwait(false);
        if (bundle is not null)
        {
            return bundle.Deleted ? null : bundle.Name;
        }

        return await _persistence.LoadAsync<string>(LegacyNameKey, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletion markers carry null Name and Preset.
    /// </summary>
    private sealed record PresetBundle(string? Name, CollectionPreset? Preset, bool Deleted);
}
