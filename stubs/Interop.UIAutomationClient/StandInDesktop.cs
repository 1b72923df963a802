// Stands in for Windows UI Automation's COM interop (Interop.UIAutomationClient): the desktop
// behind it. A plain in-memory desktop whose focus is one editable text element: control type
// Edit (50004), class "StandInEdit", runtime id [42, 65552, 4], process id 4242, window handle
// 0x10010, no ancestors, not a password field; it answers the Value, Text, Text2 and TextEdit
// patterns; its caret sits at the end of its text and nothing is composing. Attributes read on its
// text: IsReadOnly false, HorizontalTextAlignment 0, TextFlowDirections 0, any other the
// "not supported" sentinel.
//
// Driven from outside through one environment variable: SMARTINPUT_UIA_STANDIN_TEXT_FILE names a
// UTF-8 text file whose content is the focused element's text. The desktop re-reads the file every
// 50 ms; when the content differs from the text, it becomes the new text (caret at its end) and the
// registered text-changed (20015), then selection-changed (20014) handlers are called on the
// watching thread. Replace the file whole (write another file, then move it over) so that no half
// written text is read. Unset, or a file that cannot be read: the text stays as it is (empty at
// start).
namespace Interop.UIAutomationClient;

internal sealed class StandInDesktop : IUIAutomationTreeWalker
{
    public const string TextFileVariable = "SMARTINPUT_UIA_STANDIN_TEXT_FILE";
    private const int TextChangedEventId = 20015;
    private const int TextSelectionChangedEventId = 20014;

    public static readonly object Mixed = new();
    public static readonly object NotSupported = new();
    public static StandInDesktop Shared { get; } = new(Environment.GetEnvironmentVariable(TextFileVariable));

    private readonly List<(int EventId, IUIAutomationEventHandler Handler)> _handlers = [];
    private readonly string? _textFile;

    private StandInDesktop(string? textFile)
    {
        Focused = new StandInEdit(this);
        _textFile = textFile;
        if (textFile is not null)
        {
            ReadTextFile();
            new Thread(WatchTextFile) { IsBackground = true, Name = "StandInDesktop" }.Start();
        }
    }

    public StandInEdit Focused { get; }

    /// <summary>The focused element's text; the caret is at its end.</summary>
    public string Text { get; private set; } = string.Empty;

    /// <summary>The focused element is the desktop's only element: it has no parent.</summary>
    public IUIAutomationElement? GetParentElement(IUIAutomationElement element) => null;

    public void AddHandler(int eventId, IUIAutomationEventHandler handler)
    {
        lock (_handlers)
        {
            _handlers.Add((eventId, handler));
        }
    }

    public void RemoveHandler(int eventId, IUIAutomationEventHandler handler)
    {
        lock (_handlers)
        {
            _handlers.Remove((eventId, handler));
        }
    }

    /// <summary>Takes the file's content as the text; true when the text changed.</summary>
    private bool ReadTextFile()
    {
        string text;
        try
        {
            text = File.ReadAllText(_textFile!);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }

        if (text == Text)
        {
            return false;
        }

        Text = text;
        return true;
    }

    private void WatchTextFile()
    {
        while (true)
        {
            Thread.Sleep(50);
            if (!ReadTextFile())
            {
                continue;
            }

            Raise(TextChangedEventId);
            Raise(TextSelectionChangedEventId);
        }
    }

    private void Raise(int eventId)
    {
        IUIAutomationEventHandler[] handlers;
        lock (_handlers)
        {
            handlers = _handlers.Where(h => h.EventId == eventId).Select(h => h.Handler).ToArray();
        }

        foreach (var handler in handlers)
        {
            handler.HandleAutomationEvent(Focused, eventId);
        }
    }
}

/// <summary>The focused editable element, with its patterns.</summary>
internal sealed class StandInEdit(StandInDesktop desktop) :
    IUIAutomationElement, IUIAutomationValuePattern, IUIAutomationTextPattern2, IUIAutomationTextEditPattern
{
    public StandInDesktop Desktop { get; } = desktop;

    public int CurrentIsPassword => 0;

    public int[] GetRuntimeId() => [42, 0x10010, 4];

    public int CurrentProcessId => 4242;

    public IntPtr CurrentNativeWindowHandle => new(0x10010);

    public int CurrentControlType => 50004;

    public string CurrentClassName => "StandInEdit";

    public string CurrentAutomationId => "FocusedText";

    /// <summary>Value (10002), Text (10014), Text2 (10024) and TextEdit (10032); none other.</summary>
    public object? GetCurrentPattern(int patternId) => patternId is 10002 or 10014 or 10024 or 10032 ? this : null;

    public int CurrentIsReadOnly => 0;

    public IUIAutomationTextRangeArray GetSelection() => new StandInRangeArray([CaretRange()]);

    public IUIAutomationTextRange? GetCaretRange(out int isActive)
    {
        isActive = 1;
        return CaretRange();
    }

    public IUIAutomationTextRange? GetActiveComposition() => null;

    private StandInRange CaretRange()
    {
        var caret = Desktop.Text.Length;
        return new StandInRange(this, caret, caret);
    }
}

internal sealed class StandInRangeArray(StandInRange[] ranges) : IUIAutomationTextRangeArray
{
    public int Length => ranges.Length;

    public IUIAutomationTextRange GetElement(int index) => ranges[index];
}

/// <summary>A span of the focused element's text, in UTF-16 units, kept inside the text.</summary>
internal sealed class StandInRange(StandInEdit element, int start, int end) : IUIAutomationTextRange
{
    private int _start = start;
    private int _end = end;

    public IUIAutomationTextRange Clone() => new StandInRange(element, _start, _end);

    /// <summary>Moves one end by whole characters within the text and returns how far it moved; an
    /// end moved past the other drags it along, as in UI Automation.</summary>
    public int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count)
    {
        var length = element.Desktop.Text.Length;
        if (endpoint == TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start)
        {
            var moved = Math.Clamp(_start + count, 0, length) - _start;
            _start += moved;
            _end = Math.Max(_end, _start);
            return moved;
        }

        var movedEnd = Math.Clamp(_end + count, 0, length) - _end;
        _end += movedEnd;
        _start = Math.Min(_start, _end);
        return movedEnd;
    }

    /// <summary>At most maxLength units; -1 means no limit.</summary>
    public string GetText(int maxLength)
    {
        var text = element.Desktop.Text;
        var end = Math.Min(_end, text.Length);
        var start = Math.Min(_start, end);
        var length = end - start;
        return text.Substring(start, maxLength < 0 ? length : Math.Min(length, maxLength));
    }

    public IUIAutomationElement GetEnclosingElement() => element;

    public object GetAttributeValue(int attr) => attr switch
    {
        40015 => false, // IsReadOnly
        40009 => 0, // HorizontalTextAlignment: left
        40028 => 0, // TextFlowDirections: default
        _ => StandInDesktop.NotSupported,
    };
}
