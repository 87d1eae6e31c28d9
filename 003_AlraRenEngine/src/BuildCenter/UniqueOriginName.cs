namespace AlraRen.Engine.BuildCenter;

/// <summary>
/// Marks a uniquely named, platform-generated compile folder: the prefix of the last-resort
/// workspace root <see cref="SecureWorkspaceManager"/> creates under Temp.
/// </summary>
public static class UniqueOriginName
{
    public const string Prefix = "AlraRen-ws-";
}
