/*
 * Caps for ZIP input: 128 entries, 8 MiB per entry and 64 MiB in total.
 */
using System.IO.Compression;

namespace AlraRen.Engine.EaEnhancement;

/// <summary>ZIP entry and size limits.</summary>
internal static class EaZipLimits
{
    public const int MaxEntries = 128;

    public const long MaxEntryBytes = 8L * 1024 * 1024;

    public const long MaxTotalBytes = 64L * 1024 * 1024;
}
