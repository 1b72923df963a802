/*
 * Defines the version 1 protocol frame, in which typed header fields carry an undecoded JSON
 * payload, along with the hello and hello-accepted payload records.
 */
using System.Text.Json;

namespace SmartInput.Core.Environments.Protocol;

/// <summary>
/// Stable protocol v1 frame.
/// </summary>
public sealed record ProbeFrame
{
	public required int ProtocolVersion { get; init; }
	public required int HelperGeneration { get; init; }
	public required int RequestId { get; init; }
	public required ProbeMessageKind MessageKind { get; init; }
	/// <summary>
	/// Not required, so a frame may omit it and hold a default JsonElement whose ValueKind is
	/// Undefined.
	/// </summary>
	public JsonElement Payload { get; init; }
}

public sealed record HelloPayload
{
	public required string ProbeExecutableVersion { get; init; }
}
public sealed record HelloAcceptedPayload
{
	public required int AcceptedProtocolVersion { get; init; }
}
