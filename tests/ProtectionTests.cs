/*
 * Tests the protection service end to end. Activating an identity from brand, passphrase and salt
 * should give a repeatable licensor id. A generated licence code should verify only while
 * unchanged, only for the EA name it was issued for, and only under the same identity. Renewals
 * should push the expiry forward. The ledger should restore from its JSON file, or from the .bak
 * copy when the main file cannot be parsed. Injecting the check into a sample EA twice should
 * leave a single check.
 */
using System.Text.RegularExpressions;
using AlraRen.Engine.EaEnhancement;
using Xunit;

namespace AlraRen.Tests;

public class ProtectionTests
{
    /// <summary>
    /// Brand "Acme" and salt "0011aabb" are fixed and only the passphrase varies, so two calls with
    /// the same argument should reach the same identity.
    /// </summary>
    internal static ProtectionService Activated(string passphrase = "correct horse 42")
    {
        var service = new ProtectionService();
        service.ProtActivateIdentity("Acme", passphrase, "0011aabb", new EaEnhancementState());
        return service;
    }

    [Fact]
    public void SameBrandPassphraseAndSaltGiveSameLicensorId()
    {
        string first = Activated().ProtGetActiveIdentityState()!.LicensorId;
        Assert.Equal(first, Activated().ProtGetActiveIdentityState()!.LicensorId);
        // Changing only the passphrase must give a different licensor id.
        Assert.NotEqual(first, Activated("other passphrase").ProtGetActiveIdentityState()!.LicensorId);
    }

    [Fact]
    public void GeneratedCodeVerifiesAndAChangedOneDoesNot()
    {
        var service = Activated();
        string code = service.ProtGenerateCode("123456", "Broker", "Server-1", "Trend EA", "MONTHLY",
            DateTimeOffset.UtcNow.AddDays(30).ToString("O"), "Lic", "Ann", "ann@example.org");

        Assert.True(service.ProtVerifyLastCode());
        // Replacing the "123456-" text changes the code body, so the check against the original
        // should fail.
        Assert.False(service.VerifyCode(code.Replace("123456-", "654321-"), "Trend EA"));
        Assert.False(service.VerifyCode(code, "Other EA"));
        // A service activated with another passphrase holds a different identity, so it rejects
        // the first service's code.
        Assert.False(Activated("other passphrase").VerifyCode(code, "Trend EA"));
    }

    [Fact]
    public void RenewalMovesExpiryAndStillVerifies()
    {
        var service = Activated();
        service.ProtGenerateCode("123456", "", "", "Trend EA", "MONTHLY", DateTimeOffset.UtcNow.AddDays(30).ToString("O"), "Lic", "", "");
        var record = service.ProtGetLastGeneratedRecord()!;
        // The existing expiry is stored as Unix seconds and is converted to a UTC DateTime before
        // computing the ANNUAL expiry from it.
        string expiry = service.ProtRenewalAutoExpiry("ANNUAL", DateTimeOffset.FromUnixTimeSeconds(record.ExpiryTimestamp).UtcDateTime);

        var renewal = service.ProtGenerateRenewal(record, "ANNUAL", expiry, "Lic");

        // 300 days is 300 × 86400 = 25,920,000 seconds, a lower bound on how far the annual
        // renewal must move the expiry past the monthly one.
        Assert.True(renewal.ExpiryTimestamp > record.ExpiryTimestamp + 300L * 86400);
        Assert.True(service.VerifyCode(renewal.Code, "Trend EA"));
        // A renewal whose expiry (2000-01-01) lies in the past must throw
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => service.ProtGenerateRenewal(record, "MONTHLY", "2000-01-01", "Lic"));
    }

    [Fact]
    public void LedgerSurvivesSaveAndRestoreAndFallsBackToBak()
    {
        var service = new ProtectionService();
        var older = new ProtectionRecord { Id = "a", Code = "1-2-3-4", WatermarkHex = "00ff" };
        // `with` copies the record and changes only Id, so the two entries differ only there and
        // are compared by value.
        var newer = older with { Id = "b" };
        string path = Path.Combine(Path.GetTempPath(), $"ledger-{Guid.NewGuid():N}.json");
        try
        {
            // The .bak holds only the older entry, so the second restore shows whether the
            // fallback file was read.
            File.WriteAllText(path + ".bak", service.ProtExportLedgerJson([older]));
            File.WriteAllText(path, service.ProtExportLedgerJson([older, newer]));
            Assert.Equal([older, newer], service.NhsRestoreLedger(path));

            // Corrupting the main file should make restore return the .bak contents.
            File.WriteAllText(path, "{ damaged");
            Assert.Equal([older], service.NhsRestoreLedger(path));
        }
        finally
        {
            File.Delete(path);
            File.Delete(path + ".bak");
        }
    }

    [Fact]
    public void InjectPutsTheCheckIntoOnInitOnce()
    {
        var service = Activated();
        var options = new Dictionary<string, object?> { ["tickInterval"] = 100, ["failMode"] = "stop" };
        var target = CommercialEaProtectionAdapter.Analyze(Samples.NettingEa, new SelnotoMql5EaRecognizer());
        string block = service.ProtBuildProtectionBlock("123456", "Trend EA", "MONTHLY", 2_000_000_000, service.RName("nonce", "8"), "Lic", options);

        // The second Inject runs on already injected code, which tests that injection is
        // idempotent.
        var once = CommercialEaProtectionAdapter.Inject(service, target, Samples.NettingEa, block, "Lic", "Trend EA", options).Code;
        var twice = CommercialEaProtectionAdapter.Inject(service, target, once, block, "Lic", "Trend EA", options).Code;

        Assert.True(target.Recognized);
        // The check must be the first statement of OnInit and must return INIT_FAILED when it
        // fails.
        Assert.Matches(@"int OnInit\(\)\s*\{\s*if\(!ProtCheckInit\(\)\) return\(INIT_FAILED\);", twice);
        // After two injections there must be exactly one check call and one Lic input.
        Assert.Single(Regex.Matches(twice, @"ProtCheckInit\(\)\)"));
        Assert.Single(Regex.Matches(twice, @"input string Lic\b"));
        Assert.Contains("CryptEncode(CRYPT_HASH_SHA256", twice);
    }
}
