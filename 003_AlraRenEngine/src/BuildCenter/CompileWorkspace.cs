/*
 * Holds the paths of one compile job folder and removes that folder on disposal, overwriting MQL5
 * sources with random bytes first. DisposeAsync overwrites StagedMq5Path and then every *.mq5
 * under RootPath, and deletes the folder only if all of those succeed. Any failure sets
 * CleanupSucceeded to false, records CleanupError and surfaces as an IOException from the await.
 * BestEffortSecureDelete is static, and the orphan sweep in SecureWorkspaceManager calls it too.
 */
using System.Security.Cryptography;

namespace AlraRen.Engine.BuildCenter;

/// <summary>
/// Ephemeral compile job directory (LocalAppData). Cleanup performs a best-effort random overwrite
/// of <c>*.mq5</c> before deletion, then removes the folder.
/// </summary>
public sealed class CompileWorkspace : IAsyncDisposable
{
    public required Guid Id { get; init; }

    public required string RootPath { get; init; }

    public required string ExpertsDir { get; init; }

    public required string LogsDir { get; init; }

    public required string OutDir { get; init; }

    public required string ManifestPath { get; init; }

    /// <summary>True when the job folder was locked to the creating Windows user at creation time.</summary>
    public bool AclSecured { get; internal set; } = true;

    /// <summary>
    /// DisposeAsync overwrites this file before it scans the folder, so a staged file outside
    /// RootPath is covered as well.
    /// </summary>
    public string? StagedMq5Path { get; set; }

    /// <summary>Path to the MetaEditor-produced EX5.</summary>
    public string? StagedEx5Path { get; set; }

    /// <summary>
    /// Overwrites a plaintext MQL5 file with random bytes (best-effort) then deletes it.
    /// </summary>
    public static bool SecureDeleteMq5(string mq5Path)
    {
        return BestEffortSecureDelete(mq5Path);
    }

    /// <summary>
    /// Overwrites <paramref name="path"/> with random bytes (best-effort) then deletes it.
    /// </summary>
    public static bool BestEffortSecureDelete(string path)
    {
        // A blank or missing path counts as already deleted and returns true, so cleanup does not
        // report files that are already gone.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return true;
        }

        try
        {
            var length = new FileInfo(path).Length;
            if (length > 0)
            {
                // The buffer holds at most 1 MiB and is reused. A 2.5 MiB file is written as
                // chunks of 1 MiB, 1 MiB and 0.5 MiB, each freshly filled with random bytes. Empty
                // files skip the overwrite and are only deleted.
                var buffer = new byte[Math.Min(1024 * 1024, length)];
                // FileShare.None fails while another handle has the file open, which lands in the
                // catch and returns false.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    long remaining = length;
                    while (remaining > 0)
                    {
                        var chunk = (int)Math.Min(buffer.Length, remaining);
                        RandomNumberGenerator.Fill(buffer.AsSpan(0, chunk));
                        fs.Write(buffer, 0, chunk);
                        remaining -= chunk;
                    }

                    // Flushing to disk before File.Delete makes sure the random bytes reach the
                    // disk rather than sitting in a buffer.
                    fs.Flush(flushToDisk: true);
                }
            }

            File.Delete(path);
            // Success is judged by the file actually being gone afterwards.
            return !File.Exists(path);
        }
        catch
        {
            // Every exception maps to false, and DisposeAsync adds the path to its failure list.
            return false;
        }
    }

    /// <summary>
    /// Stays false until DisposeAsync confirms that RootPath no longer exists.
    /// </summary>
    public bool CleanupSucceeded { get; private set; }

    public string? CleanupError { get; private set; }

    public async ValueTask DisposeAsync()
    {
        // The file work runs on the thread pool, and exceptions thrown inside propagate out of the
        // await.
        await Task.Run(() =>
        {
            try
            {
                var cleanupErrors = new List<string>();
                if (!string.IsNullOrWhiteSpace(StagedMq5Path)
                    && !BestEffortSecureDelete(StagedMq5Path))
                {
                    cleanupErrors.Add(StagedMq5Path!);
                }

                if (Directory.Exists(RootPath))
                {
                    foreach (var file in Directory.EnumerateFiles(RootPath, "*.mq5", SearchOption.AllDirectories))
                    {
                        if (!BestEffortSecureDelete(file))
                        {
                            cleanupErrors.Add(file);
                        }
                    }
                }

                // Throwing here skips Directory.Delete, so a folder that still holds an MQ5 that
                // could not be overwritten is left in place.
                if (cleanupErrors.Count > 0)
                {
                    throw new IOException(
                        "Plaintext MQ5 cleanup failed: " + string.Join(", ", cleanupErrors));
                }

                if (Directory.Exists(RootPath))
                {
                    Directory.Delete(RootPath, recursive: true);
                }

                CleanupSucceeded = !Directory.Exists(RootPath);
                if (!CleanupSucceeded)
                {
                    throw new IOException("Compile workspace still exists after cleanup: " + RootPath);
                }
            }
            catch (Exception ex)
            {
                CleanupSucceeded = false;
                // When the failure is the IOException built above, this message lists the paths
                // that failed.
                CleanupError = ex.Message;
                throw new IOException(
                    "Compile workspace cleanup failed; plaintext may remain: " + RootPath, ex);
            }
        }).ConfigureAwait(false);
    }
}
