/*
 * Immutable settings record carrying a single init-only flag, false unless set.
 */
using System.Text.Json.Serialization;

namespace SmartInput.Core.Settings;

public sealed record DictionarySettings
{
    public bool AutoAddForcedConversions { get; init; } = false;
}
