using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using AlraRen.Engine.Shared;

namespace AlraRen.Engine.CollectionManager;

/// <summary>
/// Small durable key/value store used for SELNOTO collection configuration (selected pairs, desired balances, account key).
/// Writes use a process-local per-file gate plus an atomic temp-file replace. Values are kept in-memory
/// while the underlying file's last-write timestamp is unchanged, so selection/slider churn does not
/// decrypt or deserialize the full JSON bag on every interaction.
/// </summary>
public sealed class JsonConfigPersistence : IConfigPersistence
{
    /// <summary>
    /// Files above this size are never deserialized; they are moved aside and an empty bag is
    /// returned instead.
    /// </summary>
    private const long MaxConfigFileBytes = 16 * 1024 * 1024; // 16 MB ceiling; legit config files stay well under 1 MB.
    private const int MaxKeyLength = 256;
    private sealed record CachedEntry(Dictionary<string, JsonElement> Values, DateTime? WriteTimeUtc);

    /// <summary>
    /// One semaphore per absolute path, shared by every instance in the process, so two instances
    /// pointing at the same file serialize their read-modify-write cycles. Keys ignore case,
    /// matching the cache.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> FileGates = new(StringComparer.OrdinalIgnoreCase);

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.General)
    {
        WriteIndented = true
    };

    /// <summary>
    /// In-memory cache of the decoded blob, keyed by absolute file path. Each process (Manager EX4 vs
    /// EX5) owns its own JsonConfigPersistence path today, so cross-process staleness is not a concern;
    /// within a single process we still verify the file's LastWriteTimeUtc before trusting the cached
    /// copy so an external editor / concurrent helper instance can force a re-read.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CachedEntry> Cache = new(StringComparer.OrdinalIgnoreCase);

    private readonly string _filePath;
    private readonly SemaphoreSlim _gate;

    /// <summary>
    /// Returns null both when the file is missing and when the stat itself fails; callers treat
    /// null as "do not trust the cache".
    /// </summary>
    private DateTime? TryGetCurrentWriteTimeUtc()
    {
        try
        {
            return File.Exists(_filePath) ? File.GetLastWriteTimeUtc(_filePath) : (DateTime?)null;
        }
        catch
        {
            return null;
        }
    }

    public JsonConfigPersistence(string filePath)
    {
        // Normalizing to a full path makes relative and absolute spellings of the same file share
        // one gate and one cache entry.
        _filePath = Path.GetFullPath(filePath ?? throw new ArgumentNullException(nameof(filePath)));
        _gate = FileGates.GetOrAdd(_filePath, static _ => new SemaphoreSlim(1, 1));
    }

    public async Task SaveAsync<T>(string key, T value, CancellationToken cancellationToken = default)
    {
        // Key checks run before taking the gate, so an invalid key throws without waiting.
        ValidateKey(key);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // Read and write happen under the same gate; taking the gate only around the write
            // would let two concurrent saves each drop the other's key.
            var current = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // Copy before mutating, because ReadAsync may hand back the cached dictionary itself.
            var values = new Dictionary<string, JsonElement>(current, StringComparer.Ordinal);
            values[key] = JsonSerializer.SerializeToElement(value, Options);

            await WriteAsync(values, cancellationToken).ConfigureAwait(false);
            // The cache is refreshed only after the move succeeded; if WriteAsync throws, the old
            // entry stays and is re-validated by timestamp on the next read.
            CacheAfterWrite(values);
        }
        catch (Exception ex)
        {
            CrashBreadcrumbs.Mark("JsonConfigPersistence.SaveAsync:EXCEPTION", $"key={key} path={_filePath} ex={ex}");
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<T?> LoadAsync<T>(string key, CancellationToken cancellationToken = default)
    {
        ValidateKey(key);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            var values = await ReadAsync(cancellationToken).ConfigureAwait(false);

            if (!values.TryGetValue(key, out var element))
            {
                // A missing key yields default(T), which is null for reference types and
                // zero/false for value types, indistinguishable from a stored default.
                return default;
            }

            return JsonSerializer.Deserialize<T>(element, Options);
        }
        catch (Exception ex)
        {
            CrashBreadcrumbs.Mark("JsonConfigPersistence.LoadAsync:EXCEPTION", $"key={key} path={_filePath} ex={ex}");
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        ValidateKey(key);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            var current = await ReadAsync(cancellationToken).ConfigureAwait(false);
            var values = new Dictionary<string, JsonElement>(current, StringComparer.Ordinal);

            // Deleting an absent key leaves the file untouched, so its timestamp and the cache
            // stay as they were.
            if (values.Remove(key))
            {
                await WriteAsync(values, cancellationToken).ConfigureAwait(false);
                CacheAfterWrite(values);
            }
        }
        catch (Exception ex)
        {
            CrashBreadcrumbs.Mark("JsonConfigPersistence.DeleteAsync:EXCEPTION", $"key={key} path={_filePath} ex={ex}");
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    private void CacheAfterWrite(Dictionary<string, JsonElement> values)
    {
        // Can return null if the file vanished between the WriteAsync Move and this stat (e.g. a
        // concurrent DeleteAsync, or antivirus quarantine). Falling through to a non-null cache entry
        // would later be served in cache-hit form by ReadAsync because nothing would force a file
        // re-stat — returning stale state after the on-disk side disappeared.
        var ts = TryGetCurrentWriteTimeUtc();
        if (!ts.HasValue)
        {
            Cache.TryRemove(_filePath, out _);
            return;
        }
        Cache[_filePath] = new CachedEntry(values, ts);
    }

    private async Task<Dictionary<string, JsonElement>> ReadAsync(CancellationToken cancellationToken)
    {
        if (Cache.TryGetValue(_filePath, out var cached))
        {
            var ts = TryGetCurrentWriteTimeUtc();
            // Nullable comparison: a cached missing-file entry (null) stays valid only while the
            // file is still absent, or while the stat keeps failing.
            if (ts == cached.WriteTimeUtc)
            {
                // Return the cache's own dictionary directly. Every caller in this class copies via
                // `new Dictionary<string, JsonElement>(current, StringComparer.Ordinal)` before
                // mutating, so the cached dictionary is never modified in place — saving
                // one full-blob allocation plus per-key copies on every hit.
                return cached.Values;
            }
            Cache.TryRemove(_filePath, out _);
        }

        if (!File.Exists(_filePath))
        {
            var fresh = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            // The file can appear between the existence check and this stat; caching only on null
            // keeps an empty bag from being pinned to a real timestamp.
            var mtime = TryGetCurrentWriteTimeUtc();
            // A missing file has no timestamp; the empty bag is cached against that, so the file's
            // later appearance (with a timestamp) invalidates the entry.
            if (mtime == null)
            {
                Cache[_filePath] = new CachedEntry(fresh, null);
            }
            return fresh;
        }

        try
        {
            // Reject pathologically large files before deserializing; protects against a corrupt or
            // attacker-substituted blob that would OOM the deserializer.
            var fileInfo = new FileInfo(_filePath);
            if (fileInfo.Length > MaxConfigFileBytes)
            {
                CrashBreadcrumbs.Mark("JsonConfigPersistence.ReadAsync:file-too-large", $"bytes={fileInfo.Length}");
                // Quarantine the oversized file out of the hot path so it doesn't re-trip the guard on
                // every load until the user changed some setting. Best effort: any failure here is
                // swallowed so the app keeps launching with defaults.
                var quarantine = _filePath + ".oversized-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + ".json";
                try
                {
                    File.Move(_filePath, quarantine, overwrite: false);
                    CrashBreadcrumbs.Mark("JsonConfigPersistence.ReadAsync:quarantined-oversized-file", quarantine);
                }
                catch (Exception ex)
                {
                    CrashBreadcrumbs.Mark("JsonConfigPersistence.ReadAsync:quarantine-oversized-failed", ex.Message);
                }
                var emptyOversized = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
                Cache.TryRemove(_filePath, out _);
                // The cache is cleared rather than filled, so a later successful quarantine or a
                // replaced file is read fresh.
                return emptyOversized;
            }

            // Capture the timestamp BEFORE opening the stream and deserializing so the cache entry
            // reflects the on-disk state we actually read, not whatever mtime the file jumps to when
            // a concurrent writer's `File.Move` lands mid-deserialize. Caching the new mtime against
            // pre-mutation values would permanently serve stale state until the next external write.
            var observedBeforeRead = TryGetCurrentWriteTimeUtc();
            await using var stream = new FileStream(
                _filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 64 * 1024,
                options: FileOptions.Asynchronous | FileOptions.SequentialScan);
            // A file containing JSON null deserializes to null and is treated as an empty bag.
            var values = await JsonSerializer.DeserializeAsync<Dictionary<string, JsonElement>>(stream, Options, cancellationToken)
                ?? new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            // If we couldn't observe a stable mtime before reading, leave the cache cold instead of
            // memoizing against the post-read mtime — same correctness property as CacheAfterWrite.
            if (observedBeforeRead.HasValue)
            {
                // The entry is keyed to the pre-read timestamp; if the file changed during the
                // read, the next stat differs and forces a re-read.
                Cache[_filePath] = new CachedEntry(values, observedBeforeRead);
            }
            else
            {
                Cache.TryRemove(_filePath, out _);
            }
            return values;
        }
        catch (JsonException ex)
        {
            // Quarantine the corrupt file so the next launch does not also fail to parse it. We keep
            // the original contents in a timestamped sibling so support can still inspect them.
            var quarantine = _filePath + ".corrupt-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + ".json";
            try
            {
                File.Move(_filePath, quarantine, overwrite: false);
                CrashBreadcrumbs.Mark("JsonConfigPersistence.ReadAsync:quarantined-corrupt-file", quarantine);
            }
            catch (Exception moveEx)
            {
                CrashBreadcrumbs.Mark("JsonConfigPersistence.ReadAsync:quarantine-failed", moveEx.Message);
            }
            CrashBreadcrumbs.Mark("JsonConfigPersistence.ReadAsync:corrupt-json", ex.Message);
            var empty = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            Cache.TryRemove(_filePath, out _);
            return empty;
        }
    }

    private async Task WriteAsync(Dictionary<string, JsonElement> values, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // A unique temp name in the same directory keeps the final Move a same-volume rename and
        // avoids clashes between processes.
        var temp = _filePath + ".tmp-" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);

        try
        {
            await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                await JsonSerializer.SerializeAsync(stream, values, Options, cancellationToken).ConfigureAwait(false);
                // Flushing before the stream is disposed and the file is moved ensures the full
                // payload is in the temp file when it replaces the target.
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            File.Move(temp, _filePath, overwrite: true);
        }
        finally
        {
            // Cleanup runs on every path; after a successful move the temp no longer exists, so
            // this only removes leftovers from a failed or cancelled write. Delete failures are
            // ignored so they never mask the original exception.
            try
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            catch (IOException)
            {
            }
        }
    }

    private static void ValidateKey(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        // Length is counted in UTF-16 characters, so 256 is the cap on key.Length.
        if (key.Length > MaxKeyLength)
        {
            throw new ArgumentException($"Configuration keys cannot exceed {MaxKeyLength} characters.", nameof(key));
        }
    }

}
