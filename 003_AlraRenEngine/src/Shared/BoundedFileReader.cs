using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AlraRen.Engine.Shared;

/// <summary>
/// Size-capped file reads so an oversize input never reaches its format
/// parser and no handler has to check the cap by hand.
/// </summary>
public static class BoundedFileReader
{
    /// <summary>
    /// One size serves both the FileStream buffer and the copy chunk, so a cap can be overshot by
    /// at most one 64 KiB read before it is caught.
    /// </summary>
    private const int BufferSize = 64 * 1024;

    /// <summary>8 MiB: model source files.</summary>
    public const long MaxEaSourceBytes = 8L * 1024 * 1024;

    /// <summary>64 MiB: comparator text input.</summary>
    public const long MaxPortfolioTextImportBytes = 64L * 1024 * 1024;

    /// <summary>
    /// 256 MiB: spreadsheets decompress (a ZIP-packaged .xlsx isn't its byte
    /// size once loaded), so the input cap sits well above the comparator
    /// text cap.
    /// </summary>
    public const long MaxExcelWorkbookBytes = 256L * 1024 * 1024;

    /// <summary>256 MiB: per-file cap for files in collection folders.</summary>
    public const long MaxCollectionFileBytes = 256L * 1024 * 1024;

    /// <summary>16 MiB: JSON imports.</summary>
    public const long MaxJsonImportBytes = 16L * 1024 * 1024;

    /// <summary>1 MiB: licence storage.</summary>
    public const long MaxLicenseStorageBytes = 1L * 1024 * 1024;

    /// <summary>
    /// Reads the whole file after a pre-read size check and a bounded read
    /// (which catches a file that grows between the check and the read).
    /// </summary>
    public static byte[] ReadAllBytes(string path, long maxBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ValidateLimit(maxBytes);

        // An oversize file is rejected here from its reported length, before any byte is read.
        using var stream = OpenBounded(path, maxBytes);
        using var output = new MemoryStream();
        // Bytes are counted again while copying because the length checked at open can change if
        // the file grows afterwards.
        ReadInto(stream, output, maxBytes);
        return output.ToArray();
    }

    public static async Task<byte[]> ReadAllBytesAsync(
        string path,
        long maxBytes,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ValidateLimit(maxBytes);

        // The stream is opened with FileOptions.Asynchronous, so it is disposed asynchronously as
        // well.
        await using var stream = OpenBounded(path, maxBytes);
        using var output = new MemoryStream();
        await ReadIntoAsync(stream, output, maxBytes, cancellationToken).ConfigureAwait(false);
        return output.ToArray();
    }

    public static string ReadAllText(string path, long maxBytes)
    {
        using var input = new MemoryStream(ReadAllBytes(path, maxBytes), writable: false);
        // Text without a BOM decodes as UTF-8; a UTF-8, UTF-16 or UTF-32 BOM switches the decoding
        // and is left out of the returned string.
        using var reader = new StreamReader(input, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    public static async Task<string> ReadAllTextAsync(
        string path,
        long maxBytes,
        CancellationToken cancellationToken = default)
    {
        var bytes = await ReadAllBytesAsync(path, maxBytes, cancellationToken).ConfigureAwait(false);
        using var input = new MemoryStream(bytes, writable: false);
        using var reader = new StreamReader(input, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), detectEncodingFromByteOrderMarks: true);
        return await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
    }

    private static FileStream OpenBounded(string path, long maxBytes)
    {
        // FileShare.Read lets other readers in, but the open fails if another handle is writing
        // the file, and no writer can open it while this one is held.
        var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        try
        {
            // A zero-length file passes and yields an empty array or string.
            if (stream.Length > maxBytes)
            {
                var actual = stream.Length;
                stream.Dispose();
                throw new InvalidDataException(
                    $"File '{Path.GetFileName(path)}' exceeds the {FormatMiB(maxBytes)} " +
                    $"safety limit (size {actual:N0} bytes).");
            }

            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    private static void ReadInto(Stream input, MemoryStream output, long maxBytes)
    {
        var buffer = new byte[BufferSize];
        long total = 0;
        int read;

        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            total += read;
            // The check comes before the write, so output never holds more than maxBytes.
            if (total > maxBytes)
            {
                throw new InvalidDataException(
                    $"Input exceeds the {FormatMiB(maxBytes)} safety limit.");
            }

            output.Write(buffer, 0, read);
        }
    }

    private static async Task ReadIntoAsync(
        Stream input,
        MemoryStream output,
        long maxBytes,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[BufferSize];
        long total = 0;
        int read;

        while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
        {
            total += read;
            if (total > maxBytes)
            {
                throw new InvalidDataException(
                    $"Input exceeds the {FormatMiB(maxBytes)} safety limit.");
            }

            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
    }

    private static void ValidateLimit(long maxBytes)
    {
        // Zero or a negative cap is refused outright rather than meaning "no limit".
        if (maxBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxBytes));
        }
    }

    private static string FormatMiB(long bytes)
        => $"{bytes / MaxLicenseStorageBytes} MiB";
}
