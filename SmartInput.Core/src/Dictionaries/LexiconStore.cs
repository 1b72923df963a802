/*
 * Keeps the word sets that the input logic queries to decide whether a term is English or Persian,
 * technical, a currency unit, a shortcut or user-listed, plus session-only English preferences.
 * The Load methods trim words and map Arabic yeh and kaf to their Persian forms. Several of them
 * also append new words to ordered catalog lists, which QueryCatalog pages through after the user
 * entries. User entries are indexed by language and by their prevent flag in UserTermIndexes. User
 * entries, session preferences and the Persian auxiliary sets are replaced with new objects on
 * each change, while the builtin sets grow in place. PersianSuffixRule.Create validates raw rule
 * text before it reaches LoadPersianSuffixes.
 */
using SmartInput.Core.Models;
namespace SmartInput.Core.Dictionaries;

public sealed class LexiconStore
{
    /// <summary>
    /// Replaced together with _userTermIndexes in UpsertUserEntries, so lookups and listings
    /// describe the same entry set.
    /// </summary>
    private List<DictionaryEntry> _userEntries = [];
    private UserTermIndexes _userTermIndexes = UserTermIndexes.Empty;
    /// <summary>
    /// Union of builtin English words and every technical, high-frequency and shortcut term; the
    /// case-insensitive comparer makes "Apple" and "apple" one entry.
    /// </summary>
    private readonly HashSet<string> _englishWords =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Subset of _englishWords chosen by load position and length in LoadBuiltinEnglish.
    /// </summary>
    private readonly HashSet<string> _strongEnglishProtectionWords =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _persianWords = new(StringComparer.Ordinal);
    private readonly HashSet<string> _technicalTerms =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _highFrequencyEnglish =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _highFrequencyPersian =
        new(StringComparer.Ordinal);
    private readonly HashSet<string> _currencyUnits = new(StringComparer.Ordinal);
    private readonly HashSet<string> _shortcutTerms =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Catalog lists keep load order and never hold duplicates, because a word is appended only
    /// when its set's Add succeeds.
    /// </summary>
    private readonly List<string> _builtinEnglishCatalog = [];
    private readonly List<string> _builtinPersianCatalog = [];
    private readonly HashSet<string> _commonPersianAdditions = new(StringComparer.Ordinal);

    /// <summary>
    /// Counts the whole set, so technical, high-frequency and shortcut terms loaded later raise it
    /// too.
    /// </summary>
    public int BuiltinEnglishWordCount => _englishWords.Count;
    public int BuiltinPersianWordCount => _persianWords.Count;

    public void LoadBuiltinEnglish(IEnumerable<string> words)
    {
        // Counts only words new to the set in this call; the counter restarts on every call.
        var added = 0;
        foreach (var source in words)
        {
            var word = source.Trim();
            if (word.Length == 0 || !_englishWords.Add(word))
            {
                continue;
            }

            _builtinEnglishCatalog.Add(word);
            added++;
            // && binds tighter than ||, so a word qualifies when it is among the first 1500 new
            // words, or among the first 8000 and at least three characters long. The 1200th word
            // "at" qualifies, the 5000th "is" does not, the 5000th "cat" does, and nothing past
            // 8000 does.
            if (word.Length >= 3 && added <= 8000 || added <= 1500)
            {
                _strongEnglishProtectionWords.Add(word);
            }
        }
    }

    public void LoadBuiltinPersian(IEnumerable<string> words)
    {
        foreach (var source in words)
        {
            // Persian words are stored normalized, so lookups must normalize too.
            var word = NormalizePersian(source.Trim());
            if (word.Length > 0 && _persianWords.Add(word))
            {
                _builtinPersianCatalog.Add(word);
            }
        }
    }

    public int CommonPersianAdditionCount => _commonPersianAdditions.Count;

    public void LoadCommonPersianAdditions(IEnumerable<string> words)
    {
        foreach (var source in words)
        {
            var word = NormalizePersian(source.Trim());
            // A word already loaded by LoadBuiltinPersian is skipped here and never marked as a
            // common addition, so the order of the two loads decides this set.
            if (word.Length == 0 || !_persianWords.Add(word))
            {
                continue;
            }
            _builtinPersianCatalog.Add(word);
            _commonPersianAdditions.Add(word);
        }
    }

    public bool IsCommonPersianAddition(string term) =>
        _commonPersianAdditions.Contains(NormalizePersian(term.Trim()));

    /// <summary>
    /// The technical, high-frequency, currency and shortcut loaders each add to their own set and
    /// also feed the builtin set and catalog when the word is new there.
    /// </summary>
    public void LoadTechnicalTerms(IEnumerable<string> words)
    {
        foreach (var word in NormalizeWords(words, normalizePersian: false))
        {
            _technicalTerms.Add(word);
            AddBuiltinEnglishCatalogWord(word);
        }
    }

    public void LoadHighFrequencyEnglish(IEnumerable<string> words)
    {
        foreach (var word in NormalizeWords(words, normalizePersian: false))
        {
            _highFrequencyEnglish.Add(word);
            AddBuiltinEnglishCatalogWord(word);
        }
    }

    public void LoadHighFrequencyPersian(IEnumerable<string> words)
    {
        foreach (var word in NormalizeWords(words, normalizePersian: true))
        {
            _highFrequencyPersian.Add(word);
            AddBuiltinPersianCatalogWord(word);
        }
    }

    public void LoadCurrencyUnits(IEnumerable<string> words)
    {
        foreach (var word in NormalizeWords(words, normalizePersian: true))
        {
            _currencyUnits.Add(word);
            AddBuiltinPersianCatalogWord(word);
        }
    }

    public void LoadShortcutTerms(IEnumerable<string> words)
    {
        foreach (var word in NormalizeWords(words, normalizePersian: false))
        {
            _shortcutTerms.Add(word);
            AddBuiltinEnglishCatalogWord(word);
        }
    }

    public void UpsertUserEntries(IEnumerable<DictionaryEntry> entries)
    {
        // Materialized once so the source is enumerated once and the same list both builds the
        // indexes and is stored.
        var materialized = entries.ToList();
        // The indexes are built before either field is assigned, so if Create throws, the previous
        // entries and indexes stay in place together.
        var indexes = UserTermIndexes.Create(materialized);
        _userEntries = materialized;
        _userTermIndexes = indexes;
    }

    /// <summary>
    /// Returns the stored list; later upserts replace it rather than change it.
    /// </summary>
    public IReadOnlyList<DictionaryEntry> GetUserEntries() => _userEntries;

    public string? UserDictionaryPath { get; internal set; }

    public bool IsUserPrevented(string term, DetectedLanguage language)
    {
        return _userTermIndexes.IsMatch(term, language, preventedOnly: true);
    }

    public bool IsUserExactMatch(string term, DetectedLanguage language) =>
        _userTermIndexes.IsMatch(term, language, preventedOnly: false);

    /// <summary>
    /// A runtime-only exact-term preference: the term keeps its English
    /// representation for the current app session. Nothing is persisted —
    /// both remembering and forgetting live in memory — so it never enters
    /// training, user-dictionary, or personalization data.
    /// Copy-on-write like every other snapshot set: a reader iterating the
    /// previous set must never see it mutated.
    /// </summary>
    public void AddSessionEnglishPreference(string term)
    {
        // Whitespace-only terms are ignored; stored and looked-up terms are both trimmed, and case
        // is ignored.
        var t = term.Trim();
        if (t.Length == 0)
        {
            return;
        }

        _sessionEnglishPreferences = new HashSet<string>(
            _sessionEnglishPreferences, StringComparer.OrdinalIgnoreCase)
        { t };
    }

    public bool RemoveSessionEnglishPreference(string term)
    {
        var t = term.Trim();
        // Returns false without allocating a new set when the term is absent.
        if (t.Length == 0 || !_sessionEnglishPreferences.Contains(t))
        {
            return false;
        }

        var next = new HashSet<string>(
            _sessionEnglishPreferences, StringComparer.OrdinalIgnoreCase);
        next.Remove(t);
        _sessionEnglishPreferences = next;
        return true;
    }

    public bool IsSessionEnglishPreference(string term) =>
        _sessionEnglishPreferences.Contains(term.Trim());

    private HashSet<string> _sessionEnglishPreferences =
        new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _persianPriorityShortWords = new(StringComparer.Ordinal);
    private HashSet<string> _persianPrepositionBases = new(StringComparer.Ordinal);

    /// <summary>
    /// Each call replaces the whole set, so words from an earlier call are dropped.
    /// </summary>
    public void LoadPersianPriorityShortWords(IEnumerable<string> words)
    {
        _persianPriorityShortWords = new HashSet<string>(
            NormalizeWords(words, normalizePersian: true), StringComparer.Ordinal);
    }

    public void LoadPersianPrepositionBases(IEnumerable<string> words)
    {
        _persianPrepositionBases = new HashSet<string>(
            NormalizeWords(words, normalizePersian: true), StringComparer.Ordinal);
    }

    public bool IsPersianPriorityShortWord(string term) =>
        _persianPriorityShortWords.Contains(NormalizePersian(term));

    public bool IsPersianPrepositionBase(string term) =>
        _persianPrepositionBases.Contains(NormalizePersian(term));

    private HashSet<string> _persianEnclitics = new(StringComparer.Ordinal);
    private IReadOnlyList<PersianSuffixRule> _persianSuffixes = [];

    public void LoadPersianEnclitics(IEnumerable<string> words)
    {
        _persianEnclitics = new HashSet<string>(
            NormalizeWords(words, normalizePersian: true), StringComparer.Ordinal);
    }

    /// <summary>
    /// The with expression normalizes Form and every MayFollow entry and leaves the other rule
    /// fields unchanged.
    /// </summary>
    public void LoadPersianSuffixes(IEnumerable<PersianSuffixRule> rules)
    {
        _persianSuffixes = rules.Select(rule => rule with
        {
            Form = NormalizePersian(rule.Form),
            MayFollow = rule.MayFollow.Select(NormalizePersian).ToArray(),
        }).ToArray();
    }

    public bool IsPersianEnclitic(string term) =>
        _persianEnclitics.Contains(NormalizePersian(term));

    public IReadOnlyList<PersianSuffixRule> PersianSuffixes => _persianSuffixes;

    /// <summary>
    /// Maps a normalized Persian word to its 1-based position in the frequency list.
    /// </summary>
    private Dictionary<string, int> _persianFrequencyRanks = new(StringComparer.Ordinal);
    private HashSet<string> _persianFunctionWords = new(StringComparer.Ordinal);

    public int PersianFrequencyWordCount => _persianFrequencyRanks.Count;

    public void LoadPersianFrequency(IEnumerable<string> words)
    {
        var ranks = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var word in NormalizeWords(words, normalizePersian: true))
        {
            // TryAdd keeps the first rank of a repeated word; for the sequence x, y, x, z the
            // ranks are x=1, y=2, z=3.
            ranks.TryAdd(word, ranks.Count + 1);
        }
        _persianFrequencyRanks = ranks;
    }

    public void LoadPersianFunctionWords(IEnumerable<string> words)
    {
        _persianFunctionWords = new HashSet<string>(
            NormalizeWords(words, normalizePersian: true), StringComparer.Ordinal);
    }

    /// <summary>
    /// True only for ranked words at or under maximumRank, so a maximumRank of zero or less always
    /// gives false.
    /// </summary>
    public bool IsCommonPersian(string term, int maximumRank)
    {
        return _persianFrequencyRanks.TryGetValue(NormalizePersian(term.Trim()), out var rank)
            && rank <= maximumRank;
    }

    public bool IsPersianFunctionWord(string term) =>
        _persianFunctionWords.Contains(NormalizePersian(term.Trim()));

    /// <summary>
    /// No trimming or Persian normalization; the match relies only on the set's case-insensitive
    /// comparer.
    /// </summary>
    public bool IsTechnicalMatch(string term) => _technicalTerms.Contains(term);

    public bool IsCurrencyUnit(string term) => _currencyUnits.Contains(NormalizePersian(term));

    public bool IsShortcutExpression(string term)
    {
        // Splitting "Ctrl + Shift + F5" gives Ctrl, Shift and F5; empty pieces from "Ctrl++A" are
        // dropped.
        var parts = term.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A single key such as "A" is not treated as a shortcut expression.
        if (parts.Length < 2)
        {
            return false;
        }

        // Each part must be a loaded shortcut term, a single ASCII letter or digit, or F1 to F12.
        // "F5" parses to 5 and passes, "F13" fails, and "F05" passes because its digits parse to
        // 5.
        return parts.All(part =>
            _shortcutTerms.Contains(part) ||
            part.Length == 1 && char.IsAsciiLetterOrDigit(part[0]) ||
            part.Length is >= 2 and <= 3 && (part[0] is 'F' or 'f') &&
                int.TryParse(part.AsSpan(1), out var functionNumber)
                && functionNumber is >= 1 and <= 12);
    }

    public bool IsBuiltinWord(string term, DetectedLanguage language)
    {
        // English terms pass through NormalizePersian unchanged, since it only alters Arabic yeh
        // and kaf.
        var normalized = NormalizePersian(term);
        return language switch
        {
            DetectedLanguage.Persian => _persianWords.Contains(normalized),
            DetectedLanguage.English => IsBuiltinEnglishWord(normalized),
            _ => _englishWords.Contains(normalized) || _persianWords.Contains(normalized)
        };
    }

    public bool IsHighFrequency(string term, DetectedLanguage language)
    {
        // English terms are looked up as given; any language other than English or Persian gives
        // false.
        return language == DetectedLanguage.English
            ? _highFrequencyEnglish.Contains(term)
            : language == DetectedLanguage.Persian && _highFrequencyPersian.Contains(NormalizePersian(term));
    }

    /// <summary>
    /// High-frequency words are also in the builtin sets, so this picks builtin words outside the
    /// high-frequency lists.
    /// </summary>
    public bool IsNormalFrequency(string term, DetectedLanguage language) =>
        !IsHighFrequency(term, language) && IsBuiltinWord(term, language);

    public bool IsStrongEnglishProtection(string term)
    {
        return IsEnglishWordInSet(term, _strongEnglishProtectionWords);
    }

    /// <summary>
    /// Only Persian lookups normalize the term; English lookups use the case-insensitive set
    /// directly.
    /// </summary>
    public bool ContainsCatalogTerm(string term, EntryLanguage language)
    {
        return language switch
        {
            EntryLanguage.Persian => _persianWords.Contains(NormalizePersian(term)),
            EntryLanguage.English => _englishWords.Contains(term),
            _ => _englishWords.Contains(term) || _persianWords.Contains(NormalizePersian(term))
        };
    }

    /// <summary>
    /// Results are ordered as personal entries sorted by term ignoring case, then English
    /// built-ins, then Persian built-ins, each in load order. Every match raises total, but only
    /// matches from position skip onward fill the page. With pageSize 20 and pageIndex 2, skip is
    /// 40, matches 40 to 59 are returned, and the rest are only counted, so total holds the full
    /// match count.
    /// </summary>
    public DictionaryCatalogPage QueryCatalog(
        string? search,
        EntryLanguage? language,
        int pageIndex,
        int pageSize,
        DictionaryEntrySource? source = null)
    {
        // Sizes outside 1 to 1000 are clamped and a negative page index becomes the first page.
        pageSize = Math.Clamp(pageSize, 1, 1000);
        pageIndex = Math.Max(0, pageIndex);
        var query = search?.Trim() ?? string.Empty;
        var skip = pageIndex * pageSize;
        var total = 0;
        var items = new List<DictionaryCatalogItem>(pageSize);
        // A null source lists both personal and builtin terms; BuiltIn skips personal entries here
        // and Personal skips the builtin passes below.
        var personalEntries = source == DictionaryEntrySource.BuiltIn
            ? Enumerable.Empty<DictionaryEntry>()
            : _userEntries.OrderBy(entry => entry.Term, StringComparer.CurrentCultureIgnoreCase);

        foreach (var entry in personalEntries)
        {
            // A null language means any language. Disabled entries are still listed, with their
            // Enabled flag copied.
            if (language is not null && entry.Language != language)
            {
                continue;
            }

            if (!MatchesSearch(entry.Term, query))
            {
                continue;
            }

            if (total >= skip && items.Count < pageSize)
            {
                items.Add(new DictionaryCatalogItem
                {
                    UserEntryId = entry.Id,
                    Term = entry.Term,
                    Language = entry.Language,
                    Category = entry.Category,
                    Source = DictionaryEntrySource.Personal,
                    PreventConversion = entry.PreventConversion,
                    Enabled = entry.Enabled,
                    AutoLearned = entry.AutoLearned
                });
            }

            total++;
        }

        if (source != DictionaryEntrySource.Personal &&
            (language is null || language == EntryLanguage.English))
        {
            AddBuiltinCatalogMatches(
                _builtinEnglishCatalog, EntryLanguage.English, query, skip, pageSize, items, ref total);
        }

        if (source != DictionaryEntrySource.Personal &&
            (language is null || language == EntryLanguage.Persian))
        {
            AddBuiltinCatalogMatches(
                _builtinPersianCatalog, EntryLanguage.Persian, query, skip, pageSize, items, ref total);
        }

        return new DictionaryCatalogPage(items, total, pageIndex, pageSize);
    }

    /// <summary>
    /// Shares total by ref with the caller so that skip counts positions across personal, English
    /// and Persian matches as one sequence.
    /// </summary>
    private void AddBuiltinCatalogMatches(
        IEnumerable<string> words,
        EntryLanguage language,
        string query,
        int skip,
        int pageSize,
        ICollection<DictionaryCatalogItem> items,
        ref int total)
    {
        foreach (var word in words)
        {
            if (!MatchesSearch(word, query))
            {
                continue;
            }

            if (total >= skip && items.Count < pageSize)
            {
                // Each flag is checked only for its own language, so at most one applies, and
                // Currency would win over Technical in the category choice.
                var isTechnical = language == EntryLanguage.English && _technicalTerms.Contains(word);
                var isCurrency = language == EntryLanguage.Persian && _currencyUnits.Contains(word);
                items.Add(new DictionaryCatalogItem
                {
                    Term = word,
                    Language = language,
                    Category = isCurrency ? DictionaryCategory.Currency : isTechnical ? DictionaryCategory.Technical : DictionaryCategory.General,
                    Source = DictionaryEntrySource.BuiltIn,
                    // English built-ins prevent conversion; Persian built-ins
                    // do not — the Persian lexicon only feeds conversion.
                    PreventConversion = language == EntryLanguage.English
                });
            }

            total++;
        }
    }

    /// <summary>
    /// An empty query matches every term. The query is not Persian-normalized, so Arabic yeh or kaf
    /// in it will not match stored Persian forms.
    /// </summary>
    private static bool MatchesSearch(string term, string query) =>
        query.Length == 0 || term.Contains(query, StringComparison.CurrentCultureIgnoreCase);

    private void AddBuiltinEnglishCatalogWord(string word)
    {
        if (_englishWords.Add(word))
        {
            _builtinEnglishCatalog.Add(word);
        }
    }

    private void AddBuiltinPersianCatalogWord(string word)
    {
        if (_persianWords.Add(word))
        {
            _builtinPersianCatalog.Add(word);
        }
    }

    /// <summary>
    /// Lazy: words are trimmed and filtered only as the calling loader enumerates, and blank words
    /// are dropped.
    /// </summary>
    private static IEnumerable<string> NormalizeWords(IEnumerable<string> words, bool normalizePersian)
    {
        foreach (var word in words)
        {
            var normalized = word.Trim();
            if (normalized.Length > 0)
            {
                yield return normalizePersian ? NormalizePersian(normalized) : normalized;
            }
        }
    }

    private bool IsBuiltinEnglishWord(string term)
    {
        return IsEnglishWordInSet(term, _englishWords);
    }

    private static bool IsEnglishWordInSet(string term, IReadOnlySet<string> words)
    {
        return words.Contains(term);
    }

    /// <summary>
    /// Used both when building user indexes and when looking terms up, so stored and queried forms
    /// match.
    /// </summary>
    public static string NormalizeUserTerm(string term) => NormalizePersian(term.Trim());

    private static string NormalizePersian(string term) =>
        term.IndexOfAny(['ي', 'ك']) >= 0 ? term.Replace('ي', 'ی').Replace('ك', 'ک') : term;

    /// <summary>
    /// Each array holds three TermIndex slots, filled by the numeric value of an entry's language;
    /// IsMatch always reads slot 2 as the language-neutral slot.
    /// </summary>
    private sealed class UserTermIndexes
    {
        /// <summary>
        /// Shared empty instance, so every lookup is false until the first upsert.
        /// </summary>
        public static UserTermIndexes Empty { get; } = new();

        public static UserTermIndexes Create(IEnumerable<DictionaryEntry> entries)
        {
            var indexes = new UserTermIndexes();
            foreach (var entry in entries)
            {
                // Disabled entries and undefined language values are never indexed, so they never
                // match, though GetUserEntries and QueryCatalog still return them.
                if (!entry.Enabled || !Enum.IsDefined(entry.Language))
                {
                    continue;
                }

                var term = NormalizeUserTerm(entry.Term);
                if (term.Length == 0)
                {
                    continue;
                }

                // Every enabled entry enters _all, and prevented ones also enter _prevented, so a
                // prevented match implies an exact match.
                indexes._all[(int)entry.Language].Add(term, entry.CaseSensitive);
                if (entry.PreventConversion)
                {
                    indexes._prevented[(int)entry.Language].Add(term, entry.CaseSensitive);
                }
            }

            return indexes;
        }

        private readonly TermIndex[] _all = CreateTermIndexes();
        private readonly TermIndex[] _prevented = CreateTermIndexes();

        public bool IsMatch(string term, DetectedLanguage language, bool preventedOnly)
        {
            var indexes = preventedOnly ? _prevented : _all;
            var normalized = NormalizeUserTerm(term);
            var languageIndex = language switch
            {
                // Persian = 0 and English = 1 are stored as indexes; any other
                // language checks only the language-neutral index.
                DetectedLanguage.Persian => 0,
                DetectedLanguage.English => 1,
                _ => -1
            };
            // A language-neutral entry matches whatever language is asked for.
            return indexes[2].Contains(normalized) ||
                   languageIndex >= 0 && indexes[languageIndex].Contains(normalized);
        }

        private static TermIndex[] CreateTermIndexes() =>
        [
            new TermIndex(), new TermIndex(), new TermIndex()
        ];
    }

    /// <summary>
    /// Case-sensitive entries match only exact ordinal text, case-insensitive ones match any
    /// casing, and a term matches if either set holds it. A case-sensitive "API" matches "API" but
    /// not "api".
    /// </summary>
    private sealed class TermIndex
    {
        private readonly HashSet<string> _caseSensitive = new(StringComparer.Ordinal);
        private readonly HashSet<string> _caseInsensitive = new(StringComparer.OrdinalIgnoreCase);

        public void Add(string term, bool caseSensitive) =>
            (caseSensitive ? _caseSensitive : _caseInsensitive).Add(term);

        public bool Contains(string term) =>
            _caseSensitive.Contains(term) || _caseInsensitive.Contains(term);
    }
}

public sealed record PersianSuffixRule(
    string Form,
    PersianSuffixAttachment AttachesAfter,
    int MinimumBase,
    PersianSuffixZwnj Zwnj,
    IReadOnlyList<string> MayFollow)
{
    public static PersianSuffixRule? Create(
        string form,
        string attachesAfter,
        int minimumBase,
        string zwnj,
        IEnumerable<string> mayFollow)
    {
        // Form is only trimmed here; LoadPersianSuffixes applies the Persian letter normalization.
        var normalizedForm = form?.Trim() ?? string.Empty;
        // Enum.TryParse also accepts numeric text, so IsDefined rejects numbers with no named
        // value. An empty form, unparsable text or a minimumBase below 1 yields null.
        if (normalizedForm.Length == 0
            || !Enum.TryParse(attachesAfter, ignoreCase: true, out PersianSuffixAttachment parsedAttachment)
            || !Enum.IsDefined(parsedAttachment)
            || !Enum.TryParse(zwnj, ignoreCase: true, out PersianSuffixZwnj parsedZwnj)
            || !Enum.IsDefined(parsedZwnj)
            || minimumBase < 1)
        {
            return null;
        }

        // A null mayFollow is treated as empty, and null or blank entries are dropped after
        // trimming.
        var continuations = (mayFollow ?? Enumerable.Empty<string>())
            .Select(entry => entry?.Trim() ?? string.Empty)
            .Where(entry => entry.Length > 0)
            .ToArray();
        return new PersianSuffixRule(normalizedForm, parsedAttachment, minimumBase, parsedZwnj, continuations);
    }
}
