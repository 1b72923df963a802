using SmartInput.Core.Environments;

namespace SmartInput.EnvironmentProbe;

/// <summary>Represents the outcomes of an observer's dual event subscription phase.</summary>
/// <param name="TextChanges">The status of the automation text changes subscription attempt.</param>
/// <param name="SelectionChanges">The status of the automation text selection changes subscription attempt.</param>
public readonly record struct ChangeSubscriptionResult(
    ObservationStatus TextChanges,
    ObservationStatus SelectionChanges);

/// <summary>Defines the counts of validated and safely delivered UI events to the provider.</summary>
/// <param name="TextEvents">The count of text content change events.</param>
/// <param name="SelectionEvents">The count of text selection change events.</param>
public readonly record struct ChangeDeliveryCounts(int TextEvents, int SelectionEvents);
