namespace SmartInput.Core.Environments.Protocol;

/// <summary>Frame kinds; the wire carries them as camelCase names.</summary>
public enum ProbeMessageKind
{
    Hello,
    HelloAccepted,
    ProbeRequest,
    ProbeResult,
    ContextChanged,
    Stop,
    Stopped
}

public enum ProbeProtocolFailureKind
{
    StreamClosed,
    TruncatedFrame,
    InvalidLength,
    OversizedPayload,
    MalformedJson,
    InvalidEnumValue,
    UnsupportedProtocolVersion
}

/// <summary>MetadataOnly reads the focused field's metadata; ComputeAssessment also reads its context.</summary>
public enum ObservationMode
{
    MetadataOnly,
    ComputeAssessment
}

public enum ContextChangeKind
{
    TextOrCaretChanged,
    SelectionChanged
}
