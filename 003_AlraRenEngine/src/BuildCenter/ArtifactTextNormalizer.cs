using System.Text;

namespace AlraRen.Engine.BuildCenter;

/// <summary>Prepares generated MQL5 text for writing in a given encoding.</summary>
public static class ArtifactTextNormalizer
{
    /// <summary>
    /// CRLF line ends (MetaEditor's convention), no leading BOM character (the encoding writes its
    /// own preamble), and characters the encoding cannot represent dropped.
    /// </summary>
    public static string NormalizeForWrite(string text, Encoding encoding)
    {
        var crlf = (text ?? "").TrimStart('\uFEFF').ReplaceLineEndings("\r\n");
        var strict = Encoding.GetEncoding(encoding.CodePage, new EncoderReplacementFallback(""), new DecoderReplacementFallback(""));
        return strict.GetString(strict.GetBytes(crlf));
    }
}
