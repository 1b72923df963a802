namespace SmartInput.App.Services.Engines;

/// <summary>
/// What asked for a conversion: a word boundary while typing, a forced conversion (the word is
/// converted even where detection would keep it), or a manual command.
/// </summary>
internal enum PersianConversionTrigger
{
    Automatic,
    Forced,
    Manual
}
