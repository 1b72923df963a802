namespace SmartInput.WinUI;

/// <summary>A dictionary entry shaped for the list. Persian rows carry right-to-left direction and the Persian font.</summary>
internal sealed record DictionaryRow(Guid? Id, string Word, string Detail, string Source, bool Persian, string Status)
{
    /// <summary>
    /// Recomputed on each read from Persian, so the font always matches the row's language;
    /// Views.Ui supplies the shared font instances.
    /// </summary>
    public Microsoft.UI.Xaml.Media.FontFamily Font => Persian ? Views.Ui.PersianFont : Views.Ui.ChromeFont;
    public Microsoft.UI.Xaml.FlowDirection Direction => Persian ? Microsoft.UI.Xaml.FlowDirection.RightToLeft : Microsoft.UI.Xaml.FlowDirection.LeftToRight;

    /// <summary>
    /// Omits Id and Persian, so two rows differing only there print identically.
    /// </summary>
    public override string ToString() => $"{Word}, {Detail}, {Source}, {Status}";
}
