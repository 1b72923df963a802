using System.Globalization;
using SmartInput.Core.Settings;

namespace SmartInput.Core.Keyboard;

/// <summary>
/// The keyboard layouts conversion maps between: US English as the source and the two Persian
/// layouts as targets. Each table is data, a text file under Keyboard/Layouts built into this
/// assembly.
/// </summary>
public static class KeyboardLayoutRegistry
{
    private const string SourceLayoutId = "en-us";
    private const string StandardLayoutId = "fa-standard";
    private const string LegacyLayoutId = "fa-legacy";

    private static readonly Dictionary<string, KeyboardLayoutDefinition> Layouts =
        new[] { SourceLayoutId, StandardLayoutId, LegacyLayoutId }
            .ToDictionary(id => id, Load, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The keys of the main block that type characters: the digit row, the letters and the OEM
    /// punctuation keys. Space and the 102-key extra key are not among them.
    /// </summary>
    public static IEnumerable<int> RequiredVirtualKeys { get; } =
        Enumerable.Range(0x30, 10)
            .Concat(Enumerable.Range(0x41, 26))
            .Concat(Enumerable.Range(0xBA, 7))
            .Concat(Enumerable.Range(0xDB, 4))
            .ToArray();

    /// <summary>The versioned id of the English source layout, as learning records store it.</summary>
    public static string SourceIdentity => Layouts[SourceLayoutId].VersionedId;

    /// <summary>The versioned ids of the Persian targets a setting maps to, joined with '+'.</summary>
    public static string GetTargetIdentity(PersianKeyboardLayout layout) =>
        string.Join("+", GetPersianTargets(layout).Select(target => target.VersionedId));

    /// <summary>
    /// Standard and Legacy give their own layout; Automatic gives both, standard first. A value
    /// the enum does not name falls back to the standard layout, as the enum's zero value does.
    /// </summary>
    public static IReadOnlyList<KeyboardLayoutDefinition> GetPersianTargets(PersianKeyboardLayout layout) => layout switch
    {
        PersianKeyboardLayout.Legacy => [Layouts[LegacyLayoutId]],
        PersianKeyboardLayout.Automatic => [Layouts[StandardLayoutId], Layouts[LegacyLayoutId]],
        _ => [Layouts[StandardLayoutId]]
    };

    public static bool TryGetLayout(string id, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out KeyboardLayoutDefinition? layout) =>
        Layouts.TryGetValue(id, out layout);

    /// <summary>
    /// Reads one table: "name: value" header lines, then one line a key with the virtual key in hex
    /// and the characters typed without and with Shift. Lines starting with '#' are comments.
    /// </summary>
    private static KeyboardLayoutDefinition Load(string id)
    {
        using var stream = typeof(KeyboardLayoutRegistry).Assembly.GetManifestResourceStream($"SmartInput.Core.Keyboard.Layouts.{id}.txt")
            ?? throw new InvalidOperationException($"The keyboard layout table {id} is not built into SmartInput.Core.");
        using var reader = new StreamReader(stream);
        var header = new Dictionary<string, string>(StringComparer.Ordinal);
        var mappings = new Dictionary<KeyboardLayoutKey, string>();
        while (reader.ReadLine() is { } line)
        {
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }

            var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields[0].EndsWith(':'))
            {
                header[fields[0][..^1]] = line[(line.IndexOf(':') + 1)..].Trim();
                continue;
            }

            var virtualKey = int.Parse(fields[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            AddMapping(mappings, new KeyboardLayoutKey(virtualKey, KeyModifiers.None), fields[1]);
            AddMapping(mappings, new KeyboardLayoutKey(virtualKey, KeyModifiers.Shift), fields[2]);
        }

        return new KeyboardLayoutDefinition(
            id,
            header["name"],
            header["language"],
            header["version"],
            header["source"],
            header.GetValueOrDefault("windows"),
            mappings);
    }

    /// <summary>"-" is no character; "U+200C" is the character with that code point.</summary>
    private static void AddMapping(Dictionary<KeyboardLayoutKey, string> mappings, KeyboardLayoutKey key, string field)
    {
        if (field == "-")
        {
            return;
        }

        mappings[key] = field.StartsWith("U+", StringComparison.Ordinal) && field.Length > 2
            ? char.ConvertFromUtf32(int.Parse(field[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture))
            : field;
    }
}
