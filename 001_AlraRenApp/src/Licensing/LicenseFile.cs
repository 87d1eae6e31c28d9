/*
 * Immutable pair holding a license payload string and its signature string.
 */
namespace AlraRen.App.Licensing;

public sealed record LicenseFile(string Payload, string Signature);
