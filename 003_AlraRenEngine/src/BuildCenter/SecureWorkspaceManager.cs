/*
 * Picks one writable root for compile jobs when the manager is constructed, then creates job
 * folders under it and removes stale ones. CreateAsync builds a GUID-named job folder with
 * Experts, logs and out subfolders and restricts its ACL to the current Windows user. It then
 * writes a small JSON manifest and returns a CompileWorkspace, whose disposal does the cleanup for
 * that job. SweepOrphansAsync walks the same root, overwrites MQ5 files and deletes job folders
 * created before a cutoff. Both methods rely on WorkspaceRoot, which is fixed for the life of the
 * instance.
 */
using AlraRen.Engine.Shared;

namespace AlraRen.Engine.BuildCenter;

/// <summary>
/// LocalAppData-backed workspace root with best-effort MQ5 secure delete (overwrite) on cleanup.
/// </summary>
public sealed class SecureWorkspaceManager : ISecureWorkspaceManager
{
    public string WorkspaceRoot { get; }

    public SecureWorkspaceManager(string? root = null)
    {
        // Probing happens here, so constructing the manager touches the file system. It throws
        // UnauthorizedAccessException when no candidate and no fallback can be created.
        WorkspaceRoot = ResolveWritableWorkspaceRoot(root);
    }

    /// <summary>
    /// Walks writable fallbacks (preferred root, app data, Temp, user profile) and keeps the first root
    /// where a probe file can be written; otherwise creates a unique directory under Temp.
    /// </summary>
    private static string ResolveWritableWorkspaceRoot(string? preferred)
    {
        // Candidates are kept in priority order, and a blank preferred root is skipped rather than
        // tried.
        var candidates = new List<string?>();
        if (!string.IsNullOrWhiteSpace(preferred))
        {
            candidates.Add(preferred);
        }

        candidates.Add(AppDataPaths.Combine("CompileWorkspaces"));
        candidates.Add(Path.Combine(Path.GetTempPath(),
            "AlraRen", "CompileWorkspaces"));
        candidates.Add(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "AlraRen", "CompileWorkspaces"));

        Exception? last = null;
        // The case-insensitive Distinct drops a preferred root that matches a built-in candidate,
        // so no folder is probed twice. The first occurrence keeps its position in the order.
        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                Directory.CreateDirectory(candidate!);
                // The GUID suffix keeps probes from separate instances from colliding. Writing a
                // real file also rejects folders that can be created but not written to.
                var probe = Path.Combine(candidate!, ".write_probe_" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "ok");
                try
                {
                    File.Delete(probe);
                }
                catch
                {
                    // probe cleanup is best-effort
                }

                // Breadcrumb failures are swallowed, so logging can never reject a root that
                // passed the probe.
                try
                {
                    CrashBreadcrumbs.Mark("SecureWorkspaceManager.Root", candidate!);
                }
                catch
                {
                    /* observability only */
                }

                return candidate!;
            }
            catch (Exception ex)
            {
                // Only the latest failure is kept. It becomes the inner exception if the final
                // fallback also fails.
                last = ex;
                try
                {
                    CrashBreadcrumbs.Mark(
                        "SecureWorkspaceManager.RootDenied",
                        $"{candidate} — {ex.GetBaseException().Message}");
                }
                catch
                {
                    /* observability only */
                }
            }
        }

        // Last-resort unique directory under Temp (always user-writable on Windows)
        var uniqueFallback = Path.Combine(
            Path.GetTempPath(),
            "AlraRen-ws-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The fallback folder is created without a write probe.
            Directory.CreateDirectory(uniqueFallback);
            return uniqueFallback;
        }
        catch
        {
            throw new UnauthorizedAccessException(
                "Could not create a writable compile workspace under LocalAppData or Temp. "
                + "Check folder permissions for %LOCALAPPDATA%\\AlraRen and %TEMP%.",
                last);
        }
    }

    public Task<CompileWorkspace> CreateAsync(CancellationToken ct = default)
    {
        var id = Guid.NewGuid();
        var workspaceRoot = Path.Combine(WorkspaceRoot, id.ToString("N"));
        var expertsDir = Path.Combine(workspaceRoot, "Experts");
        var logsDir = Path.Combine(workspaceRoot, "logs");
        var outDir = Path.Combine(workspaceRoot, "out");

        try
        {
            ct.ThrowIfCancellationRequested();
            // Creating the subfolders also creates workspaceRoot itself, which must exist before
            // its ACL can be changed.
            Directory.CreateDirectory(expertsDir);
            Directory.CreateDirectory(logsDir);
            Directory.CreateDirectory(outDir);

            // Lock the whole job folder down to the current Windows user BEFORE MQ5 is written.
            var aclError = LockDownToCurrentUser(workspaceRoot);
            // Off Windows, LockDownToCurrentUser returns null, so this check can only reject on
            // Windows, and AclSecured ends up true on other hosts.
            if (OperatingSystem.IsWindows() && aclError is not null)
            {
                // Remove a half-baked workspace rather than continue sensitive work unsecured.
                throw new UnauthorizedAccessException(
                    "Could not secure compile workspace ACL: " + aclError);
            }

            var manifestPath = Path.Combine(workspaceRoot, "workspace.json");
            // Records the job id, the creation time in round-trip O format and the creating
            // process id, for example {"id":"<32 hex digits>","createdUtc":"…Z","pid":1234}.
            var manifestJson =
                $"{{\"id\":\"{id:N}\",\"createdUtc\":\"{DateTime.UtcNow:O}\",\"pid\":{Environment.ProcessId}}}";
            File.WriteAllText(manifestPath, manifestJson);

            // All the work is synchronous and the returned Task is already completed. The token is
            // checked only once, before the folders are created.
            return Task.FromResult(new CompileWorkspace
            {
                Id = id,
                RootPath = workspaceRoot,
                ExpertsDir = expertsDir,
                LogsDir = logsDir,
                OutDir = outDir,
                ManifestPath = manifestPath,
                AclSecured = aclError is null,
            });
        }
        catch
        {
            // Any failure, including cancellation or the ACL error, removes whatever part of the
            // folder was made and then rethrows the original exception.
            try
            {
                if (Directory.Exists(workspaceRoot))
                {
                    Directory.Delete(workspaceRoot, recursive: true);
                }
            }
            catch
            {
                // best-effort rollback
            }

            throw;
        }
    }

    /// <summary>
    /// Replaces the inherited DACL with an explicit allow for the *current* user only (no inheritance
    /// from Users/Everyone). Returns an error string on failure and null on success or on non-Windows hosts.
    /// </summary>
    private static string? LockDownToCurrentUser(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null; // ACLs are applied on Windows only
        }

        try
        {
            var dirInfo = new DirectoryInfo(path);
            var security = dirInfo.GetAccessControl();
            // Protecting the DACL with preserveInheritance set to false drops every inherited
            // rule, leaving only the rules set explicitly on this folder.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            var userSid = System.Security.Principal.WindowsIdentity.GetCurrent().User;
            // Returning here happens before SetAccessControl, so the folder's ACL is left
            // unchanged.
            if (userSid is null)
            {
                return "Current Windows user identity was unavailable.";
            }

            // Any explicit rules for this user are replaced by the single FullControl rule added
            // next.
            security.PurgeAccessRules(userSid);
            // ContainerInherit plus ObjectInherit with no propagation flags applies the rule to
            // the folder, its subfolders and its files, including MQ5 files written later.
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                userSid,
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit
                | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
            dirInfo.SetAccessControl(security);
            return null;
        }
        catch (Exception ex)
        {
            // Failures are returned as text rather than thrown, and CreateAsync decides how to
            // react.
            return ex.Message;
        }
    }

    public async Task SweepOrphansAsync(TimeSpan olderThan, CancellationToken ct = default)
    {
        // Passing ct to Task.Run skips the whole sweep if the token is already cancelled.
        await Task.Run(() =>
        {
            var errors = new List<Exception>();
            try
            {
                if (!Directory.Exists(WorkspaceRoot))
                {
                    return;
                }

                // Folders created at or before now minus olderThan are swept. With olderThan at 24
                // hours, a folder made 30 hours ago is removed and one made 2 hours ago is kept.
                var cutoff = DateTime.UtcNow - olderThan;
                foreach (var dir in Directory.EnumerateDirectories(WorkspaceRoot))
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        var created = Directory.GetCreationTimeUtc(dir);
                        if (created > cutoff)
                        {
                            continue;
                        }

                        // An MQ5 that cannot be overwritten throws, which skips Directory.Delete
                        // for that folder so it stays on disk. The loop then moves on to the next
                        // folder.
                        foreach (var mq5 in Directory.EnumerateFiles(dir, "*.mq5", SearchOption.AllDirectories))
                        {
                            if (!CompileWorkspace.BestEffortSecureDelete(mq5))
                            {
                                throw new IOException($"Plaintext MQ5 cleanup failed: {mq5}");
                            }
                        }

                        Directory.Delete(dir, recursive: true);
                    }
                    catch (Exception ex)
                    {
                        errors.Add(new IOException($"Orphan workspace cleanup failed: {dir}", ex));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown as-is rather than collected, and any folders not yet
                // reached are left untouched.
                throw;
            }
            catch (Exception ex)
            {
                // This catches failures of the root enumeration itself.
                errors.Add(ex);
            }

            if (errors.Count > 0)
            {
                // Cleanup problems surface only after every folder has been tried, all together as
                // one AggregateException.
                throw new AggregateException(
                    "One or more orphan compile workspaces could not be cleaned; plaintext may remain.",
                    errors);
            }
        }, ct).ConfigureAwait(false);
    }
}
