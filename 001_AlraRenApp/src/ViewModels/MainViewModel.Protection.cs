/*
 * Protection side of the enhancer view model. It keeps the protection salt in the settings, and
 * keeps the ledger of protection records on disk: validated, written through a temp file, with the
 * previous copy kept as ".bak". It imports and exports the ledger and the private-key JWK, loads
 * one .mq5 source, then previews or injects a protection block and publishes the result. Imports,
 * restores and file loads share the single _protectionImportCts slot, so a newer one cancels the
 * older. Generation counters for import, source and inputs are read before each await and compared
 * after it, so results from superseded work are dropped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using AlraRen.Engine.EaEnhancement;

namespace AlraRen.App.ViewModels
{
public partial class EaEnhancerViewModel
{
    // ===================================================
    // --- Local EA Protection Engine ---
    // ===================================================

    private string ProtectionLedgerPath => _protection.ProtLedgerPath;
    /// <summary>
    /// True when this module has produced an EA of its own; it lets preview and injection run
    /// without any loaded file.
    /// </summary>
    private bool HasInternalGeneratedProtectionSource =>
        !string.IsNullOrWhiteSpace(_lastInternalProtectionGeneratedSource);

    /// <summary>Inputs of the protection block: a change to any of them makes the last protected output stale.</summary>
    private static readonly HashSet<string> ProtectionInputPropertyNames = new(StringComparer.Ordinal)
    {
        nameof(ProtectionAccount), nameof(ProtectionEaName), nameof(ProtectionInjectEaName), nameof(ProtectionBroker),
        nameof(ProtectionServer), nameof(ProtectionLicenseType), nameof(ProtectionExpiry), nameof(ProtectionVariableName),
        nameof(ProtectionLockMode), nameof(ProtectionFailMode), nameof(ProtectionLogInit), nameof(ProtectionExpiryEnforcement),
        nameof(ProtectionClockRollback), nameof(ProtectionDeadFunctions), nameof(ProtectionWarnDays),
        nameof(ProtectionTickInterval), nameof(ProtectionTimerSeconds), nameof(ProtectionPreserveExistingPositionManagement),
        nameof(ProtectionLayer1), nameof(ProtectionLayer2), nameof(ProtectionLayer3), nameof(ProtectionLayer4), nameof(ProtectionLayer5),
        nameof(ProtectionLayer6), nameof(ProtectionLayer7), nameof(ProtectionLayer8), nameof(ProtectionLayer9), nameof(ProtectionLayer10),
    };

    /// <summary>Settings key (<see cref="_configPersistence"/>) of the salt kept across starts.</summary>
    private const string ProtectionSaltKey = "prot-salt";

    /// <summary>
    /// Replaces the constructor's random salt with the salt kept in the settings; on the first
    /// start the random salt is kept there instead. Then marks the salt ready for activation and
    /// regeneration.
    /// </summary>
    private async Task InitializeProtectionSaltAsync()
    {
        // A failed load or save is only recorded as a breadcrumb, and the salt in memory stays as
        // it was: the constructor's random value or the loaded one.
        try
        {
            // Resumes on the captured context, so the ProtectionSalt assignment below runs there
            // like any other property change.
            var stored = await _configPersistence.LoadAsync<string>(ProtectionSaltKey).ConfigureAwait(true);
            // This assignment raises OnProtectionSaltChanged, but ProtectionSaltReady is still
            // false, so the loaded value is not written back. A stored value that is null or
            // whitespace counts as missing, and the current salt is saved instead.
            if (!string.IsNullOrWhiteSpace(stored)) ProtectionSalt = stored;
            else await _configPersistence.SaveAsync(ProtectionSaltKey, ProtectionSalt).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AlraRen.Engine.Shared.CrashBreadcrumbs.Mark("EaEnhancer.InitializeProtectionSalt", ex.Message);
        }
        // Set after the try, so it also happens after a failure; from here on every salt change is
        // saved.
        ProtectionSaltReady = true;
    }

    /// <summary>
    /// Once the kept salt is loaded, a new salt (regenerated, from an imported JWK or a loaded
    /// configuration) replaces it in the settings, so the next start derives the same identity.
    /// </summary>
    partial void OnProtectionSaltChanged(string value)
    {
        // Fire-and-forget: SaveProtectionSaltAsync catches its own exceptions and reports them on
        // the status line. Changes made before the salt is ready are not saved.
        if (ProtectionSaltReady) _ = SaveProtectionSaltAsync(value);
    }

    /// <summary>
    /// Writes the salt under ProtectionSaltKey, overwriting the value kept for the next start.
    /// </summary>
    private async Task SaveProtectionSaltAsync(string salt)
    {
        try
        {
            await _configPersistence.SaveAsync(ProtectionSaltKey, salt).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusMessage = "Protection salt could not be kept for the next start: " + ex.Message;
        }
    }

    /// <summary>A ledger is accepted only when every record has an Id and a code, and no Id repeats.</summary>
    private static bool ValidateLedgerCandidate(IReadOnlyCollection<ProtectionRecord>? records, out string problem)
    {
        // Checks run in order and the first one that fails gives the message. Example: two
        // records, both with code, both with Id "a", pass the second check and fail the third with
        // the duplicate message. An empty, non-null collection passes all three. Ids are compared
        // ordinally, so "A" and "a" count as different.
        problem = records is null ? "The ledger is empty or unreadable."
            : records.Any(r => string.IsNullOrWhiteSpace(r.Id) || string.IsNullOrWhiteSpace(r.Code)) ? "A ledger record has no Id or code."
            : records.GroupBy(r => r.Id, StringComparer.Ordinal).Any(g => g.Count() > 1) ? "The ledger holds duplicate record Ids."
            : string.Empty;
        // An empty problem string is the only sign of success.
        return problem.Length == 0;
    }

    /// <summary>
    /// Writes the ledger through a temp file; the previous ledger is kept as ".bak", which the
    /// restore falls back to.
    /// </summary>
    private bool PersistLedgerCandidate(IReadOnlyCollection<ProtectionRecord>? records, out string problem)
    {
        // Validation comes first, so a rejected list never touches the disk.
        if (!ValidateLedgerCandidate(records, out problem)) return false;
        try
        {
            string path = ProtectionLedgerPath;
            // Creates the ledger folder on the first write.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string temp = path + ".tmp";
            // The new ledger goes to "<path>.tmp" as UTF-8 without a byte-order mark. If this
            // write fails, the current ledger file is untouched.
            File.WriteAllText(temp, _protection.ProtExportLedgerJson(records!), new UTF8Encoding(false));
            // The current ledger is copied over any older ".bak" before it is replaced, so ".bak"
            // always holds the version just before this write.
            if (File.Exists(path)) File.Copy(path, path + ".bak", true);
            // A move with overwrite puts the temp file in place of the ledger in a single step.
            File.Move(temp, path, true);
            return true;
        }
        catch (Exception ex)
        {
            // Any I/O failure comes back as the exception message, with false.
            problem = ex.Message;
            return false;
        }
    }

    // --- Commands ---

    /// <summary>Import the protection ledger from a JSON file, replacing the
    /// current list once it has been validated and persisted.</summary>
    [RelayCommand]
    private async Task ImportLedgerJson()
    {
        if (!EnsureLicensedAction("ledger import"))
            return;
            
        var ofd = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "JSON (*.json)|*.json|All files (*.*)|*.*"
        };
        if (ofd.ShowDialog() != true) return;
        // Cancels whichever import, restore or file load still holds the shared slot, so only the
        // newest of them gets to finish.
        _protectionImportCts?.Cancel();
        var cts = new CancellationTokenSource();
        _protectionImportCts = cts;
        try
        {
            string filePath = ofd.FileName;
            // Reading, parsing, validation and persistence all run off the UI thread. The tuple
            // carries either a null list and a reason, or the records and an empty string.
            var meta = await Task.Run(async () =>
            {
                // The read is bounded to 16 * 1024 * 1024 = 16,777,216 bytes and observes the same
                // token.
                string json = await AlraRen.Engine.Shared.BoundedFileReader
                    .ReadAllTextAsync(filePath, 16 * 1024 * 1024, cts.Token).ConfigureAwait(false);
                // Checks between steps stop a superseded import before it reaches the write to
                // disk.
                cts.Token.ThrowIfCancellationRequested();
                var importing = _protection.ProtImportLedgerJson(json).ToList();
                cts.Token.ThrowIfCancellationRequested();
                if (!ValidateLedgerCandidate(importing, out string problem))
                    return ((IReadOnlyList<ProtectionRecord>?)null, problem);
                cts.Token.ThrowIfCancellationRequested();
                // The ledger is written before any in-memory state changes, so a failed write
                // leaves both the file and the list as they were.
                if (!PersistLedgerCandidate(importing, out string saveProblem))
                    return ((IReadOnlyList<ProtectionRecord>?)null, "Could not persist the imported ledger. " + saveProblem);
                return ((IReadOnlyList<ProtectionRecord>?)importing, string.Empty);
            }, cts.Token).ConfigureAwait(true);
            if (meta.Item1 is null)
            {
                // The "Could not persist" prefix set above tells a write failure apart from a
                // validation failure, and the status text is chosen from it.
                StatusMessage = meta.Item2.StartsWith("Could not persist", StringComparison.Ordinal)
                    ? "Ledger import rejected; current ledger was preserved: " + meta.Item2
                    : "Ledger import rejected: " + meta.Item2;
                return;
            }
            var imported = meta.Item1.ToList();

            // The engine-side list is refilled only after the file holds the same records, so
            // memory and disk agree.
            _protectionState.Ledger.Clear();
            foreach (var imp in imported) _protectionState.Ledger.Add(imp);

            // A new collection is assigned instead of editing the old one in place, so bindings
            // get a single property change for the whole list.
            ProtectionLedger = new ObservableCollection<ProtectionRecord>(imported);
            RefreshProtectionLedgerView();
            StatusMessage = $"Imported {imported.Count} ledger record(s).";
        }
        catch (OperationCanceledException)
        {
            // A canceled import was replaced by a newer operation, which owns the status line, so
            // this one exits silently.
            return;
        }
        catch (Exception ex)
        {
            StatusMessage = "Ledger import failed; current ledger was preserved: " + ex.Message;
        }
        finally
        {
            // The slot is cleared only while it still holds this source. A newer operation may
            // have replaced it, and its source must stay reachable so it can be canceled.
            if (ReferenceEquals(_protectionImportCts, cts))
                _protectionImportCts = null;
            // Each call disposes its own source, whatever the outcome.
            cts.Dispose();
        }
    }
    
    /// <summary>Export the protection private key (JWK) so the operator can move
    /// or back it up. The export itself is Engine's ProtExportPrivateKeyJWK.</summary>
    [RelayCommand]
    private async Task ExportPrivateKeyJwk()
    {
        if (!EnsureLicensedAction("private-key export"))
            return;
            
        var sfd = new Microsoft.Win32.SaveFileDialog
        {
            FileName = "NHS_Protection_PrivateKey.jwk.json",
            Filter = "JSON (*.json)|*.json|All files (*.*)|*.*"
        };
        if (sfd.ShowDialog() != true) return;
        try
        {
            string path = sfd.FileName;
            // The JWK text is produced on the calling thread; only the file write is moved to the
            // thread pool.
            string json = _protection.ProtExportPrivateKeyJWK();
            // Written as UTF-8 without a byte-order mark; File.WriteAllText replaces any file
            // already at the chosen path.
            await Task.Run(() => File.WriteAllText(path, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))).ConfigureAwait(true);
            StatusMessage = "Private key exported: " + Path.GetFileName(path);
        }
        catch (Exception ex)
        {
            StatusMessage = "Private-key export failed: " + ex.Message;
        }
    }
    
    /// <summary>Import a protection private key (JWK) to restore the publisher
    /// identity. The import itself is Engine's ProtDoImportJwk; this only re-syncs
    /// the display properties from the engine's active identity state.</summary>
    [RelayCommand]
    private async Task ImportPrivateKeyJwk()
    {
        if (!EnsureLicensedAction("private-key import"))
            return;
            
        var ofd = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "JSON (*.json)|*.json|All files (*.*)|*.*"
        };
        if (ofd.ShowDialog() != true) return;
        // Uses the same cancellation slot as the ledger import, so starting a key import cancels a
        // pending ledger import or file load, and the reverse.
        _protectionImportCts?.Cancel();
        var cts = new CancellationTokenSource();
        _protectionImportCts = cts;
        try
        {
            string filePath = ofd.FileName;
            // The engine import and the identity read run off the UI thread. Only plain values
            // come back, and the bound properties are set after the await.
            var imported = await Task.Run<(bool IdentityLoaded, string Brand, string Salt, string LicensorId, string Status)>(async () =>
            {
                string json = await AlraRen.Engine.Shared.BoundedFileReader
                    .ReadAllTextAsync(filePath, 16 * 1024 * 1024, cts.Token).ConfigureAwait(false);
                cts.Token.ThrowIfCancellationRequested();
                // A false return becomes an InvalidDataException, which the general catch shows as
                // "Private key import failed: Invalid JWK."
                if (!_protection.ProtDoImportJwk(json)) throw new InvalidDataException("Invalid JWK.");
                var identity = _protection.ProtGetActiveIdentityState();
                // An accepted JWK is not enough: the engine must also report a loaded identity, or
                // the import is reported as failed.
                if (identity is null || !identity.IdentityLoaded)
                    throw new InvalidDataException("The imported key did not produce an active identity.");
                return (identity.IdentityLoaded, identity.Brand, identity.Salt, identity.LicensorId,
                    identity.Status);
            }, cts.Token).ConfigureAwait(true);
            // The shared state object is updated first, and the display properties are then copied
            // from it.
            _protectionState.IdentityLoaded = imported.IdentityLoaded;
            _protectionState.Brand = imported.Brand;
            _protectionState.Salt = imported.Salt;
            _protectionState.LicensorId = imported.LicensorId;
            _protectionState.Status = imported.Status;
            ProtectionIdentityLoaded = _protectionState.IdentityLoaded;
            ProtectionBrand = _protectionState.Brand;
            // An empty salt from the identity keeps the current one. Otherwise this assignment
            // goes through OnProtectionSaltChanged, which keeps the new salt for the next start
            // once the salt is ready.
            if (!string.IsNullOrWhiteSpace(imported.Salt)) ProtectionSalt = imported.Salt;
            ProtectionLicensorId = _protectionState.LicensorId;
            ProtectionIdentityStatus = _protectionState.Status;
            // Generated protection code and the renewal code made before the import are dropped,
            // so none of them stays next to the new identity.
            InvalidateGeneratedProtectionCode();
            ProtectionRenewalCode = string.Empty;
            // HasRenewalCode is not raised by the assignment above, so its change is raised here
            // by hand.
            OnPropertyChanged(nameof(HasRenewalCode));
            StatusMessage = "Private key imported. Identity state synchronized; derived protection keys may depend on the imported identity material.";
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            StatusMessage = "Private key import failed: " + ex.Message;
        }
        finally
        {
            if (ReferenceEquals(_protectionImportCts, cts))
                _protectionImportCts = null;
            cts.Dispose();
        }
    }
    
    /// <summary>Restore the local protection ledger from the engine's store
    /// (or its backup) through engine NhsRestoreLedger.</summary>
    private async Task RestoreProtectionLedgerAsync()
    {
        // Bumping the import generation marks the result of any earlier load or restore as stale.
        // A load started after this point does the same to this restore through the check below.
        long generation = Interlocked.Increment(ref _protectionImportGeneration);
        _protectionImportCts?.Cancel();
        var cts = new CancellationTokenSource();
        _protectionImportCts = cts;
        try
        {
            string ledgerPath = ProtectionLedgerPath;
            // The existence check runs on the thread pool; either the ledger or its ".bak" is
            // enough to attempt a restore.
            if (!await Task.Run(() => File.Exists(ledgerPath) || File.Exists(ledgerPath + ".bak"), cts.Token).ConfigureAwait(true))
            {
                StatusMessage = "Protection ledger ready; no saved ledger found.";
                return;
            }
            var loaded = await Task.Run(() =>
            {
                // The engine is given the main path; whether and how it falls back to ".bak" is up
                // to NhsRestoreLedger.
                var restored = _protection.NhsRestoreLedger(ledgerPath).ToList();
                if (!ValidateLedgerCandidate(restored, out string problem))
                    return ((IReadOnlyList<ProtectionRecord>?)null, problem);
                return ((IReadOnlyList<ProtectionRecord>?)restored, string.Empty);
            }, cts.Token).ConfigureAwait(true);
            // The result is dropped if the token was canceled or another load or restore bumped
            // the generation while the engine read ran.
            cts.Token.ThrowIfCancellationRequested();
            if (generation != _protectionImportGeneration)
                return;
            if (loaded.Item1 is null)
            {
                StatusMessage = "Protection ledger restore rejected: " + loaded.Item2;
                return;
            }
            var restoredLedger = loaded.Item1.ToList();

            // Same replace-the-list pattern as the import, but nothing is written back, since
            // these records came from disk.
            _protectionState.Ledger.Clear();
            foreach (var rec in restoredLedger) _protectionState.Ledger.Add(rec);

            ProtectionLedger = new ObservableCollection<ProtectionRecord>(restoredLedger);
            RefreshProtectionLedgerView();
            StatusMessage = $"Restored {restoredLedger.Count} protection ledger record(s), including backup recovery if needed.";
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            AlraRen.Engine.Shared.CrashBreadcrumbs.Mark("EaEnhancer.RestoreProtectionLedger", ex.Message);
            StatusMessage = "Protection ledger restore failed: " + ex.Message;
        }
        finally
        {
            if (ReferenceEquals(_protectionImportCts, cts))
                _protectionImportCts = null;
            cts.Dispose();
        }
    }
    
    /// <summary>Write the protection ledger back to the engine's store. A failure
    /// is reported on the status line and as a crash breadcrumb.</summary>
    private async Task<bool> PersistProtectionLedgerAsync(IReadOnlyList<ProtectionRecord>? candidate = null)
    {
        // The flag moves from 0 to 1 only when no save is running. A second caller gets false at
        // once instead of waiting; saves are never queued.
        if (Interlocked.CompareExchange(ref _protectionLedgerWriteInProgress, 1, 0) != 0)
        {
            StatusMessage = "Another protection-ledger change is still being saved. Try again when it finishes.";
            return false;
        }
        try
        {
            // Copies the list, so edits to _protectionState.Ledger during the write cannot change
            // what is saved. A null candidate saves the current ledger as it stands.
            var snapshot = (candidate ?? _protectionState.Ledger).ToList();
            // No token is passed, so a save that has started runs to its end.
            var result = await Task.Run(() =>
            {
                bool ok = PersistLedgerCandidate(snapshot, out string problem);
                return (ok, problem);
            }).ConfigureAwait(true);
            if (!result.ok)
            {
                StatusMessage = "Protection ledger save failed; current ledger was preserved. " + result.problem;
                AlraRen.Engine.Shared.CrashBreadcrumbs.Mark("EaEnhancer.PersistProtectionLedger", result.problem);
                return false;
            }
            // Memory takes the snapshot only after a successful write; after a failure the old
            // list stays in place.
            _protectionState.Ledger.Clear();
            foreach (var record in snapshot)
                _protectionState.Ledger.Add(record);
            ProtectionLedger = new ObservableCollection<ProtectionRecord>(snapshot);
            RefreshProtectionLedgerView();
            return true;
        }
        finally
        {
            // Released in the finally, so an exception cannot leave every later save refused.
            Volatile.Write(ref _protectionLedgerWriteInProgress, 0);
        }
    }

    /// <summary>
    /// The .mq5 filter only guides the dialog; LoadProtectionFileAsync checks the file type itself.
    /// </summary>
    [RelayCommand]
    private async Task BrowseProtectionFileAsync()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "MQL5 EA (*.mq5)|*.mq5|All files (*.*)|*.*" };
        if (dlg.ShowDialog() != true) return;
        await LoadProtectionFileAsync(dlg.FileName);
    }

    public async Task HandleProtectionDropAsync(IEnumerable<string> paths)
    {
        // A null argument counts as no paths, and blank entries are dropped before counting. Two
        // real paths are refused together, and neither one is loaded.
        string[] files = (paths ?? Array.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        if (files.Length == 0) return;
        if (files.Length > 1)
        {
            StatusMessage = "Protection accepts one .mq5 file; no dropped file was loaded.";
            return;
        }
        await LoadProtectionFileAsync(files[0]);
    }

    private async Task LoadProtectionFileAsync(string path)
    {
        // The import generation voids pending restores and loads. The source generation, bumped
        // below, voids any preview or injection that captured the older value.
        long generation = Interlocked.Increment(ref _protectionImportGeneration);
        // A running preview or injection is also canceled through the operation token.
        if (_protectionProcessing)
            _operationCts?.Cancel();
        long sourceGeneration = Interlocked.Increment(ref _protectionSourceGeneration);
        // All state tied to the source is cleared before the read, so after any failure the view
        // shows no file and no output from the previous one.
        _protectionSource = string.Empty;
        ProtectionFileName = string.Empty;
        ProtectionFileSize = string.Empty;
        HasProtectionFile = false;
        IsProtectionSourceRecognized = false;
        ProtectionVariant = string.Empty;
        ProtectionRecognitionStatus = "Loading protection source…";
        ProtectionOutput = string.Empty;
        HasProtectionOutput = false;
        ProtectionPreview = string.Empty;
        ProtectionPreviewVisible = false;
        ProtectionChangeLog.Clear();
        _protectionImportCts?.Cancel();
        var cts = new CancellationTokenSource();
        _protectionImportCts = cts;
        try
        {
            // When IsMq5 is false, Source holds the message passed here, which is then shown on
            // the status line below.
            var loaded = await ReadSingleMq5Async(path, "Only .mq5 files are accepted for EA protection.", cts.Token);
            cts.Token.ThrowIfCancellationRequested();
            if (!loaded.Exists) { StatusMessage = "Selected protection input path is missing or is not a file: " + path; return; }
            if (!loaded.IsMq5) { StatusMessage = loaded.Source; return; }
            string source = loaded.Source;
            // Recognition runs on the thread pool with the load's own token.
            var analysis = await Task.Run(() => _selnotoRecognizer.Analyze(source), cts.Token);
            cts.Token.ThrowIfCancellationRequested();
            // Commits only when no newer load or restore has started and the source generation is
            // still the one taken above.
            if (!IsCurrent(generation, _protectionImportGeneration, cts.Token) ||
                sourceGeneration != Interlocked.Read(ref _protectionSourceGeneration))
                return;
            _protectionSource = source;
            IsProtectionSourceRecognized = analysis.IsRecognized;
            // A variant name is shown only for a recognized source.
            ProtectionVariant = analysis.IsRecognized ? CommercialEaProtectionAdapter.EaVariant.SelnotoProMql5.ToString() : string.Empty;
            ProtectionRecognitionStatus = analysis.IsRecognized
                ? "Recognized SELNOTO Pro MQL5 EA. Protection preview/injection is available."
                : "Unrecognized SELNOTO source. Load a genuine Forex Strategy Builder Professional EA; protection is blocked.";
            ProtectionFileName = loaded.Name;
            ProtectionFileSize = $"{loaded.Length:N0} bytes";
            // Set even for an unrecognized source. The command guards still require recognition,
            // or an EA generated in this module.
            HasProtectionFile = true;
            // Both commands re-query their guards, since file and recognition state just changed.
            GenerateProtectionPreviewCommand.NotifyCanExecuteChanged();
            InjectProtectionCommand.NotifyCanExecuteChanged();
            StatusMessage = analysis.IsRecognized
                ? "Loaded " + loaded.Name
                : "Loaded " + loaded.Name + ", but it is not a recognizable SELNOTO Pro EA. Generation is blocked.";
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            // Only the latest load reports its failure; an older one stays silent.
            if (generation == _protectionImportGeneration)
                StatusMessage = "Protection EA import failed: " + ex.Message;
        }
        finally
        {
            if (ReferenceEquals(_protectionImportCts, cts))
                _protectionImportCts = null;
            cts.Dispose();
        }
    }

    /// <summary>
    /// Preview needs source export allowed and no busy operation, plus either a recognized loaded
    /// file or an EA generated in this module.
    /// </summary>
    private bool CanGenerateProtectionPreview() =>
        CanExportSource && !IsBusy && ((HasProtectionFile && IsProtectionSourceRecognized) || HasInternalGeneratedProtectionSource);

    [RelayCommand(CanExecute = nameof(CanGenerateProtectionPreview))]
    private async Task GenerateProtectionPreview()
    {
        if (!EnsureLicensedAction("protected-code preview"))
            return;
        if (!EnsureSourceExportAllowed("protected-code preview"))
            return;
        // Guard: a protected code preview requires a successfully imported source EA,
        // OR an internally generated EA from this module.
        if ((!HasProtectionFile || !IsProtectionSourceRecognized) && !HasInternalGeneratedProtectionSource)
        {
            StatusMessage = "Load a recognizable SELNOTO Pro EA or generate an EA in this module first.";
            return;
        }
        // Input checks for preview; injection runs the same validation with forInjection: true.
        if (!ValidateProtectionInputs(forInjection: false)) return;

        // Generations taken before the await; if either one changes while the block is built, the
        // result is dropped without a status message.
        long sourceGeneration = Interlocked.Read(ref _protectionSourceGeneration);
        long inputGeneration = Interlocked.Read(ref _protectionInputsGeneration);
        // Inputs are copied to locals, so the background build uses the values from the moment the
        // command started.
        string account = ProtectionAccount;
        string eaName = ProtectionEaName;
        string licenseType = ProtectionLicenseType;
        // Converted to Unix seconds with the offset DateTimeOffset derives from the DateTime's
        // Kind. A UTC value of 1970-01-02 00:00 gives 86400.
        long expiry = new DateTimeOffset(ProtectionExpiry).ToUnixTimeSeconds();
        string variableName = ProtectionVariableName;
        var options = BuildProtectionOptions();
        _protectionProcessing = true;
        IsBusy = true;
        try
        {
            var token = _operationCts!.Token;
            string block = await Task.Run(() => _protection.ProtBuildProtectionBlock(account, eaName, licenseType, expiry, _protection.RName("nonce", "8"), variableName, options), token);
            token.ThrowIfCancellationRequested();
            if (sourceGeneration != Interlocked.Read(ref _protectionSourceGeneration) ||
                inputGeneration != Interlocked.Read(ref _protectionInputsGeneration)) return;
            // CanExportSource is checked again after the await, since permission may have changed
            // while the block was built.
            ProtectionPreview = CanExportSource ? block : string.Empty;
            ProtectionPreviewVisible = CanExportSource && !string.IsNullOrEmpty(ProtectionPreview);
            OnPropertyChanged(nameof(ShowProtectionPreviewPane));
            OnPropertyChanged(nameof(ShowProtectionSourceOutput));
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Protection preview canceled because its source or settings changed.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Protection preview failed: " + ex.Message;
        }
        finally
        {
            // Both flags are cleared in the finally, so a failure cannot leave the commands
            // blocked.
            _protectionProcessing = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Injection needs a loaded identity instead of export permission, plus the same source
    /// requirement as preview.
    /// </summary>
    private bool CanInjectProtection() =>
        ProtectionIdentityLoaded && !IsBusy && ((HasProtectionFile && IsProtectionSourceRecognized) || HasInternalGeneratedProtectionSource);

    [RelayCommand(CanExecute = nameof(CanInjectProtection))]
    private async Task InjectProtection()
    {
        if (!EnsureLicensedAction("EA protection injection"))
            return;
        if ((!HasProtectionFile || !IsProtectionSourceRecognized) && !HasInternalGeneratedProtectionSource)
        {
            StatusMessage = "Load a recognizable EA or generate an EA in this module first.";
            return;
        }
        if (!ProtectionIdentityLoaded)
        {
            StatusMessage = "Activate the protection identity first.";
            return;
        }
        if (!ValidateProtectionInputs(forInjection: true)) return;

        var sourceToUse = _protectionSource;
        // The EA generated in this module is used whenever the loaded file is missing or
        // unrecognized. ProtectionFileName is still passed, and it only shapes the output name.
        if (!HasProtectionFile || !IsProtectionSourceRecognized)
        {
            sourceToUse = _lastInternalProtectionGeneratedSource ?? string.Empty;
        }

        await InjectProtectionSourceAsync(sourceToUse, ProtectionFileName);
    }

    private async Task InjectProtectionSourceAsync(string source, string sourceFileName)
    {
        // Returns silently while another operation holds IsBusy.
        if (IsBusy) return;
        long sourceGeneration = Interlocked.Read(ref _protectionSourceGeneration);
        long inputGeneration = Interlocked.Read(ref _protectionInputsGeneration);
        string account = ProtectionAccount;
        string eaName = ProtectionInjectEaName;
        string variableName = ProtectionVariableName;
        string licenseType = ProtectionLicenseType;
        long expiry = new DateTimeOffset(ProtectionExpiry).ToUnixTimeSeconds();
        var options = BuildProtectionOptions();
        string outputName = BuildOutputName(sourceFileName, "-SELNOTO-Pro-Protection-Enhanced", "SELNOTO-Pro-Protection-Enhanced.mq5");
        _protectionProcessing = true;
        IsBusy = true;
        try
        {
            var token = _operationCts!.Token;
            // The exact text to inject is analyzed again; the target carries Recognized and
            // Variant for the steps below.
            var target = await Task.Run(() => CommercialEaProtectionAdapter.Analyze(source, _selnotoRecognizer), token);
            token.ThrowIfCancellationRequested();
            // Generations are compared after each awaited step, so a change of source or settings
            // stops the run before anything is shown.
            if (sourceGeneration != Interlocked.Read(ref _protectionSourceGeneration) ||
                inputGeneration != Interlocked.Read(ref _protectionInputsGeneration))
            {
                StatusMessage = "Protection operation discarded because its source or settings changed.";
                return;
            }
            ProtectionVariant = target.Recognized ? target.Variant.ToString() : string.Empty;
            if (!target.Recognized)
            {
                StatusMessage = "The selected/generated EA is not a recognized SELNOTO Pro target.";
                return;
            }
            // A new block is built for each injection, using ProtectionInjectEaName, whereas the
            // preview uses ProtectionEaName.
            string block = await Task.Run(() => _protection.ProtBuildProtectionBlock(account, eaName, licenseType, expiry, _protection.RName("nonce", "8"), variableName, options), token);
            token.ThrowIfCancellationRequested();
            // The adapter merges the block into the source at the analyzed target and returns the
            // code along with a list of tagged changes.
            var result = await Task.Run(() => CommercialEaProtectionAdapter.Inject(_protection, target, source, block, variableName, eaName, options), token);
            token.ThrowIfCancellationRequested();
            if (sourceGeneration != Interlocked.Read(ref _protectionSourceGeneration) ||
                inputGeneration != Interlocked.Read(ref _protectionInputsGeneration))
            {
                StatusMessage = "Protection operation discarded because its source or settings changed.";
                return;
            }
            ProtectionOutputFileName = outputName;
            ProtectionChangeLog.Clear();
            // Each change becomes one log line of the form "[Tag] Text".
            foreach (var c in result.Changes) ProtectionChangeLog.Add($"[{c.Tag}] {c.Text}");
            // The callbacks write output only while both generations match and the token is not
            // canceled, so late callbacks from a superseded run cannot overwrite newer output.
            var publish = await PublishThroughBuildCenterAsync(result.Code, outputName, code =>
            {
                if (sourceGeneration == Interlocked.Read(ref _protectionSourceGeneration) &&
                    inputGeneration == Interlocked.Read(ref _protectionInputsGeneration) &&
                    !token.IsCancellationRequested)
                    ProtectionOutput = code;
            }, has =>
            {
                if (sourceGeneration == Interlocked.Read(ref _protectionSourceGeneration) &&
                    inputGeneration == Interlocked.Read(ref _protectionInputsGeneration) &&
                    !token.IsCancellationRequested)
                    HasProtectionOutput = has;
            }, token, mayAlreadyBeVisibleOnFailure: false);
            token.ThrowIfCancellationRequested();
            if (sourceGeneration != Interlocked.Read(ref _protectionSourceGeneration) ||
                inputGeneration != Interlocked.Read(ref _protectionInputsGeneration))
                return;
            // The second item of the publish result is its status text, shown only while this run
            // is still current.
            StatusMessage = publish.Item2;
        }
        catch (OperationCanceledException)
        {
            // Output already shown is left untouched on cancellation.
            StatusMessage = "Protection operation canceled; no stale output was published.";
        }
        catch (Exception ex)
        {
            // On a failure the output is cleared, so no half-made protected code stays visible.
            ProtectionOutput = string.Empty;
            HasProtectionOutput = false;
            AlraRen.Engine.Shared.CrashBreadcrumbs.Mark("EaEnhancer.InjectProtection", ex.Message);
            StatusMessage = "Protection injection failed safely: " + ex.Message;
        }
        finally
        {
            _protectionProcessing = false;
            IsBusy = false;
        }
    }
}

}
