/*
 * Runs MetaEditor64 as a hidden child process to compile one MQ5 file and reports how the run
 * ended. CompileAsync checks that both files exist, may swap in Windows short paths, and builds
 * the /compile, /inc and /log arguments. It then starts the process and waits through
 * WaitForExitAsync, which combines the caller's token with the timeout. Both the cancellation
 * registration and the timeout branch kill the whole process tree. Errors from starting or waiting
 * are returned in the result rather than thrown.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace AlraRen.Engine.BuildCenter;

/// <summary>
/// Invokes headless MetaEditor64 compiles with a wall-clock timeout (kills the process on expiry).
/// </summary>
public sealed class MetaEditorCompilationService : IMetaEditorCompilationService
{
    public async Task<CompileInvocationResult> CompileAsync(
        string metaEditorPath,
        string mq5Path,
        string logPath,
        string mql5IncludeRoot,
        TimeSpan timeout,
        CancellationToken ct = default)
    {
        // Missing inputs return at once with an empty argument string, because no command line has
        // been built yet.
        if (!File.Exists(metaEditorPath))
        {
            return new CompileInvocationResult(false, false, false, false, null, string.Empty, null, "MetaEditor64.exe not found.");
        }

        if (!File.Exists(mq5Path))
        {
            return new CompileInvocationResult(false, false, false, false, null, string.Empty, null, "Staged MQ5 not found.");
        }

        var effectiveMq5 = mq5Path;
        var effectiveLog = logPath;
        var effectiveInclude = mql5IncludeRoot;
        // Records whether short paths were substituted. It only tags the argument string in the
        // success result.
        var used83 = false;

        // Short-path (8.3) substitution only when a path contains a space.
        if (effectiveMq5.Contains(' ') || effectiveLog?.Contains(' ') == true)
        {
            // Only the MQ5 path's short form decides whether substitution happens. If that form
            // comes back unchanged, for example when GetShortPath fails or the host is not
            // Windows, the log and include paths stay long too.
            var s83 = GetShortPath(effectiveMq5);
            // The log file's folder is shortened and the original file name is appended to it.
            // GetShortPathName resolves only paths that already exist, and the log file may not
            // exist yet.
            var logDir = Path.GetDirectoryName(effectiveLog) ?? effectiveLog;
            var s83Log = GetShortPath(logDir);
            if (!string.Equals(s83, effectiveMq5, StringComparison.OrdinalIgnoreCase))
            {
                effectiveMq5 = s83;
                effectiveLog = Path.Combine(s83Log, Path.GetFileName(logPath));
                if (!string.IsNullOrEmpty(effectiveInclude))
                {
                    // The include root is shortened only inside this branch, so it keeps its long
                    // form whenever the MQ5 path is not shortened.
                    effectiveInclude = GetShortPath(effectiveInclude);
                }
                used83 = true;
            }
        }

        var arguments = new System.Text.StringBuilder();
        // For C:\ws\a.mq5, C:\MQL5 and C:\ws\a.log this yields /compile:"C:\ws\a.mq5"
        // /inc:"C:\MQL5" /log:"C:\ws\a.log". The /inc part is left out when no include root is
        // given.
        arguments.Append("/compile:\"").Append(effectiveMq5).Append('"');
        if (!string.IsNullOrWhiteSpace(effectiveInclude))
        {
            arguments.Append(" /inc:\"").Append(effectiveInclude).Append('"');
        }

        arguments.Append(" /log:\"").Append(effectiveLog).Append('"');
        var args = arguments.ToString();

        // The working directory is the include root when one is given. Otherwise it is
        // MetaEditor's own folder, falling back to the current directory.
        var psi = new ProcessStartInfo
        {
            FileName = metaEditorPath,
            Arguments = args,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = string.IsNullOrWhiteSpace(effectiveInclude)
                ? (Path.GetDirectoryName(metaEditorPath) ?? Environment.CurrentDirectory)
                : effectiveInclude,
        };

        Process? proc = null;
        try
        {
            proc = Process.Start(psi);
            if (proc is null)
            {
                return new CompileInvocationResult(false, false, false, false, null, args, logPath, "Process.Start returned null.");
            }

            // The registration is made after a successful start, so cancellation kills MetaEditor
            // and any child processes at once. It is disposed when the method returns, so a
            // cancellation after that point does nothing.
            using var reg = ct.Register(() =>
            {
                try
                {
                    if (!proc.HasExited)
                    {
                        proc.Kill(entireProcessTree: true);
                    }
                }
                catch
                {
                    /* best effort */
                }
            });

            // The wait returns false only when it ended without the process exiting, whether
            // through the timeout or through cancellation.
            var exited = await WaitForExitAsync(proc, timeout, ct).ConfigureAwait(false);
            // Cancellation is tested before the timeout result, so a cancelled token is reported
            // as Cancelled even if the process had already exited.
            if (ct.IsCancellationRequested)
            {
                return new CompileInvocationResult(true, false, false, true, null, args, logPath, "Cancelled.");
            }

            if (!exited)
            {
                try
                {
                    // A failed Kill is ignored, and the run is still reported as timed out.
                    proc.Kill(entireProcessTree: true);
                }
                catch
                {
                    /* best effort */
                }

                // The message rounds to whole seconds, so a timeout of 90.4 seconds reads "Timed
                // out after 90s."
                return new CompileInvocationResult(
                    true,
                    false,
                    true,
                    false,
                    null,
                    args,
                    logPath,
                    $"Timed out after {timeout.TotalSeconds:0}s.");
            }

            int? exitCode = null;
            try
            {
                // The exit code stays null if reading it throws.
                exitCode = proc.ExitCode;
            }
            catch
            {
                // some terminals expose no exit code reliably
            }

                    // Reaching this point only means MetaEditor exited within the timeout, and the
                    // exit code is passed on without being examined. The argument string gains an
                    // [8.3] tag when short paths were used, and EffectiveMq5Path carries the path
                    // that was actually compiled. The log path stays the original long path.
                    return new CompileInvocationResult(
                true,
                true,
                false,
                false,
                exitCode,
                args + (used83 ? " [8.3]" : ""),
                logPath,
                null,
                EffectiveMq5Path: effectiveMq5);
        }
        catch (Exception ex)
        {
            // Exceptions from starting or waiting become a failed result that carries the
            // exception message.
            return new CompileInvocationResult(false, false, false, false, null, args, logPath, ex.Message);
        }
        finally
        {
            try
            {
                proc?.Dispose();
            }
            catch
            {
                // best effort
            }
        }
    }

    private static async Task<bool> WaitForExitAsync(Process proc, TimeSpan timeout, CancellationToken ct)
    {
        // The linked source fires on either the caller's token or the timeout, so a single await
        // covers both.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            await proc.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            // After cancellation, HasExited separates a process that finished just as the token
            // fired from one that is still running.
            return proc.HasExited;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetShortPathName(string lpszLongPath, System.Text.StringBuilder lpszShortPath, int cchBuffer);

    private static string GetShortPath(string path)
    {
        // Empty paths and non-Windows hosts return the input unchanged, because the kernel32 call
        // exists only on Windows.
        if (string.IsNullOrEmpty(path) || !RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return path;
        }
        try
        {
            var sb = new System.Text.StringBuilder(1024);
            // GetShortPathName returns 0 on failure, and returns a value larger than the buffer
            // when 1024 characters are too few. Both cases fall through and return the original
            // path.
            var result = GetShortPathName(path, sb, 1024);
            if (result > 0 && result <= 1024)
            {
                return sb.ToString();
            }
        }
        catch { }
        return path;
    }
}
