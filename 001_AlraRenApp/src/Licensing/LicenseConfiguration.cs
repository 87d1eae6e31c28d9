namespace AlraRen.App.Licensing;

/// <summary>
/// Where the licence, trial, compile-usage and clock state of this product are kept. The licence
/// file is the one <c>LicenseManager.Activate</c> installs, so an installed licence is read back.
/// </summary>
public static class LicenseConfiguration
{
    private const string RegistryRoot = @"Software\GARRADEX\AlraRen";

    public static string LicenseFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GARRADEX", "AlraRen", "license.lic");

    public static string TrialRegistryPath => RegistryRoot;
    public static string CompileUsageRegistryPath => RegistryRoot;
    public static string LicenseClockRegistryPath => RegistryRoot;
}
