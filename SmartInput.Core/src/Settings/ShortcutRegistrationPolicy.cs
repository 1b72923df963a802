/*
 * Registers one hotkey per active setting, then builds a localized message for the ones that
 * failed. RegisterEach walks the parallel label and value lists, parsing each value, rejecting a
 * gesture already granted earlier in the same pass, and calling register, with one ShortcutFailure
 * recorded per rejection. Describe turns that failure list, plus the count of attempted shortcuts,
 * into a summary, a cause and a suggested fix.
 */
namespace SmartInput.Core.Settings;

/// <summary>
/// Turns the writer's settings into the hotkeys it asks for, and describes the requests that
/// could not be met.
/// </summary>
public static class ShortcutRegistrationPolicy
{
    public delegate bool TryParseGesture<TGesture>(string value, out TGesture gesture);
    /// <summary>
    /// <paramref name="labels"/> and <paramref name="values"/> run in parallel, one entry per setting
    /// name. Only the entries for which <paramref name="isActive"/> answers true are examined at all.
    /// </summary>
    public static IReadOnlyList<ShortcutFailure> RegisterEach<TGesture>(
        IReadOnlyList<string> labels, IReadOnlyList<string> values,
        TryParseGesture<TGesture> parse, Func<int, TGesture, bool> register,
        Func<int, bool>? isActive = null)
    {
        var failures = new List<ShortcutFailure>();
        var granted = new List<TGesture>();
        // The loop runs to values.Count, so labels must be at least that long, and failures keep
        // setting order. Example with values A, B, A where both parse and register succeeds: A and
        // B are granted, and the third entry becomes a Duplicate without register being called.
        for (var index = 0; index < values.Count; index++)
        {
            if (isActive is not null && !isActive(index)) continue;
            if (!parse(values[index], out var gesture))
                { failures.Add(new(labels[index], values[index], ShortcutFailureReason.Invalid)); continue; }
            // Only granted gestures count here, so a gesture that another application refused is
            // passed to register again if a later setting asks for it.
            if (granted.Contains(gesture))
                { failures.Add(new(labels[index], values[index], ShortcutFailureReason.Duplicate)); continue; }
            if (!register(index, gesture))
                { failures.Add(new(labels[index], values[index], ShortcutFailureReason.TakenByAnotherApplication)); continue; }
            granted.Add(gesture);
        }
        return failures;
    }
    public static string? Describe(IReadOnlyList<ShortcutFailure> failures, int total) =>
        Describe(failures, total, SmartInput.Core.Text.Localization.TextCatalog.Language);
    public static string? Describe(IReadOnlyList<ShortcutFailure> failures, int total, UiLanguage language)
    {
        // No failures means no message. When failures reach the caller's total, every shortcut
        // failed and the none-registered text is used; otherwise the one or some variant is
        // followed by the text saying the others work.
        if (failures.Count == 0) return null;
        var persian = language == UiLanguage.Persian;
        var list = string.Join(persian ? "، " : ", ",
            failures.Select(failure => SmartInput.Core.Text.Localization.TextCatalog.Format(
                "{0} ({1})", [failure.Label, failure.Value], persian)));
        var cause = SmartInput.Core.Text.Localization.MessageText.Get(Cause(failures), language);
        var fix = SmartInput.Core.Text.Localization.MessageText.Get(
            SmartInput.Core.Text.Localization.MessageKey.ShortcutsChooseDifferentKeys, language);
        if (failures.Count >= total)
            return $"{Fill(SmartInput.Core.Text.Localization.MessageKey.ShortcutsNoneRegistered,
                language, list)} {cause} {fix}";
        var some = failures.Count == 1
            ? Fill(SmartInput.Core.Text.Localization.MessageKey.ShortcutsOneNotRegistered, language, list)
            : Fill(SmartInput.Core.Text.Localization.MessageKey.ShortcutsSomeNotRegistered,
                language, failures.Count, list);
        return $"{some} {cause} {SmartInput.Core.Text.Localization.MessageText.Get(SmartInput.Core.Text.Localization.MessageKey.ShortcutsOthersWork, language)} {fix}";
    }
    private static string Fill(SmartInput.Core.Text.Localization.MessageKey key,
        UiLanguage language, params object[] values) =>
        SmartInput.Core.Text.Localization.TextCatalog.Format(
            SmartInput.Core.Text.Localization.MessageText.Get(key, language),
            values.Select(value => Isolated(value, language)).ToArray(),
            language == UiLanguage.Persian);
    /// <summary>
    /// In Persian, string arguments that are not already isolated are wrapped in U+2067 and U+2069,
    /// the right-to-left isolate and pop directional isolate, so a Latin key name keeps its own
    /// direction inside the sentence; numbers such as the failure count pass through unchanged.
    /// </summary>
    private static object Isolated(object value, UiLanguage language) =>
        language == UiLanguage.Persian && value is string text &&
            !SmartInput.Core.Text.Localization.TextCatalog.IsIsolated(text)
            ? $"{'\u2067'}{text}{'\u2069'}" : value;
    private static SmartInput.Core.Text.Localization.MessageKey Cause(
        IReadOnlyList<ShortcutFailure> failures)
    {
        // More than one distinct reason gives the mixed cause text. The list is never empty here
        // because Describe returns early on zero failures, and the default arm below covers
        // Invalid.
        var distinct = failures.Select(failure => failure.Reason).Distinct().ToList();
        if (distinct.Count > 1) return SmartInput.Core.Text.Localization.MessageKey.ShortcutsCauseMixed;
        // Singular or plural cause text follows the failure count, e.g. one duplicate gives
        // ShortcutCauseDuplicate, two give ShortcutsCauseDuplicate.
        return distinct[0] switch
        {
            ShortcutFailureReason.Duplicate => failures.Count == 1
                ? SmartInput.Core.Text.Localization.MessageKey.ShortcutCauseDuplicate
                : SmartInput.Core.Text.Localization.MessageKey.ShortcutsCauseDuplicate,
            ShortcutFailureReason.TakenByAnotherApplication => failures.Count == 1
                ? SmartInput.Core.Text.Localization.MessageKey.ShortcutCauseTaken
                : SmartInput.Core.Text.Localization.MessageKey.ShortcutsCauseTaken,
            _ => failures.Count == 1
                ? SmartInput.Core.Text.Localization.MessageKey.ShortcutCauseInvalid
                : SmartInput.Core.Text.Localization.MessageKey.ShortcutsCauseInvalid,
        };
    }
}
