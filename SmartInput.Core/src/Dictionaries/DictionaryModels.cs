/*
 * Immutable records for dictionary entries and for one page of catalog items, whose page count
 * comes from the total and page size.
 */
using System.Text.Json.Serialization;

namespace SmartInput.Core.Dictionaries;

public sealed record DictionaryEntry
{
    public required Guid Id { get; init; }
    public required string Term { get; init; }
    public required EntryLanguage Language { get; init; }
    public DictionaryCategory Category { get; init; }
    public bool CaseSensitive { get; init; }
    public bool AutoReturnAfterWord { get; init; }
    public bool PreventConversion { get; init; }
    public bool Enabled { get; init; } = true;
    public string? ApplicationProcessName { get; init; }
    public string? Notes { get; init; }
    public bool AutoLearned { get; init; }
    /// <summary>
    /// A null list is omitted from serialized JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<Guid>? AutoLearnedBy { get; init; }
}

public sealed record DictionaryCatalogPage(
    IReadOnlyList<DictionaryCatalogItem> Items,
    int TotalCount,
    int PageIndex,
    int PageSize)
{
    /// <summary>
    /// Rounds up, with a floor of one: 45 items at 20 per page gives 3, and 0 items gives 1.
    /// </summary>
    public int PageCount => Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize));
}
