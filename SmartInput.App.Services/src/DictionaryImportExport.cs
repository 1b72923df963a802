using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Text.Localization;

namespace SmartInput.App.Services;

/// <summary>
/// What one import did. <see cref="DuplicateCount"/> counts every entry already known, built-in
/// ones included; <see cref="InvalidCount"/> counts the entries (or the whole file) that could not
/// be read, each with its line in <see cref="Errors"/>.
/// </summary>
public sealed record DictionaryImportResult(
    int AddedCount,
    int DuplicateCount,
    int AlreadyBuiltInCount,
    int InvalidCount,
    IReadOnlyList<string> Errors);

/// <summary>
/// Reads words into the personal dictionary from a file, by its extension: JSON (the personal
/// dictionary's own format, an "entries" array), CSV (a header row naming a "term" or "word"
/// column, and optionally language, category, preventConversion, caseSensitive, enabled and
/// notes) or TXT (one word a line, its language told from its letters). Every entry passes the
/// dictionary's own rules.
/// </summary>
public sealed class DictionaryImportService
{
    /// <summary>
    /// Invalid bytes throw instead of being replaced, so a file that is not UTF-8 is reported as
    /// unsupported rather than imported as garbled words.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public DictionaryImportResult Import(string path, UserDictionaryService dictionary)
    {
        string text;
        try
        {
            // GetString keeps a leading byte-order mark as U+FEFF, so it is stripped here. The
            // file is read before its extension is checked; IO errors propagate.
            text = StrictUtf8.GetString(File.ReadAllBytes(path)).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            throw new NotSupportedException(MessageText.Get(MessageKey.ImportUnsupportedFile));
        }

        var errors = new List<string>();
        // The extension is matched case-insensitively, so ".CSV" works.
        var entries = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".json" => ReadJson(text, errors),
            ".csv" => ReadCsv(text, errors),
            ".txt" => ReadText(text, errors),
            _ => throw new NotSupportedException(MessageText.Get(MessageKey.ImportUnsupportedFile)),
        };

        // An empty list skips the dictionary call entirely.
        var added = entries.Count > 0 ? dictionary.AddEntriesDetailed(entries) : new DictionaryAddResult(0, 0, 0, []);
        // The dictionary's rejections follow the parse errors, so InvalidCount counts both.
        errors.AddRange(added.Rejected);
        return new DictionaryImportResult(
            added.Added,
            added.AlreadyInPersonal + added.AlreadyBuiltIn,
            added.AlreadyBuiltIn,
            errors.Count,
            errors);
    }

    private static List<DictionaryEntry> ReadJson(string text, List<string> errors)
    {
        var entries = new List<DictionaryEntry>();
        JsonElement list;
        try
        {
            using var document = JsonDocument.Parse(text);
            // Anything other than an object with an "entries" array gives a single error and no
            // entries.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.EnumerateObject().Any(property =>
                    property.NameEquals("entries") && property.Value.ValueKind == JsonValueKind.Array))
            {
                errors.Add(MessageText.Get(MessageKey.ImportJsonNoEntries));
                return entries;
            }

            // Cloned because the document is disposed when the try block ends, and the array is
            // enumerated after that.
            list = document.RootElement.GetProperty("entries").Clone();
        }
        catch (JsonException exception)
        {
            errors.Add(MessageText.Format(MessageKey.ImportJsonError, exception.Message));
            return entries;
        }

        var number = 0;
        foreach (var element in list.EnumerateArray())
        {
            // Numbers are 1-based positions in the array, not file lines.
            number++;
            ImportedEntry? row;
            try
            {
                row = element.Deserialize<ImportedEntry>(JsonOptions);
            }
            catch (JsonException)
            {
                errors.Add(MessageText.Format(MessageKey.ImportLineMetadataInvalid, number));
                continue;
            }

            // The enum converter also accepts numbers, so an undefined value such as 99 could
            // deserialize and is rejected here.
            if (row is not null
                && (row.Language is { } language && !Enum.IsDefined(language)
                    || row.Category is { } category && !Enum.IsDefined(category)))
            {
                errors.Add(MessageText.Format(MessageKey.ImportLineMetadataInvalid, number));
                continue;
            }

            // A JSON null element becomes an entry with no term and is reported by Add's term
            // check.
            Add(entries, errors, number, row ?? new ImportedEntry(), MessageKey.ImportLineLanguageUnclear);
        }

        return entries;
    }

    private static List<DictionaryEntry> ReadCsv(string text, List<string> errors)
    {
        var entries = new List<DictionaryEntry>();
        // Splitting on '\n' and trimming '\r' handles both LF and CRLF. Each record must sit on
        // one line.
        var lines = text.Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
        // The header is the first non-blank line; blank lines before it are skipped.
        var headerIndex = Array.FindIndex(lines, line => line.Trim().Length > 0);
        var header = new List<string>();
        if (headerIndex < 0 || !TrySplitCsv(lines[headerIndex], out header))
        {
            errors.Add(MessageText.Get(MessageKey.ImportCsvNoHeader));
            return entries;
        }

        var columns = header.Select(name => name.Trim().ToLowerInvariant()).ToList();
        // When both columns exist, "term" wins over "word".
        var termColumn = columns.IndexOf("term") is >= 0 and var term ? term : columns.IndexOf("word");
        if (termColumn < 0)
        {
            errors.Add(MessageText.Format(MessageKey.ImportCsvNoTermColumn, "term", "word"));
            return entries;
        }

        for (var index = headerIndex + 1; index < lines.Length; index++)
        {
            // Numbers are 1-based lines of the file, counting the lines before the header.
            var number = index + 1;
            if (lines[index].Trim().Length == 0)
            {
                continue;
            }

            if (!TrySplitCsv(lines[index], out var fields))
            {
                errors.Add(MessageText.Format(MessageKey.ImportLineMetadataInvalid, number));
                continue;
            }

            // Column names were lowered, so lookups ignore the header's case. A missing column, a
            // short row or a blank cell all give null, which means the default.
            string? Field(string name) => columns.IndexOf(name) is >= 0 and var at && at < fields.Count && fields[at].Trim().Length > 0
                ? fields[at].Trim()
                : null;
            // One unreadable metadata cell rejects the whole line, not just that field.
            if (!TryParse<EntryLanguage>(Field("language"), out var language)
                || !TryParse<DictionaryCategory>(Field("category"), out var category)
                || !TryParseBool(Field("preventconversion"), out var prevent)
                || !TryParseBool(Field("casesensitive"), out var caseSensitive)
                || !TryParseBool(Field("enabled"), out var enabled))
            {
                errors.Add(MessageText.Format(MessageKey.ImportLineMetadataInvalid, number));
                continue;
            }

            var row = new ImportedEntry(termColumn < fields.Count ? fields[termColumn] : null, language, category, prevent, caseSensitive, enabled, Field("notes"));
            Add(entries, errors, number, row, MessageKey.ImportLineLanguageUnclear);
        }

        return entries;
    }

    private static List<DictionaryEntry> ReadText(string text, List<string> errors)
    {
        var entries = new List<DictionaryEntry>();
        // Trim below also removes the '\r' of CRLF lines.
        var lines = text.Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var word = lines[index].Trim();
            if (word.Length > 0)
            {
                Add(entries, errors, index + 1, new ImportedEntry(word), MessageKey.ImportLineLanguageUnclearText);
            }
        }

        return entries;
    }

    /// <summary>
    /// Checks the term by the dictionary's rules and tells a missing language from the letters;
    /// English entries prevent conversion unless the file says otherwise.
    /// </summary>
    private static void Add(List<DictionaryEntry> entries, List<string> errors, int number, ImportedEntry row, MessageKey languageUnclear)
    {
        if (!DictionaryTermRules.TryNormalize(row.Term, out var term, out var reason))
        {
            errors.Add(MessageText.Format(MessageKey.ImportLineRejected, number, reason));
            return;
        }

        // Only a detected Both is unclear; Both given explicitly in the file is kept.
        var language = row.Language ?? UserDictionaryService.DetectLanguage(term);
        if (row.Language is null && language == EntryLanguage.Both)
        {
            errors.Add(MessageText.Format(languageUnclear, number));
            return;
        }

        entries.Add(new DictionaryEntry
        {
            Id = Guid.NewGuid(),
            Term = term,
            Language = language,
            Category = row.Category ?? DictionaryCategory.General,
            PreventConversion = row.PreventConversion ?? language == EntryLanguage.English,
            CaseSensitive = row.CaseSensitive ?? false,
            Enabled = row.Enabled ?? true,
            Notes = row.Notes,
        });
    }

    private static bool TryParse<T>(string? value, out T? parsed)
        where T : struct, Enum
    {
        parsed = null;
        if (value is null)
        {
            return true;
        }

        // Enum.TryParse also accepts numeric strings such as "7", hence the defined-value check.
        if (!Enum.TryParse<T>(value, ignoreCase: true, out var result) || !Enum.IsDefined(result))
        {
            return false;
        }

        parsed = result;
        return true;
    }

    private static bool TryParseBool(string? value, out bool? parsed)
    {
        parsed = null;
        if (value is null)
        {
            return true;
        }

        // Accepts "true" or "false" in any case; "1" or "yes" fail the line.
        if (!bool.TryParse(value, out var result))
        {
            return false;
        }

        parsed = result;
        return true;
    }

    /// <summary>Splits one CSV record: commas between fields, quotes around a field, "" for a quote inside one.</summary>
    internal static bool TrySplitCsv(string line, out List<string> fields)
    {
        fields = [];
        var field = new StringBuilder();
        var quoted = false;
        for (var index = 0; index < line.Length; index++)
        {
            var character = line[index];
            if (quoted)
            {
                if (character != '"')
                {
                    field.Append(character);
                }
                else if (index + 1 < line.Length && line[index + 1] == '"')
                {
                    field.Append('"');
                    index++;
                }
                else
                {
                    // Text after a closing quote joins the same field: "ab"c gives abc.
                    quoted = false;
                }
            }
            else if (character == '"' && field.Length == 0)
            {
                quoted = true;
            }
            else if (character == ',')
            {
                fields.Add(field.ToString());
                field.Clear();
            }
            else
            {
                field.Append(character);
            }
        }

        // The last field is always added, so "a," gives ["a", ""] and an empty line gives one
        // empty field.
        fields.Add(field.ToString());
        // False only when a quote is left open at the end of the line.
        return !quoted;
    }

    private sealed record ImportedEntry(
        string? Term = null,
        EntryLanguage? Language = null,
        DictionaryCategory? Category = null,
        bool? PreventConversion = null,
        bool? CaseSensitive = null,
        bool? Enabled = null,
        string? Notes = null);
}

/// <summary>
/// Writes personal dictionary entries to a file, by its extension: JSON in the personal
/// dictionary's own format, CSV with the columns <see cref="DictionaryImportService"/> reads, or
/// TXT with one word a line.
/// </summary>
public sealed class DictionaryExportService
{
    /// <returns>How many entries were written.</returns>
    public int Export(string path, IReadOnlyList<DictionaryEntry> entries)
    {
        // The extension is matched case-insensitively, as on import.
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".json":
                LexiconLoader.SaveUserDictionary(path, entries);
                break;
            case ".csv":
                // The importer lowers header names, so the camel-case names here read back as the
                // same columns.
                File.WriteAllLines(path,
                    entries.Select(entry => string.Join(',',
                        Csv(entry.Term),
                        entry.Language.ToString(),
                        entry.Category.ToString(),
                        entry.PreventConversion ? "true" : "false",
                        entry.CaseSensitive ? "true" : "false",
                        entry.Enabled ? "true" : "false",
                        Csv(entry.Notes ?? string.Empty)))
                    .Prepend("term,language,category,preventConversion,caseSensitive,enabled,notes"),
                    new UTF8Encoding(false));
                break;
            case ".txt":
                // TXT keeps only the terms; on import each language is detected again and the
                // other fields take their defaults.
                File.WriteAllLines(path, entries.Select(entry => entry.Term), new UTF8Encoding(false));
                break;
            default:
                throw new NotSupportedException(MessageText.Get(MessageKey.ExportUnsupportedFile));
        }

        return entries.Count;
    }

    /// <summary>Quotes a field holding a comma, quote or line break, doubling its quotes.</summary>
    private static string Csv(string value)
        => value.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
}
