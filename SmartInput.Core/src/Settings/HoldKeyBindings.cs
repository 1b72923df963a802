using System;

namespace SmartInput.Core.Settings;

/// <summary>
/// The per-language hold-key bindings, normalized from a single settings source.
/// </summary>
public readonly record struct HoldKeyBindings(EnglishHoldKey English, EnglishHoldKey Persian)
{
    /// <summary>Normalizes the stored hold keys: any value out of range becomes None, a Persian
    /// key that conflicts with the English key is dropped, and when the hold language is Persian
    /// with no Persian key set, the English key is used as the Persian key.</summary>
    public static HoldKeyBindings From(CorrectionSettings correction)
    {
        // Out-of-range values, such as a hand-edited or older settings file, become None so that
        // later comparisons only ever see named keys.
        var english = Defined(correction.EnglishHoldKey);
        var persian = Defined(correction.PersianHoldKey);
        // A Persian hold language with no Persian key moves the English key onto the Persian
        // binding and leaves English unbound, so one key never serves both languages.
        if (correction.HoldLanguage == HoldLanguage.Persian && persian == EnglishHoldKey.None)
        {
            return new HoldKeyBindings(EnglishHoldKey.None, english);
        }

        // The English key always wins a conflict; for example, LeftShift with RightShift keeps
        // LeftShift for English and clears Persian.
        return new HoldKeyBindings(
            english,
            Conflict(english, persian) ? EnglishHoldKey.None : persian);
    }

    /// <summary>Two set keys conflict when they are the same key or variants of the same
    /// modifier (Shift, Ctrl or Alt).</summary>
    public static bool Conflict(EnglishHoldKey first, EnglishHoldKey second) =>
        first is not EnglishHoldKey.None &&
        second is not EnglishHoldKey.None &&
        (first == second || (Modifier(first) == Modifier(second) && Modifier(first) != 0));

    /// <summary>Whether a key belongs to one of the two bindings; English is checked
    /// first.</summary>
    public bool TryGetHeldKeyLanguage(TypingMode typingMode, int virtualKey, out HoldLanguage language)
    {
        // Order matters: if both bindings match the same key, English is reported.
        if (EnglishHoldKeyPolicy.IsHoldKey(typingMode, English, virtualKey))
        {
            language = HoldLanguage.English;
            return true;
        }

        if (EnglishHoldKeyPolicy.IsHoldKey(typingMode, Persian, virtualKey))
        {
            language = HoldLanguage.Persian;
            return true;
        }

        // The output has to be assigned even on a miss; callers should read it only when the
        // result is true.
        language = HoldLanguage.English;
        return false;
    }

    /// <summary>Null when neither binding reports Caps Lock active. English takes priority
    /// when both bindings claim Caps Lock.</summary>
    public HoldLanguage? CapsLockLanguage(TypingMode typingMode, bool capsLockOn)
    {
        if (EnglishHoldKeyPolicy.IsCapsLockEnglishOn(typingMode, English, capsLockOn))
        {
            return HoldLanguage.English;
        }

        return EnglishHoldKeyPolicy.IsCapsLockEnglishOn(typingMode, Persian, capsLockOn)
            ? HoldLanguage.Persian
            : null;
    }

    private static EnglishHoldKey Defined(EnglishHoldKey key) =>
        Enum.IsDefined(key) ? key : EnglishHoldKey.None;

    /// <summary>
    /// Only the group numbers are compared, so their values matter only for being distinct and
    /// non-zero.
    /// </summary>
    private static int Modifier(EnglishHoldKey key) => key switch
    {
        EnglishHoldKey.LeftShift or EnglishHoldKey.RightShift => 1,
        EnglishHoldKey.LeftCtrl or EnglishHoldKey.RightCtrl => 2,
        EnglishHoldKey.LeftAlt or EnglishHoldKey.RightAlt => 3,
        _ => 0
    };
}
