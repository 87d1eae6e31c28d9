using AlraRen.Engine.BuildCenter;

namespace AlraRen.App.Services;

/// <summary>
/// The last build any module sent through the Build Center, shared for the session so the Build
/// Center panel shows builds started elsewhere (e.g. from the EA Enhancer).
/// </summary>
public sealed class BuildCenterSessionState
{
    public event EventHandler? Changed;

    /// <summary>Raised with each step a running build reports; Record then hands over its result.</summary>
    public event EventHandler<string>? ProgressReported;

    public EaBuildResult? LastResult { get; private set; }

    public string LastModule { get; private set; } = string.Empty;

    public void Record(EaBuildResult result, string module)
    {
        LastResult = result;
        LastModule = module;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The progress a module passes to BuildAsync. Made on the caller's (UI) thread, it raises
    /// ProgressReported there.
    /// </summary>
    public IProgress<string> CreateProgress() => new Progress<string>(step => ProgressReported?.Invoke(this, step));
}
