using System.Text;

namespace SmartInput.Core.Keyboard;

public sealed class KeyboardLayoutDefinition
{
    private readonly Dictionary<KeyboardLayoutKey, string> _mappings;
    private readonly Dictionary<char, KeyboardLayoutKey> _reverse = new();
    private const int SpaceKey = 0x20;
    private const int Oem102Key = 0xE2;

    public KeyboardLayoutDefinition(
        string id,
        string name,
        string language,
        string version,
        string source,
        string? windowsLayoutId,
        IReadOnlyDictionary<KeyboardLayoutKey, string> mappings)
    {
        Id = id;
        Name = name;
        Language = language;
        Version = version;
        Source = source;
        WindowsLayoutId = windowsLayoutId;
        _mappings = new Dictionary<KeyboardLayoutKey, string>(mappings);
        // The copy means later changes to the caller's dictionary don't affect this layout.
        foreach (var (key, value) in _mappings.Where(pair => pair.Value.Length == 1)
            .OrderBy(pair => pair.Key.Modifiers)
            .ThenBy(pair => pair.Key.VirtualKey is SpaceKey or Oem102Key)
            .ThenBy(pair => pair.Key.VirtualKey))
        {
            // TryAdd keeps the first key in that order, so a duplicate character keeps its
            // preferred key.
            _reverse.TryAdd(value[0], key);
        }
    }

    public string Id { get; }

    public string Name { get; }

    public string Language { get; }

    public string Version { get; }

    public string Source { get; }

    public string? WindowsLayoutId { get; }

    public string VersionedId => $"{Id}@{Version}";

    public IReadOnlyDictionary<KeyboardLayoutKey, string> Mappings => _mappings;

    public string? MapKey(int virtualKey, KeyModifiers modifiers) =>
        _mappings.TryGetValue(new KeyboardLayoutKey(virtualKey, modifiers), out var value)
            ? value
            : null;

    public string? MapKey(KeyboardLayoutKey key) => MapKey(key.VirtualKey, key.Modifiers);

    /// <summary>
    /// Returns null if any key has no mapping, rather than a partial string; an empty sequence
    /// gives an empty string.
    /// </summary>
    public string? MapSequence(IEnumerable<KeyboardLayoutKey> keys)
    {
        var builder = new StringBuilder();
        foreach (var key in keys)
        {
            var value = MapKey(key);
            if (value is null)
            {
                return null;
            }

            builder.Append(value);
        }

        return builder.ToString();
    }

    public bool IsValidMapping(KeyboardLayoutKey key) => _mappings.ContainsKey(key);

    public bool TryGetReverseMapping(char character, out KeyboardLayoutKey key) =>
        _reverse.TryGetValue(character, out key);

    /// <summary>
    /// Only single-character outputs count, so keys mapping to several characters are never word
    /// keys.
    /// </summary>
    public bool IsWordCharacterKey(KeyboardLayoutKey key)
    {
        var value = MapKey(key);
        return value is { Length: 1 } && IsWordCharacter(value[0]);
    }

    public static bool IsWordCharacter(char character)
    {
        // Zero-width non-joiner counts as a word character so words containing it are not split.
        return character == '\u200C'
            || char.GetUnicodeCategory(character) is
                System.Globalization.UnicodeCategory.UppercaseLetter or
                System.Globalization.UnicodeCategory.LowercaseLetter or
                System.Globalization.UnicodeCategory.ModifierLetter or
                System.Globalization.UnicodeCategory.OtherLetter or
                System.Globalization.UnicodeCategory.NonSpacingMark;
    }

    public override string ToString() => $"{Name} ({VersionedId})";
}

public readonly record struct KeyboardLayoutKey(int VirtualKey, KeyModifiers Modifiers)
{
    public override string ToString() => Modifiers == KeyModifiers.None
        ? $"0x{VirtualKey:X2}"
        : $"{Modifiers}+0x{VirtualKey:X2}";
}

/// <summary>None sorts before Shift, so the reverse map prefers an unshifted key.</summary>
[Flags]
public enum KeyModifiers
{
    None = 0,
    Shift = 1
}
