/*
 * Holds the timing limits, timeouts, rate caps and size limits for environment observation as one
 * immutable record, with a fixed default for every property. Every property is init-only, so a
 * configured instance cannot change after construction. Callers override single values with a
 * with-expression, and record equality compares all fields.
 */
namespace SmartInput.Core.Environments;

public sealed record EnvironmentObservationOptions
{
    /// <summary>
    /// Built once with every default and shared; sharing it is harmless because no property can be
    /// reassigned after initialization.
    /// </summary>
    public static EnvironmentObservationOptions Default { get; } = new();

    /// <summary>
    /// Durations are TimeSpan values and counts or byte and character limits are plain ints; no
    /// setter validates, so zero or negative values are stored as given.
    /// </summary>
    public TimeSpan FocusProbeDebounce { get; init; } = TimeSpan.FromMilliseconds(30);

    public TimeSpan TextSelectionEventCoalescing { get; init; } = TimeSpan.FromMilliseconds(75);

    public TimeSpan MetadataFocusReconciliationInterval { get; init; } = TimeSpan.FromMilliseconds(500);

    public TimeSpan UiaConnectionTimeout { get; init; } = TimeSpan.FromMilliseconds(250);

    public TimeSpan UiaTransactionTimeout { get; init; } = TimeSpan.FromMilliseconds(250);

    public TimeSpan TotalProbeSchedulingBudget { get; init; } = TimeSpan.FromMilliseconds(500);

    public TimeSpan HelperRequestWatchdog { get; init; } = TimeSpan.FromMilliseconds(1500);

    public TimeSpan HelperStartupDeadline { get; init; } = TimeSpan.FromSeconds(5);

    public TimeSpan ShutdownGrace { get; init; } = TimeSpan.FromMilliseconds(500);

    public int MaxAutomaticRestartsPerRollingWindow { get; init; } = 2;

    public TimeSpan RestartRollingWindow { get; init; } = TimeSpan.FromSeconds(60);

    public TimeSpan RestartCooldown { get; init; } = TimeSpan.FromSeconds(60);

    public TimeSpan FocusMetadataAgeLimit { get; init; } = TimeSpan.FromMilliseconds(1500);

    public int MaxAncestorTraversalNodes { get; init; } = 6;

    public int MaxIdentityAncestorNodes { get; init; } = 16;

    public int MaxContextReadsPerSecond { get; init; } = 5;

    public TimeSpan RawContextRetentionLimit { get; init; } = TimeSpan.FromSeconds(2);

    public int MaxExportHistoryEvents { get; init; } = 1000;

    public int MaxFramePayloadBytes { get; init; } = 65536;

    public int MaxJsonDepth { get; init; } = 16;

    public int MaxStructuralStringLength { get; init; } = 256;

    public int MaxRuntimeIdLength { get; init; } = 128;

    public int MaxAncestryNodes { get; init; } = 6;

    public int MaxCharacterUnitsBeforeCaret { get; init; } = 128;

    public int MaxCharacterUnitsAfterCaret { get; init; } = 32;

    public int MaxContextTextUtf16CodeUnits { get; init; } = 256;

    public TimeSpan NativeMessageTimeout { get; init; } = TimeSpan.FromMilliseconds(50);
}
