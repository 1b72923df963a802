namespace SmartInput.App.Services.ApplicationFonts;

/// <summary>
/// Stable settings view model whose checkbox state survives rediscovery and
/// status refreshes without replacing Fluent container items.
/// </summary>
internal sealed class ApplicationFontTargetItem
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required string Scope { get; init; }
    public required string Status { get; init; }
    public bool CanApply { get; init; }
    /// <summary>
    /// The only settable member, so the user's choice can carry over while the other fields are
    /// rebuilt.
    /// </summary>
    public bool IsSelected { get; set; }
    public ApplicationFontTargetState State { get; init; }
}
