namespace SmartInput.Core.Models;

/// <summary>The script a token reads as; Unknown is text with both scripts or neither.</summary>
public enum DetectedLanguage
{
    Unknown,
    English,
    Persian
}
