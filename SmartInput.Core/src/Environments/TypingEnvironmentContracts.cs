using System.Collections.Immutable;

namespace SmartInput.Core.Environments;

/// <summary>
/// Immutable authorization snapshot. This record deliberately has no content,
/// selection, range, URL, title or dimension property.
/// </summary>
public sealed record TypingEnvironmentSnapshot
{
	/// <summary>
	/// Frames carry this number so a reader can refuse snapshot shapes it does not understand.
	/// </summary>
	public const int CurrentSchemaVersion = 1;
	public int SchemaVersion { get; init; } = CurrentSchemaVersion;
	public required EnvironmentTokens Tokens { get; init; }
	public DateTimeOffset ObservedAtUtc { get; init; }
	/// <summary>Helper monotonic timestamp observed when this snapshot finished.</summary>
	public long CompletedTimestampHostTicks { get; init; }
	public IdentityStrength IdentityStrength { get; init; }
	public SurfaceKind SurfaceKind { get; init; }
	public FieldRole Role { get; init; }
	public RoleEvidenceKind RoleEvidence { get; init; }
	/// <summary>Identifier of the rule that assigned the role.</summary>
	public string? RoleRuleId { get; init; }
	/// <summary>Control-role identifiers from which <see cref="Role"/> is derived.</summary>
	public ImmutableArray<string> RoleCandidates { get; init; } = ImmutableArray<string>.Empty;
	public ProtectionState Protection { get; init; }
	public Editability Editability { get; init; }
	public CompositionState Composition { get; init; }
	public ImmutableArray<CapabilityEvidence> Capabilities { get; init; } = CapabilityEvidenceSet.Empty;
	public ContextHealth ContextHealth { get; init; }
	public TextOrderEvidence TextOrderEvidence { get; init; }
	public required EnvironmentAssessment Assessment { get; init; }
	public EnvironmentProbeTiming Timing { get; init; } = new();

	/// <summary>
	/// Builds an affirmative invalidation/unknown snapshot for a focus or evidence event
	/// whose classifier has not yet finished. Callers must supply a deliberately bounded
	/// fail-closed reason code.
	/// </summary>
	public static TypingEnvironmentSnapshot Invalidated(
		EnvironmentTokens tokens,
		long completedTimestampHostTicks,
		DateTimeOffset observedAtUtc,
		string reasonCode)
	{
		// Every classified field is Unknown and content reads stay off, so this snapshot never
		// grants access by itself.
		return new TypingEnvironmentSnapshot
		{
			Tokens = tokens,
			ObservedAtUtc = observedAtUtc,
			CompletedTimestampHostTicks = completedTimestampHostTicks,
			IdentityStrength = IdentityStrength.None,
			SurfaceKind = SurfaceKind.Unknown,
			Role = FieldRole.Unknown,
			RoleEvidence = RoleEvidenceKind.None,
			Protection = ProtectionState.Unknown,
			Editability = Editability.Unknown,
			Composition = CompositionState.Unknown,
			ContextHealth = ContextHealth.Unknown,
			TextOrderEvidence = TextOrderEvidence.Unknown,
			Assessment = new EnvironmentAssessment
			{
				Kind = AssessmentKind.Unknown,
				ContentReadsPermitted = false,
				ReasonCodes = ImmutableArray.Create(reasonCode)
			}
		};
	}
}

/// <summary>
/// Restriction None means the helper may act; the reason is a fixed code, not free text.
/// </summary>
public sealed record TypingTargetDecision(TypingTargetRestriction Restriction, string Reason)
{
	public static TypingTargetDecision NoEvidence { get; } = new(TypingTargetRestriction.None, "NoCurrentEnvironmentEvidence");
	public bool Restricts => Restriction != TypingTargetRestriction.None;
}

/// <summary>
/// Converts the most recent complete snapshot. It blocks only affirmative target evidence.
/// A missing or stale snapshot, or an invalidation without identity, yields no restriction.
/// </summary>
public static class TypingTargetPolicy
{
	/// <summary>
	/// Also the tolerance for clock skew into the future, applied in both directions by Decide.
	/// </summary>
	public static TimeSpan DefaultMaxEvidenceAge { get; } = TimeSpan.FromSeconds(2);
	private static readonly HashSet<string> InvalidationReasons = new(StringComparer.Ordinal)
		{ "FocusChanged", "ObserverUnavailable", "DesktopOrSessionUnavailable" };

	public static TypingTargetDecision Decide(
		TypingEnvironmentSnapshot? snapshot,
		DateTimeOffset now,
		TimeSpan maxEvidenceAge)
	{
		// Evidence older than the allowed age, or stamped more than that age into the future,
		// counts as absent. With the default two seconds, a snapshot observed at 10.0s is still
		// used at 12.0s but not at 12.1s.
		if (snapshot is null || now - snapshot.ObservedAtUtc > maxEvidenceAge || now < snapshot.ObservedAtUtc - maxEvidenceAge)
			return TypingTargetDecision.NoEvidence;
		// An invalidation that carries no identity says only that focus or the observer moved, not
		// what the new target is, so it must not restrict typing.
		if (snapshot.Assessment.ReasonCodes.Any(InvalidationReasons.Contains) && snapshot.IdentityStrength == IdentityStrength.None)
			return TypingTargetDecision.NoEvidence;
		// Protection is checked before editability and role, so a protected field always passes
		// through even when its role evidence points elsewhere.
		if (snapshot.Protection == ProtectionState.Protected || snapshot.Assessment.Kind == AssessmentKind.PasswordRestricted)
			return new(TypingTargetRestriction.PassThrough, "PasswordReported");
		if (snapshot.Assessment.Kind == AssessmentKind.NotEditable || snapshot.Editability == Editability.ReadOnly)
			return new(TypingTargetRestriction.PassThrough, "ReadOnlyReported");

		// A role counts only when some evidence backs it; a role with no evidence falls through to
		// no restriction.
		if (snapshot.RoleEvidence != RoleEvidenceKind.None)
		{
			switch (snapshot.Role)
			{
				case FieldRole.Password:
					return new(TypingTargetRestriction.PassThrough, "PasswordReported");
				case FieldRole.Url:
				case FieldRole.SearchQuery:
				case FieldRole.PhoneOrIdentifier:
				case FieldRole.PurchaseOrPaymentText:
					// The reason embeds the role name, for example "EnglishOnlyRole:Url".
					return new(TypingTargetRestriction.EnglishOnly, "EnglishOnlyRole:" + snapshot.Role);
				default:
				{
					// Deliberately empty: unmodeled roles carry no restriction.
					break;
				}
			}
		}
		return new(TypingTargetRestriction.None, "NoRestriction");
	}
}
