namespace SmartInput.Core.Dictionaries;

public sealed record DictionaryCatalogItem
{
    public Guid? UserEntryId { get; init; }
    public required string Term { get; init; }
    public required EntryLanguage Language { get; init; }
    public required DictionaryCategory Category { get; init; }
    public required DictionaryEntrySource Source { get; init; }
    public bool PreventConversion { get; init; }
    /// <summary>
    /// Entries start enabled unless a caller explicitly sets this to false.
    /// </summary>
    public bool Enabled { get; init; } = true;
    public bool AutoLearned { get; init; }

    // Derived, not stored: the required Source distinguishes the two sides,
    // so a separate IsBuiltIn parameter could only ever contradict it.
    public bool IsBuiltIn => Source == DictionaryEntrySource.BuiltIn;

    /// <summary>
    /// Any source other than BuiltIn, including auto-learned entries, is labelled Personal.
    /// </summary>
    public string SourceLabel => IsBuiltIn ? "Built-in" : "Personal";
}
