namespace EAEnhancer.Licensing;

/// <summary>The machine fingerprint that licences and the trial are locked to.</summary>
public interface IMachineFingerprintProvider
{
    string GetFingerprint();
}
