using AlraRen.Engine.BuildCenter;

namespace AlraRen.App.Services;

/// <summary>
/// The last build any module sent through the Build Center, shared for the session so the Build
/// Center panel shows builds started elsewhere (e.g. from the EA Enhancer).
/// </summary>
public sealed class BuildCenterSessionState
{
    public event EventHandler? Changed;

    public EaBuildResult? LastResult { get; private set; }

    public string LastModule { get; private set; } = string.Empty;

    public void Record(EaBuildResult result, string module)
    {
        LastResult = result;
        LastModule = module;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
