/*
 * Full turns on standalone enclitics and suffix analysis, Essential only enclitics, and any other
 * value neither.
 */
namespace SmartInput.Core.Settings;

public static class WordFormRecognitionPolicy
{
    public static bool RecognizesStandaloneEnclitics(WordFormRecognition value) => value is
        WordFormRecognition.Full or WordFormRecognition.Essential;

    public static bool AnalyzesSuffixes(WordFormRecognition value) => value == WordFormRecognition.Full;
}
