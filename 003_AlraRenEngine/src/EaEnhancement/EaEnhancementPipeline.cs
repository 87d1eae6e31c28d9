namespace AlraRen.Engine.EaEnhancement;

/// <summary>
/// The EA Enhancer's hedge conversion entry point, for one file and in bulk; the caller has already
/// refused sources the recognizer does not accept.
/// </summary>
public sealed class EaEnhancementPipeline
{
    private readonly HedgingConversionEngine _hedging;

    public EaEnhancementPipeline(HedgingConversionEngine? hedging = null)
    {
        _hedging = hedging ?? new HedgingConversionEngine();
    }

    public EnhancementResult Process(string source, EnhancementOptions options) => _hedging.RunHedgingConversion(source, options);
}
