using System;
using System.IO;
using System.Text;

namespace AlraRen.Engine.Shared;

/// <summary>
/// Durable stage markers for crashes that bypass every managed handler —
/// native faults and fail-fast exits. A message box can't survive those:
/// the process is already gone, so the log leads with the stage marker itself.
///
/// Write-through appends, flushed per marker: every marker survives a subsequent crash.
/// </summary>
public static class CrashBreadcrumbs
{
    private static readonly object Gate = new();
    private static string? _logPath;

    /// <summary>Handle held open across markers, opened with FileOptions.WriteThrough.</summary>
    private static FileStream? _stream;

    private static string LogPath
    {
        get
        {
            // Lock-free fast path; once set, the path is never changed again.
            if (_logPath != null)
            {
                return _logPath;
            }

            lock (Gate)
            {
                // Re-check under lock (double-checked singleton pattern) — a concurrent
                // winner may have already resolved LogPath while this thread raced in.
                if (_logPath != null)
                {
                    return _logPath;
                }

                try
                {
                    var dir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "GARRADEX", "EAEnhancer");
                    Directory.CreateDirectory(dir);
                    _logPath = Path.Combine(dir, "EAEnhancer.breadcrumbs.log");
                }
                catch
                {
                    // Read-only profile: a plugin-adjacent log beats no marker at all.
                    _logPath = Path.Combine(AppContext.BaseDirectory, "EAEnhancer.breadcrumbs.log");
                }
            }

            return _logPath;
        }
    }

    /// <summary>
    /// Appends one stage marker and flushes it to disk before returning.
    /// </summary>
    public static void Mark(string stage, string detail = "")
    {
        try
        {
            // One newline-terminated line per marker with time and managed thread id, so
            // interleaved threads can be told apart.
            var line = string.IsNullOrEmpty(detail)
                ? $"[{DateTime.Now:HH:mm:ss.fff}] tid={Environment.CurrentManagedThreadId} {stage}\n"
                : $"[{DateTime.Now:HH:mm:ss.fff}] tid={Environment.CurrentManagedThreadId} {stage} — {detail}\n";

            // Encoding happens outside the lock to keep the locked section down to the write and
            // flush.
            var bytes = Encoding.UTF8.GetBytes(line);
            // The same Gate guards LogPath resolution and Reset; Monitor locks are re-entrant, so
            // resolving LogPath inside this lock is fine.
            lock (Gate)
            {
                var fs = GetOrOpenStream();
                fs.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes past the OS cache, which is what lets a marker
                // outlive a native crash that follows.
                fs.Flush(true);
            }
        }
        catch
        {
            // Breadcrumbs are best-effort by design — a marker must never itself crash.
        }
    }

    /// <summary>
    /// Returns the held WriteThrough stream, opening it lazily in append mode
    /// on the first marker and again after Reset disposed it.
    /// </summary>
    private static FileStream GetOrOpenStream()
    {
        if (_stream != null)
        {
            return _stream;
        }

        // Append creates the file if it is missing; FileShare.Read lets the log be viewed while
        // the handle stays open.
        _stream = new FileStream(
            LogPath,
            FileMode.Append,
            FileAccess.Write,
            FileShare.Read,
            bufferSize: 4096,
            FileOptions.WriteThrough);
        return _stream;
    }

    /// <summary>
    /// Disposes the held handle and truncates the file so the next marker
    /// reopens into the fresh file.
    /// </summary>
    public static void Reset()
    {
        try
        {
            lock (Gate)
            {
                // The held handle only shares Read, so it must be closed before WriteAllText can
                // overwrite the file.
                _stream?.Dispose();
                _stream = null;
                // Truncates to a single header line; the next Mark reopens in append mode after
                // it.
                File.WriteAllText(LogPath, $"=== EA Enhancer run started {DateTime.Now:O} ===\n");
            }
        }
        catch
        {
        }
    }
}
