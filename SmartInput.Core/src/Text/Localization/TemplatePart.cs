namespace SmartInput.Core.Text.Localization;

/// <summary>
/// One piece of a message template: fixed text, or a <c>{n}</c> value.
/// </summary>
public readonly record struct TemplatePart(string Text, int Value)
{
    /// <summary>True when this part stands for a value rather than fixed text.</summary>
    public bool IsValue => Value >= 0;
}
