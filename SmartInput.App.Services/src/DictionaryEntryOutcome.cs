namespace SmartInput.App.Services;

/// <summary>What became of one entry handed to the personal dictionary.</summary>
public enum DictionaryEntryOutcome
{
    Added,
    AlreadyInPersonal,
    AlreadyBuiltIn,
    Rejected
}
