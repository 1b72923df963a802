/*
 * Holds tunable sizes, counts and durations for the diagnostic journal in an immutable record
 * whose init-only properties carry defaults, so callers override only what they need with an
 * object initializer or a with expression.
 */
namespace SmartInput.Core.Diagnostics;

public sealed record DiagnosticJournalLimits
{
    public DiagnosticDetail Detail { get; init; } = DiagnosticDetail.Full;
    public int OperationRing { get; init; } = 128;
    public int ContextRing { get; init; } = 128;
    public int IncidentBefore { get; init; } = 20;
    public int IncidentAfter { get; init; } = 10;
    public TimeSpan IncidentExpiry { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan SameIncidentWindow { get; init; } = TimeSpan.FromSeconds(60);
    public int MaxIncidentsPerMinute { get; init; } = 6;
    public int QueueCapacity { get; init; } = 4096;
    /// <summary>
    /// The default is 65,536 characters (64 * 1024).
    /// </summary>
    public int MaxRecordChars { get; init; } = 64 * 1024;
    public int MaxFieldChars { get; init; } = 320;
    public int MaxNoteChars { get; init; } = 2048;
    public int MaxNotesPerOperation { get; init; } = 32;
    public int MaxOpenOperations { get; init; } = 64;
    public TimeSpan ApplicationSummaryInterval { get; init; } = TimeSpan.FromMinutes(10);
    public int MaxApplications { get; init; } = 64;
}
