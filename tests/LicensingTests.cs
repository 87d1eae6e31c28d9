/*
 * Tests the licence code: the verifier in a build without a real public key, the app and library
 * policies that turn a validation result into feature and export rights, the semantic checks of an
 * offline payload, and the per-key compilation usage counter. The Result helper builds validation
 * results in which only status, trial, source export and features vary, so each policy assertion
 * isolates one flag.
 */
using AlraRen.App.Licensing;
using EAEnhancer.Licensing;
using Xunit;
using AppPolicy = AlraRen.App.Licensing.LicensePolicy;

namespace AlraRen.Tests;

public class LicensingTests
{
    /// <summary>
    /// Features go into a case-insensitive set; a trial result gets a cap of 20 successful
    /// compilations, any other result none.
    /// </summary>
    private static LicenseValidationResult Result(LicenseStatus status, bool trial = false, bool sourceExport = false, params string[] features) =>
        new(status, null, null, null, false, 0, new HashSet<string>(features, StringComparer.OrdinalIgnoreCase), "",
            IsTrial: trial, MaxSuccessfulCompilations: trial ? 20 : null, AllowSourceExport: sourceExport);

    [Fact]
    public void LicenceFileIsRefusedInABuildWithoutThePublicKey()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lic");
        File.WriteAllText(path, "{\"Payload\":\"e30=\",\"Signature\":\"AAAA\"}");

        // Without a real key the verifier is expected to answer Unreachable rather than judge the
        // signature, and the app policy then denies licensed features.
        LicenseValidationResult result = new LicenseVerifier(path).Verify("fp");

        Assert.False(LicenseVerifier.HasRealPublicKey);
        Assert.Equal(LicenseStatus.Unreachable, result.Status);
        Assert.Contains("without a real public_key.pem", result.Message);
        Assert.False(AppPolicy.CanUseLicensedFeatures(result));
    }

    [Fact]
    public void AppPolicyGatesSourceExportAndNamesEachStatus()
    {
        // A trial licence cannot export source even when export is allowed, and neither can an
        // expired one; only an active non-trial licence with export passes.
        Assert.False(AppPolicy.CanExportSource(Result(LicenseStatus.Active, trial: true, sourceExport: true, "core")));
        Assert.True(AppPolicy.CanExportSource(Result(LicenseStatus.Active, sourceExport: true)));
        Assert.False(AppPolicy.CanExportSource(Result(LicenseStatus.Expired, sourceExport: true)));
        // Per these cases the "mq5" feature grants BuildCenter, while an empty feature set does
        // not.
        Assert.True(AppPolicy.HasFeature(Result(LicenseStatus.Active, false, false, "mq5"), "BuildCenter"));
        Assert.False(AppPolicy.HasFeature(Result(LicenseStatus.Active), "BuildCenter"));
        Assert.StartsWith("Wrong machine", AppPolicy.FormatUiStatus(Result(LicenseStatus.WrongMachine)));
        Assert.StartsWith("Unlicensed", AppPolicy.FormatUiStatus(Result(LicenseStatus.InvalidSignature)));
    }

    [Fact]
    public void LibraryPolicyGrantsBundlesOnlyWhileActive()
    {
        // The "core" bundle grants any feature while Active but nothing once Revoked, and "plus"
        // does not grant "pro".
        Assert.True(EAEnhancer.Licensing.LicensePolicy.HasFeature(Result(LicenseStatus.Active, false, false, "core"), "anything"));
        Assert.False(EAEnhancer.Licensing.LicensePolicy.HasFeature(Result(LicenseStatus.Revoked, false, false, "core"), "anything"));
        Assert.False(EAEnhancer.Licensing.LicensePolicy.HasFeature(Result(LicenseStatus.Active, false, false, "plus"), "pro"));
    }

    [Theory]
    [InlineData("buyer@example.com", true)]
    [InlineData("Buyer <buyer@example.com>", false)]
    [InlineData("buyer@localhost", false)]
    [InlineData("not an address", false)]
    public void SemanticValidatorChecksTheCustomerEmail(string email, bool valid)
    {
        var now = DateTimeOffset.UtcNow;
        var result = LicenseSemanticValidator.ValidateOfflinePayload(
            "AlraRen", "Buyer", email, "fp", now.AddDays(-1), now.AddDays(30), new[] { "core" }, false, "paid", null, false);

        // Only the customer.email issue is looked at; the display-name form, a host without a
        // domain and plain text must each raise it, and other issues are ignored.
        Assert.Equal(valid, result.Issues.All(i => i.Code != "customer.email"));
    }

    [Fact]
    public void SemanticValidatorRefusesAnExpiryBeforeIssueAndAnUnknownProduct()
    {
        var now = DateTimeOffset.UtcNow;
        // An unknown product and an expiry one day before issue must each give its own issue code,
        // so the validator reports all problems rather than stopping at the first.
        var result = LicenseSemanticValidator.ValidateOfflinePayload(
            "Other", "Buyer", "", "fp", now, now.AddDays(-1), new[] { "core" }, false, "paid", null, false);

        Assert.False(result.IsValid);
        Assert.Contains(result.Issues, i => i.Code == "product.unknown");
        Assert.Contains(result.Issues, i => i.Code == "expiry.order");
    }

#pragma warning disable CA1416 // the store's Windows copies fail on Linux and are swallowed; its count still holds
    [Fact]
    public void CompilationUsageStoreCountsUpPerUsageKey()
    {
        // Keys carry a fresh GUID so counts left by earlier runs cannot show up; both keys share
        // the fingerprint "fp".
        var store = new CompilationUsageStore("AlraRenTests", @"Software\GARRADEX\AlraRenTests");
        string first = "k1:" + Guid.NewGuid(), second = "k2:" + Guid.NewGuid();

        // A key never used counts 0, each Increment returns the new count, and counting one key
        // leaves another at 0.
        Assert.Equal(0, store.GetCount(first, "fp"));
        Assert.Equal(1, store.Increment(first, "fp"));
        Assert.Equal(2, store.Increment(first, "fp"));
        Assert.Equal(2, store.GetCount(first, "fp"));
        Assert.Equal(0, store.GetCount(second, "fp"));
    }
#pragma warning restore CA1416
}
