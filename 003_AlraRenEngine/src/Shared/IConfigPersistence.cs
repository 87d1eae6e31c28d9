/*
 * Saves, loads and deletes values of any type under a string key; LoadAsync returns a nullable T.
 */
using System.Text.Json;

namespace AlraRen.Engine.Shared;

/// <summary>Async persistence keyed by name, not path.</summary>
public interface IConfigPersistence
{
    Task SaveAsync<T>(string key, T value, CancellationToken cancellationToken = default);

    Task<T?> LoadAsync<T>(string key, CancellationToken cancellationToken = default);

    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
}
