/*
 * Checks a local JSON license file offline against an RSA public key embedded in the assembly, and
 * turns the outcome into a LicenseValidationResult. The key is loaded once into a static field,
 * and Verify runs a fixed chain of checks: key present, file readable, signature, product, field
 * validation, machine fingerprint, clock and expiry. The first check that fails returns an
 * unlicensed, wrong-machine, clock or expired result. Only a payload that passes every check
 * yields an Active result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EAEnhancer.Licensing;

namespace AlraRen.App.Licensing;

public sealed class LicenseVerifier
{
    private readonly string _licenseFilePath;

    public LicenseVerifier(string licenseFilePath) => _licenseFilePath = licenseFilePath;

    /// <summary>
    /// False when the loaded PEM is blank or still contains the built-in marker text. Verify then
    /// refuses every file before it touches the disk.
    /// </summary>
    public static bool HasRealPublicKey =>
        !string.IsNullOrWhiteSpace(PublicKeyPem) &&
        !PublicKeyPem.Contains("REPLACE_WITH_YOUR", StringComparison.Ordinal);

    private static string LoadPublicKeyPem()
    {
        try
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            // Tries the exact resource name first. Otherwise it takes the first resource whose
            // name ends in public_key.pem, ignoring case, that yields a stream.
            using var s = asm.GetManifestResourceStream("GARRADEX.Licensing.public_key.pem")
                       ?? asm.GetManifestResourceNames()
                             .Where(n => n.EndsWith("public_key.pem", StringComparison.OrdinalIgnoreCase))
                             .Select(n => asm.GetManifestResourceStream(n))
                             .FirstOrDefault(st => st is not null);
            if (s is not null)
            {
                using var r = new StreamReader(s, Encoding.UTF8);
                var pem = r.ReadToEnd().Trim();
                // A resource that is empty or only whitespace after trimming falls through to the
                // built-in text below, and so does any exception while reading.
                if (!string.IsNullOrWhiteSpace(pem))
                    return pem;
            }
        }
        catch { /* fall through */ }

        return "-----BEGIN RSA PUBLIC KEY-----\n" +
               "REPLACE_WITH_YOUR_3072_BIT_RSA_PUBLIC_KEY_PEM\n" +
               "-----END RSA PUBLIC KEY-----";
    }

    /// <summary>
    /// Computed once when the type is first used, so replacing the embedded key needs a rebuild,
    /// not a restart.
    /// </summary>
    private static readonly string PublicKeyPem = LoadPublicKeyPem();

    /// <summary>
    /// Runs Verify synchronously and returns an already completed task, passing no legacy
    /// fingerprints.
    /// </summary>
    public Task<LicenseValidationResult> ValidateAsync(
        string machineFingerprint, CancellationToken c = default)
        => Task.FromResult(Verify(machineFingerprint, null));

    /// <summary>Local-only verification of a .lic file against the embedded public key.</summary>
    public LicenseValidationResult Verify(
        string machineFingerprint,
        IReadOnlyCollection<string>? legacyFingerprints = null)
    {
        if (!HasRealPublicKey)
            return LicenseValidationResult.Unlicensed("App was built without a real public_key.pem. Place your PEM in Licensing/Keys/ and rebuild.");

        if (!File.Exists(_licenseFilePath))
            return LicenseValidationResult.Unlicensed("No license file found. Load a .lic file to activate.");

        LicenseFile file;
        try
        {
            var text = File.ReadAllText(_licenseFilePath, Encoding.UTF8);
            // A file that contains only the JSON literal null deserializes to null and is reported
            // as malformed through the InvalidOperationException. Exceptions of other types
            // propagate to the caller.
            file = JsonSerializer.Deserialize<LicenseFile>(text)
                   ?? throw new InvalidOperationException("Empty license file.");
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException)
        {
            return LicenseValidationResult.Unlicensed("License file is malformed or unreadable.");
        }

        byte[] payloadBytes;
        byte[] signatureBytes;
        try
        {
            payloadBytes = Convert.FromBase64String(file.Payload);
            signatureBytes = Convert.FromBase64String(file.Signature);
        }
        catch (FormatException)
        {
            return LicenseValidationResult.Unlicensed("License file encoding is invalid.");
        }

        // Any exception in this block, from the key import or from VerifyData, is reported as a
        // key-loading problem rather than a bad signature.
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(PublicKeyPem.AsSpan());
            // The signature covers the raw payload bytes, so they are only parsed as JSON after
            // they are proven authentic.
            var valid = rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (!valid)
                return LicenseValidationResult.Unlicensed("License signature is invalid. The file may be tampered with or for a different product.");
        }
        catch (Exception)
        {
            return LicenseValidationResult.Unlicensed("Public key could not be loaded. Check Licensing/Keys/public_key.pem and rebuild.");
        }

        LicensePayload payload;
        try
        {
            payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes)
                      ?? throw new InvalidOperationException("Null payload.");
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return LicenseValidationResult.Unlicensed("License payload is unreadable after signature verification.");
        }

        // Product comparison ignores case, so "alraren" also matches.
        var expectedProduct = "AlraRen";
        // A missing or blank product is rejected before the comparison, so a product-less license
        // never activates.
        if (string.IsNullOrWhiteSpace(payload.Product))
            return LicenseValidationResult.Unlicensed(
                $"This license is missing a product binding and cannot activate {expectedProduct}.");

        if (!string.Equals(payload.Product, expectedProduct, StringComparison.OrdinalIgnoreCase))
            return LicenseValidationResult.Unlicensed(
                $"This license is for '{payload.Product}' and cannot activate {expectedProduct}.");

        // Field-level rules live in LicenseSemanticValidator, and its Summary text is appended to
        // the message on failure.
        var validation = LicenseSemanticValidator.ValidateOfflinePayload(
            payload.Product,
            payload.CustomerName,
            payload.CustomerEmail,
            payload.HardwareFingerprint,
            payload.IssuedUtc,
            payload.ExpiresUtc,
            payload.Features,
            payload.IsTrial,
            payload.Label,
            payload.MaxSuccessfulCompilations,
            payload.AllowSourceExport);

        if (!validation.IsValid)
            return LicenseValidationResult.Unlicensed("License payload failed validation: " + validation.Summary);

        var lockedFp = Encoding.UTF8.GetBytes(payload.HardwareFingerprint);
        var currentFp = Encoding.UTF8.GetBytes(machineFingerprint);
        // The byte comparison takes the same time wherever the bytes differ. A length mismatch is
        // rejected first.
        if (lockedFp.Length != currentFp.Length ||
            !CryptographicOperations.FixedTimeEquals(lockedFp, currentFp))
        {
            return new LicenseValidationResult(
                LicenseStatus.WrongMachine, null, null,
                DateTimeOffset.UtcNow, false, 0,
                new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                "This license is registered to a different machine. Contact support to transfer it.",
                false, payload.IsTrial);
        }

        var now = DateTimeOffset.UtcNow;
        // Allows 15 minutes of clock skew. For example, an issue time of 12:20 with a clock
        // reading 12:00 fails, since 12:20 is later than 12:15, while 12:10 passes. Issue dates
        // before the year 2000, such as an unset default, skip this check.
        if (payload.IssuedUtc.Year >= 2000 && payload.IssuedUtc > now.AddMinutes(15))
        {
            return new LicenseValidationResult(
                LicenseStatus.InvalidSignature, null, null, now, false, 0,
                new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                "System clock is behind the license issue date. Restore the correct date/time and try again.",
                false, payload.IsTrial,
                string.IsNullOrWhiteSpace(payload.LicenseId) ? payload.CustomerName : $"{payload.LicenseId}|{payload.CustomerName}",
                payload.Label);
        }

        // A null expiry means no end date and skips this branch.
        if (payload.ExpiresUtc is { } exp && exp < now)
        {
            return new LicenseValidationResult(
                LicenseStatus.Expired,
                payload.ExpiresUtc, payload.ExpiresUtc, now, false, 0,
                ToFeatureSet(payload.Features),
                $"License expired on {payload.ExpiresUtc.Value.ToLocalTime():dd MMM yyyy HH:mm}.",
                false, payload.IsTrial,
                string.IsNullOrWhiteSpace(payload.LicenseId) ? payload.CustomerName : $"{payload.LicenseId}|{payload.CustomerName}",
                payload.Label,
                payload.MaxSuccessfulCompilations,
                payload.AllowSourceExport);
        }

        var features = ToFeatureSet(payload.Features);
        if (payload.AllowSourceExport)
            features = new HashSet<string>(features, StringComparer.OrdinalIgnoreCase) { "source" };

        return new LicenseValidationResult(
            LicenseStatus.Active,
            payload.ExpiresUtc ?? DateTimeOffset.MaxValue,
            payload.ExpiresUtc ?? DateTimeOffset.MaxValue,
            now, false, 0, features,
            "License verified successfully.",
            payload.IsLifetime, payload.IsTrial,
            string.IsNullOrWhiteSpace(payload.LicenseId) ? payload.CustomerName : $"{payload.LicenseId}|{payload.CustomerName}",
            payload.Label,
            payload.MaxSuccessfulCompilations,
            AllowSourceExport: payload.AllowSourceExport || features.Contains("source") || features.Contains("mq5") || features.Contains("pro"));
    }

    /// <summary>
    /// Duplicates that differ only in case collapse into one entry, and lookups ignore case.
    /// </summary>
    private static IReadOnlySet<string> ToFeatureSet(IReadOnlyList<string> features)
        => new HashSet<string>(features, StringComparer.OrdinalIgnoreCase);
}
