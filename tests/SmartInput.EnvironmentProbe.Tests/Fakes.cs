using SmartInput.Core.Environments;
using SmartInput.Core.Environments.Protocol;

namespace SmartInput.EnvironmentProbe.Tests;

/// <summary>In-test stand-ins for the probe's IProbe* seams: a desktop element and its text.</summary>
internal sealed class FakeElement : IProbeElement, IProbeCompositionSource
{
    public bool Password;
    public int[] Id = [42, 7];
    /// <summary>
    /// A nonzero handle and a runtime id give this field Verified identity in the orchestrator
    /// tests.
    /// </summary>
    public int Handle = 100;
    public int Type = 50004;
    public bool ValuePattern = true;
    public bool TextPattern = true;
    public bool Composing;
    public FakeElement? ParentElement;
    public FakeText? Text;
    /// <summary>
    /// Counts opens so that tests can prove a text source was never touched.
    /// </summary>
    public int TextSourceOpens;

    public bool IsPassword() => Password;
    public int[] RuntimeId() => Id;
    public int ProcessId() => 10;
    public int NativeWindowHandle() => Handle;
    public int ControlType() => Type;
    public string ClassName() => "RichEditD2DPT";
    public string AutomationId() => string.Empty;
    public IProbeElement? Parent() => ParentElement;
    public bool HasValuePattern() => ValuePattern;
    public bool ValuePatternIsReadOnly() => false;
    public bool HasTextPattern() => TextPattern;
    public bool HasTextEditPattern() => true;

    public IProbeTextSource? OpenTextSource()
    {
        TextSourceOpens++;
        return Text;
    }

    public IProbeCompositionSource? OpenCompositionSource() => this;
    public bool IsCompositionActive() => Composing;
}

/// <summary>A text with a caret; records the moves asked of its ranges.</summary>
internal sealed class FakeText(string text, int caret) : IProbeTextSource
{
    public string Value = text;
    public bool CaretActive = true;
    public bool Caret = true;
    public (int Start, int End)[] Selection = [(caret, caret)];
    public bool Enclosed = true;
    /// <summary>
    /// Skews the counts the ranges report, so the reader sees a provider claiming a move other than
    /// the one asked.
    /// </summary>
    public int Overreach;
    /// <summary>
    /// When set, GetText returns this string whatever the range or maxLength, standing in for an
    /// oversized reply.
    /// </summary>
    public string? Returned;
    public readonly List<int> Moves = [];

    public bool SupportsCaretRange => Caret;

    /// <summary>
    /// The range always sits at the construction caret. CaretActive only changes the reported flag.
    /// </summary>
    public IProbeTextRange? GetCaretRange(out bool isActive)
    {
        isActive = CaretActive;
        return new FakeRange(this, caret, caret);
    }

    public IReadOnlyList<IProbeTextRange> GetSelection() => Selection.Select(s => new FakeRange(this, s.Start, s.End)).ToList();
}

internal sealed class FakeRange(FakeText text, int start, int end) : IProbeTextRange
{
    public IProbeTextRange Clone() => new FakeRange(text, start, end);

    public int MoveStartByCharacters(int count)
    {
        text.Moves.Add(count);
        // Clamps to the text as a provider would. The true move is applied, but the reported count
        // is off by Overreach.
        var moved = Math.Clamp(start + count, 0, text.Value.Length) - start;
        start += moved;
        return moved - text.Overreach;
    }

    public int MoveEndByCharacters(int count)
    {
        text.Moves.Add(count);
        var moved = Math.Clamp(end + count, 0, text.Value.Length) - end;
        end += moved;
        return moved + text.Overreach;
    }

    public string GetText(int maxLength) => text.Returned ?? text.Value[start..Math.Min(end, start + maxLength)];
    public RangeAttributeReading GetAttribute(RangeAttributeKind kind) => new(RangeAttributeState.Value, 0);
    public bool IsEnclosedBy(IProbeElement element) => text.Enclosed;
}

/// <summary>Answers with Current; when Next is set, focus moves to it after the first query.</summary>
internal sealed class FakeFocus(IProbeElement? current, IProbeElement? next = null) : IProbeFocusSource
{
    public IProbeElement? Current = current;

    public IProbeElement? GetFocusedElement()
    {
        // Returns the element that was focused before this call. With next set, every later query
        // sees next, as if focus moved during a probe.
        var focused = Current;
        Current = next ?? Current;
        return focused;
    }

    public int GetForegroundRootWindow() => 0;
    public int GetRootWindow(int windowHandle) => 0;
    /// <summary>
    /// Native metadata is never attempted, so tests rely on automation data only.
    /// </summary>
    public NativeMetadataReader.NativeSelectionResult ReadNativeSelection(int windowHandle) => new(ObservationStatus.NotAttempted, 0, 0);
}

internal sealed class FakeSubscriber : IProbeChangeSubscriber
{
    public int Subscriptions;
    public int Unsubscriptions;
    public Action<ContextChangeKind>? OnChange;

    public ChangeSubscriptionResult Subscribe(IProbeElement element, Action<ContextChangeKind> onChange)
    {
        Subscriptions++;
        OnChange = onChange;
        return new ChangeSubscriptionResult(ObservationStatus.Succeeded, ObservationStatus.Succeeded);
    }

    public void Unsubscribe() => Unsubscriptions++;
    public void Dispose() { }
}

internal sealed class ManualClock : TimeProvider
{
    public long Ticks;
    /// <summary>
    /// One tick per timestamp unit, so tests advance the clock by adding TimeSpan ticks.
    /// </summary>
    public override long TimestampFrequency => TimeSpan.TicksPerSecond;
    public override long GetTimestamp() => Ticks;
}
