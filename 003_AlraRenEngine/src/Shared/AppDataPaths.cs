namespace AlraRen.Engine.Shared;

/// <summary>The per-user data folder of the program: %LOCALAPPDATA%\AlraRen.</summary>
public static class AppDataPaths
{
    public static string BaseDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlraRen");

    /// <summary>A path below <see cref="BaseDirectory"/>.</summary>
    public static string Combine(string relative) => Path.Combine(BaseDirectory, relative);
}
