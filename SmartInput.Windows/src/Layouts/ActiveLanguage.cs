namespace SmartInput.Windows.Layouts;

/// <summary>The language of a keyboard layout, by its primary language id.</summary>
public enum ActiveLanguage
{
    Unknown,
    English,
    Persian
}
