/*
 * Reserves compilation quota slots so that several app processes sharing one license cannot
 * together go past its limit. TryReserveAsync takes a named mutex for the license key, reads the
 * license, and counts used compilations plus unexpired reservation files. If a slot is free it
 * writes a JSON reservation with a 30-minute lease and returns its id. The caller later passes
 * that id to CommitAsync, which deletes the file and records a compilation on metered licenses, or
 * to ReleaseAsync, which only deletes it. Stale or unreadable reservation files are removed
 * whenever they are scanned.
 */
using System.Text.Json;
using AlraRen.Engine.BuildCenter;

namespace AlraRen.App.Services
{
    public sealed class LocalEntitlementQuotaService : ICompilationQuotaService
    {
        /// <summary>
        /// Invoked afresh on every quota call rather than cached, so each check sees the license
        /// state as it is at that moment.
        /// </summary>
        private readonly Func<LicenseManager> _license;

        public LocalEntitlementQuotaService(Func<LicenseManager> license) => _license = license;

        /// <summary>
        /// A reservation not committed or released within this time is dropped by
        /// LoadActiveReservations, so the slot of a crashed process frees itself.
        /// </summary>
        private static readonly TimeSpan ReservationLease = TimeSpan.FromMinutes(30);

        private static string ReservationDir
        {
            get
            {
                var d = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GARRADEX",
                    "AlraRen",
                    "quota-reservations");
                // Runs on every access; it does nothing when the folder already exists.
                Directory.CreateDirectory(d);
                return d;
            }
        }

        private static Mutex CreateQuotaMutex(string licenseKeyOrMachine)
        {
            // Joining a char sequence puts "_" between every character, so "AB-1" becomes
            // "A_B___1" and a null key becomes "a_n_o_n". Only the first 48 characters of the key
            // are used.
            var safe = string.Join("_", (licenseKeyOrMachine ?? "anon").Select(c => char.IsLetterOrDigit(c) ? c : '_').Take(48));
            // The "Local\" prefix scopes the mutex to the current Windows session, so only
            // processes in the same session share it.
            var name = "Local\\GARRADEX_Quota_AlraRen_" + safe;
            return new Mutex(false, name);
        }

        /// <summary>
        /// Stored as one JSON file per reservation, named after Id. Only records whose State is
        /// "Reserved" are counted.
        /// </summary>
        private sealed record ReservationRecord(
            string Id,
            string LicenseKey,
            int ProcessId,
            DateTimeOffset CreatedUtc,
            DateTimeOffset ExpiresUtc,
            string State);

        /// <summary>
        /// Matches license keys case-insensitively and leaves other licenses' files alone. For the
        /// matching key it deletes files that are not "Reserved", have expired, or fail to read or
        /// parse. A file that deserializes to null is skipped but kept.
        /// </summary>
        private static IReadOnlyList<ReservationRecord> LoadActiveReservations(string licenseKey)
        {
            var now = DateTimeOffset.UtcNow;
            var list = new List<ReservationRecord>();
            foreach (var f in Directory.EnumerateFiles(ReservationDir, "*.json"))
            {
                try
                {
                    var json = File.ReadAllText(f);
                    var rec = JsonSerializer.Deserialize<ReservationRecord>(json);
                    if (rec == null) continue;
                    if (!string.Equals(rec.LicenseKey, licenseKey, StringComparison.OrdinalIgnoreCase)) continue;
                    if (rec.State != "Reserved")
                    {
                        try { File.Delete(f); } catch { }
                        continue;
                    }
                    if (rec.ExpiresUtc < now)
                    {
                        try { File.Delete(f); } catch { }
                        continue;
                    }
                    list.Add(rec);
                }
                catch
                {
                    try { File.Delete(f); } catch { }
                }
            }
            return list;
        }

        private static void PersistReservation(ReservationRecord rec)
        {
            var path = Path.Combine(ReservationDir, rec.Id + ".json");
            var tmp = path + ".tmp";
            // The record is written to a side file and then moved or replaced into place, so a
            // scan never reads a half-written reservation.
            File.WriteAllText(tmp, JsonSerializer.Serialize(rec));
            if (File.Exists(path))
                File.Replace(tmp, path, null);
            else
                File.Move(tmp, path);
        }

        /// <summary>
        /// A missing file or a failed delete is ignored, so commit and release always go on to
        /// their next step.
        /// </summary>
        private static void DeleteReservation(string id)
        {
            var path = Path.Combine(ReservationDir, id + ".json");
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The argument is not used. The count comes only from the license and leaves out pending
        /// reservations.
        /// </summary>
        public int GetUsedCount(string licenseKeyOrMachine)
        {
            var lic = _license();
            return lic.Result.SuccessfulCompilationsUsed;
        }

        /// <summary>
        /// Returns a reservation id, or null when the lock times out, the license is not active, or
        /// the quota is full.
        /// </summary>
        public Task<string?> TryReserveAsync(string licenseKeyOrMachine, BuildEntitlement entitlement, CancellationToken ct = default)
        {
            // Hands out an id without taking the lock or writing any file.
            if (LicenseManager.TestGateDisabled)
                return Task.FromResult<string?>(Guid.NewGuid().ToString("N"));

            using var m = CreateQuotaMutex(licenseKeyOrMachine);
            bool locked = false;
            try
            {
                locked = m.WaitOne(TimeSpan.FromSeconds(15));
                if (!locked)
                    return Task.FromResult<string?>(null);

                var lic = _license();
                if (lic.Result.Status != EAEnhancer.Licensing.LicenseStatus.Active)
                    return Task.FromResult<string?>(null);

                // With no limit and no trial the license is unmetered: an id is returned but no
                // file is written, and CommitAsync records nothing for it.
                if (!lic.Result.MaxSuccessfulCompilations.HasValue && !lic.Result.IsTrial)
                    return Task.FromResult<string?>(Guid.NewGuid().ToString("N"));

                // A trial with no explicit limit is capped at 20. For example, with 17 used and 3
                // live reservations, 17 + 3 >= 20 fails; with 2 live reservations, 19 < 20 and a
                // new one is written.
                var max = lic.Result.MaxSuccessfulCompilations ?? 20;
                var used = lic.Result.SuccessfulCompilationsUsed;
                // Falls back to "anon" when the key is null, the same fallback CreateQuotaMutex
                // uses, so the lock and the file filter agree.
                var key = licenseKeyOrMachine ?? "anon";
                var siblings = LoadActiveReservations(key);
                if (used + siblings.Count >= max)
                    return Task.FromResult<string?>(null);

                var id = Guid.NewGuid().ToString("N");
                var now = DateTimeOffset.UtcNow;
                var rec = new ReservationRecord(id, key, Environment.ProcessId, now, now.Add(ReservationLease), "Reserved");
                PersistReservation(rec);
                return Task.FromResult<string?>(id);
            }
            finally
            {
                // ReleaseMutex is called only after a successful wait, because releasing an
                // unowned mutex throws.
                if (locked)
                {
                    try { m.ReleaseMutex(); } catch { }
                }
            }
        }

        /// <summary>
        /// An empty id, such as one never obtained, is ignored.
        /// </summary>
        public Task CommitAsync(string reservationId, string licenseKeyOrMachine, CancellationToken ct = default)
        {
            if (string.IsNullOrEmpty(reservationId))
                return Task.CompletedTask;

            using var m = CreateQuotaMutex(licenseKeyOrMachine);
            var locked = false;
            try
            {
                // The wait result only decides whether to release the lock. The delete and the
                // recording run even after a timeout.
                locked = m.WaitOne(TimeSpan.FromSeconds(15));
                DeleteReservation(reservationId);
                var lic = _license();
                // The same metered test as in TryReserveAsync, so only limited or trial licenses
                // count a success.
                if (lic.Result.IsTrial || lic.Result.MaxSuccessfulCompilations.HasValue)
                    lic.RecordSuccessfulCompilation();
            }
            finally
            {
                if (locked)
                {
                    try { m.ReleaseMutex(); } catch { }
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Frees the slot at once rather than leaving it held until the lease runs out. No
        /// compilation is recorded.
        /// </summary>
        public Task ReleaseAsync(string reservationId, string licenseKeyOrMachine, CancellationToken ct = default)
        {
            if (string.IsNullOrEmpty(reservationId))
                return Task.CompletedTask;

            using var m = CreateQuotaMutex(licenseKeyOrMachine);
            var locked = false;
            try
            {
                locked = m.WaitOne(TimeSpan.FromSeconds(15));
                DeleteReservation(reservationId);
            }
            finally
            {
                if (locked)
                {
                    try { m.ReleaseMutex(); } catch { }
                }
            }

            return Task.CompletedTask;
        }
    }
}
