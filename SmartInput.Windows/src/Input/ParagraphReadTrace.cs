using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using SmartInput.Core.Diagnostics;

namespace SmartInput.Windows.Input;

/// <summary>
/// Everything one "read the paragraph" press is allowed to record about the box it read.
/// </summary>
/// <remarks>
/// Two records, written at two different times, and never folded into one, because the two
/// answer different questions.
/// <para>
/// The ORIGINAL record is written during the read: which route was taken, on which thread,
/// what it produced, its outcome and how long it took.
/// </para>
/// <para>
/// The LATER record is written afterwards from the element and text pattern the read handed
/// over: what the element presents at that moment, compared with the read's answer. It is
/// either observed once or skipped once, never both.
/// </para>
/// </remarks>
public sealed class ParagraphReadTrace
{
	private static long lastReadId;

	private readonly Func<long> nowMilliseconds;
	private readonly long startedAt;
	private AutomationElement? focused;
	private TextPattern? pattern;
	private TextPatternRange? caret;
	private bool laterRecorded;
	private readonly object gate = new();
	private readonly List<KeyValuePair<string, string>> original = [];
	private readonly List<KeyValuePair<string, string>> later = [];
	private long endedAt = -1;
	private string answer = string.Empty;
	private string outcome = "not-finished";

	private ParagraphReadTrace(long readId, Func<long> clock)
	{
		ReadId = readId;
		nowMilliseconds = clock;
		startedAt = clock();
	}

	// A process-wide sequence number, so log lines can be tied to one press.
	public long ReadId { get; }

	internal Func<ElementObservation>? ElementSource { get; set; }
	internal Func<DocumentObservation>? DocumentSource { get; set; }

	// The last pid -> process name answer, reused while the same process is asked about.
	private static (int ProcessId, string Name) cachedProcess;

	// How much of the document is copied for the comparison with the answer.
	private const int DocumentProbeLength = 512;
	private const int SampleLength = 16;
	private const int IdentityLength = 40;

	public IReadOnlyList<KeyValuePair<string, string>> Original
	{
		get { lock (gate) return [.. original]; }
	}

	public IReadOnlyList<KeyValuePair<string, string>> Later
	{
		get { lock (gate) return [.. later]; }
	}

	/// <summary>
	/// A short reference to this read: its number, its outcome so far and the length of its answer.
	/// </summary>
	public string Reference
	{
		get
		{
			lock (gate) return $"#{ReadId} {outcome} len={answer.Length.ToString(CultureInfo.InvariantCulture)}";
		}
	}

	internal static ParagraphReadTrace Begin(string route, Func<long>? clock = null)
	{
		// Interlocked, so concurrent presses never share a number; the first read is 1.
		var readId = Interlocked.Increment(ref lastReadId);
		var trace = new ParagraphReadTrace(readId, clock ?? StopwatchMilliseconds);
		// The route and the thread that started the read are part of the ORIGINAL record.
		trace.AddOriginal("route", route);
		trace.AddOriginal("thread", Environment.CurrentManagedThreadId.ToString(CultureInfo.InvariantCulture));
		return trace;
	}

	private static long StopwatchMilliseconds()
		=> Stopwatch.GetTimestamp() * 1000L / Stopwatch.Frequency;

	internal void AddOriginal(string name, string value)
	{
		lock (gate) original.Add(new(name, value));
	}

	internal void Fail(string reason)
	{
		lock (gate) outcome = reason;
	}

	internal void Succeed()
	{
		lock (gate) outcome = "ok";
	}

	internal void Answered(string text)
	{
		lock (gate) answer = text;
		AddOriginal("answerLen", text.Length.ToString(CultureInfo.InvariantCulture));
		// A short answer is the whole answer; a long one is its two ends.
		if (text.Length <= SampleLength * 2)
		{
			AddOriginal("answer", DiagnosticLog.Visible(text));
		}
		else
		{
			AddOriginal("answerHead", DiagnosticLog.Visible(text[..SampleLength]));
			AddOriginal("answerTail", DiagnosticLog.Visible(text[^SampleLength..]));
		}
	}

	internal void Finish(AutomationElement? element, TextPattern? textPattern, TextPatternRange? caretRange)
	{
		// The clock is read outside the lock so the lock is never held across it.
		var ended = nowMilliseconds();
		lock (gate)
		{
			focused = element;
			pattern = textPattern;
			caret = caretRange;
			endedAt = ended;
			// The outcome is frozen into the original record here; a later Fail or Succeed changes
			// Reference but not this entry.
			original.Add(new("readOutcome", outcome));
			original.Add(new("readMs", (ended - startedAt).ToString(CultureInfo.InvariantCulture)));
		}
	}

	/// <summary>
	/// Releases what the read handed over without asking the element anything.
	/// </summary>
	/// <remarks>
	/// The check and the write are both under <c>gate</c>, so a concurrent <see cref="Enrich"/>
	/// and this method record the later half at most once between them.
	/// </remarks>
	public void Skip(string reason)
	{
		lock (gate)
		{
			// Whichever of Skip and Enrich takes the lock first wins; the other returns without
			// adding anything.
			if (laterRecorded) return;
			laterRecorded = true;
			focused = null;
			pattern = null;
			caret = null;
			later.Add(new("status", "skipped:" + reason));
			later.Add(new("basis", "nothing was asked of the element; only the original read is recorded"));
		}
	}

	/// <summary>
	/// The second half. Everything the element can say is asked here, with the answers
	/// captured BEFORE any of them is recorded.
	/// </summary>
	/// <remarks>
	/// The document is asked about only when a text pattern was handed over (or a document
	/// source is set); the caret is compared only when a caret range was handed over.
	/// </remarks>
	public void Enrich(Func<bool> keepGoing)
	{
		AutomationElement? element;
		TextPattern? textPattern;
		TextPatternRange? caretRange;
		lock (gate)
		{
			// The later half is recorded at most once, whether observed or skipped.
			if (laterRecorded) return;
			laterRecorded = true;
			// The captured references are released here so they are not held any longer
			// than needed.
			element = focused;
			textPattern = pattern;
			caretRange = caret;
			focused = null;
			pattern = null;
			caret = null;
		}

		// Stamped BEFORE any ask.
		var began = nowMilliseconds();
		ElementObservation? elementObservation = null;
		DocumentObservation? document = null;
		// "not-held": there was no ask to refuse.
		var elementStatus = "not-held";
		var documentStatus = "not-held";
		var caretStatus = "not-held";
		// Checked again between the element and document asks, because either ask can take long.
		if (!keepGoing())
		{
			// Nothing is asked once the session has ended; the original line is already written.
			RecordLater(began, nowMilliseconds(), null, "abandoned:session-ended", null, "abandoned:session-ended", "abandoned:session-ended");
			return;
		}

		// A set source replaces the element ask.
		var elementSource = ElementSource;
		if (elementSource != null)
		{
			(elementObservation, elementStatus) = Observe(elementSource);
		}
		else if (element is not null)
		{
			(elementObservation, elementStatus) = Observe(() => ObserveElement(element));
		}

		if (!keepGoing())
		{
			RecordLater(began, nowMilliseconds(), elementObservation, elementStatus, null, "abandoned:session-ended", "abandoned:session-ended");
			return;
		}

		var documentSource = DocumentSource;
		if (documentSource != null)
		{
			(document, documentStatus) = Observe(documentSource);
			// A document source counts as holding a caret, so its caret status follows the
			// document's.
			caretStatus = document is null ? documentStatus : "ok";
		}
		else if (textPattern is not null)
		{
			(document, documentStatus) = Observe(() => ObserveDocument(textPattern, caretRange));
			// No caret range means the caret was never asked, even though the document was.
			caretStatus = caretRange is null ? "not-held" : document is null ? documentStatus : "ok";
		}

		RecordLater(began, nowMilliseconds(), elementObservation, elementStatus, document, documentStatus, caretStatus);
	}

	private static (T? Value, string Status) Observe<T>(Func<T> ask) where T : class
	{
		try
		{
			var value = ask();
			// A null result counts as "not-available", distinct from a thrown failure.
			return (value, value is null ? "not-available" : "ok");
		}
		catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException or COMException)
		{
			// A vanished element or a refused call is recorded as a status, not thrown.
			return (null, "failed:" + ex.GetType().Name);
		}
	}

	internal void RecordLater(long begunAt, long endedAtLater, ElementObservation? element,
		string elementStatus, DocumentObservation? document, string documentStatus, string caretStatus)
	{
		// Copied under the same lock the answer is written under, so the comparison below
		// reads one consistent value.
		string answerText;
		long ended;
		lock (gate)
		{
			answerText = answer;
			ended = endedAt;
		}

		// "sinceReadEndMs" is the time from the read's end to the start of the ask;
		// "askedForMs" is how long the ask took. A read that has not finished has no end to be
		// "since", so the figure is refused rather than reported.
		List<KeyValuePair<string, string>> fields =
		[
			new("status", "observed"),
			new("basis", "asked after the read; may differ from what the read saw"),
			new("sinceReadEndMs", ended < 0 ? "unknown(read not finished)" : (begunAt - ended).ToString(CultureInfo.InvariantCulture)),
			new("askedForMs", (endedAtLater - begunAt).ToString(CultureInfo.InvariantCulture)),
			new("sinceReadEndAtDoneMs", ended < 0 ? "unknown(read not finished)" : (endedAtLater - ended).ToString(CultureInfo.InvariantCulture)),
			new("elementStatus", elementStatus),
		];
		if (element is not null)
		{
			fields.Add(new("pid", element.ProcessId.ToString(CultureInfo.InvariantCulture)));
			// Every caption and name is capped the same way: a value is an arbitrary string
			// this process read out of another one.
			fields.Add(new("proc", Cap(element.ProcessName)));
			fields.Add(new("type", Cap(element.ControlType)));
			fields.Add(new("framework", Cap(element.Framework)));
			fields.Add(new("class", Cap(element.ClassName)));
			fields.Add(new("autoId", Cap(element.AutomationId)));
			// Zero is the element that has no window of its own.
			fields.Add(new("elemHwnd", element.NativeWindowHandle == 0 ? "0(no window of its own)" : element.NativeWindowHandle.ToString("X", CultureInfo.InvariantCulture)));
			fields.Add(new("hasKeyboardFocus", element.HasKeyboardFocus ? "true" : "false"));
			// Whether the currently focused element still has the same runtime id.
			fields.Add(new("runtimeId", Cap(element.RuntimeId)));
			fields.Add(new("sameElementFocusedAgain", Tri(element.SameElementFocusedAgain)));
			// Every text the element presents is TWO facts: the text, and whether that very
			// text is what the read answered with.
			AddTextSource(fields, "name", element.Name ?? string.Empty, answerText);
			AddTextSource(fields, "help", element.HelpText ?? string.Empty, answerText);
			if (element.Value is null)
			{
				fields.Add(new("value", "no ValuePattern"));
			}
			else
			{
				AddTextSource(fields, "value", element.Value, answerText);
			}
		}

		fields.Add(new("documentStatus", documentStatus));
		if (document is not null)
		{
			// A document observed without its text is compared as an empty one.
			var documentText = document.DocumentText ?? string.Empty;
			// The document text is bounded by DocumentProbeLength, so a "+" marks a clipped
			// probe rather than a document of exactly that length.
			var clipped = documentText.Length >= DocumentProbeLength;
			fields.Add(new("docLen", documentText.Length.ToString(CultureInfo.InvariantCulture) + (clipped ? "+" : string.Empty)));
			fields.Add(new("docHead", Sample(documentText)));
			fields.Add(new("answerVsDocument",
				clipped ? "document longer than the probe" :
				answerText.Length == 0 ? "empty answer" :
				string.Equals(documentText, answerText, StringComparison.Ordinal) ? "answer is the whole document (exact)" :
				documentText.StartsWith(answerText, StringComparison.Ordinal) ? "document starts with the answer (exact)" :
				"different"));
		}

		fields.Add(new("caretStatus", caretStatus));
		if (document is not null)
		{
			fields.Add(new("caretAtDocStart", Tri(document.CaretAtStart)));
			fields.Add(new("caretAtDocEnd", Tri(document.CaretAtEnd)));
		}

		lock (gate)
		{
			later.AddRange(fields);
		}
	}

	private static void AddTextSource(List<KeyValuePair<string, string>> list, string label, string text, string answerText)
	{
		list.Add(new(label + "Len", text.Length.ToString(CultureInfo.InvariantCulture)));
		if (text.Length > 0)
		{
			list.Add(new(label + "Sample", Sample(text)));
		}

		// The label's first letter is upper-cased, e.g. "value" gives "answerVsLaterValue".
		list.Add(new("answerVsLater" + char.ToUpperInvariant(label[0]) + label[1..],
			answerText.Length == 0 ? "empty answer" :
			string.Equals(answerText, text, StringComparison.Ordinal) ? "equal (exact)" :
			string.Equals(answerText.Trim(), text.Trim(), StringComparison.Ordinal) ? "equal only after trimming" :
			"different"));
	}

	private static string Tri(bool? value) => value is null ? "unavailable" : value.Value ? "true" : "false";

	private static string Sample(string text)
		=> DiagnosticLog.Visible(text.Length <= SampleLength ? text : text[..SampleLength] + "…");

	// Captions read from another process are free text, so they are capped.
	private static string Cap(string value)
		=> string.IsNullOrEmpty(value) ? "(none)" :
			DiagnosticLog.Visible(value.Length <= IdentityLength ? value : value[..IdentityLength] + "…");

	private static ElementObservation ObserveElement(AutomationElement element)
	{
		var current = element.Current;
		// An element without a runtime id is compared as an empty sequence.
		var runtimeId = element.GetRuntimeId() ?? [];
		var observed = AutomationElement.FocusedElement;
		// No focused element counts as false; a focused element without a runtime id gives null,
		// shown as "unavailable".
		bool? same = observed is null ? false : observed.GetRuntimeId() is { } other ? runtimeId.AsSpan().SequenceEqual(other) : null;
		// Null is the absence of the pattern, said with a word rather than as an empty line.
		string? value = null;
		if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern) && pattern is ValuePattern valuePattern)
		{
			// A present pattern with a null value becomes empty, so null stays reserved for no
			// ValuePattern.
			value = valuePattern.Current.Value ?? string.Empty;
		}

		return new(
			current.ProcessId,
			ProcessName(current.ProcessId),
			current.ControlType.ProgrammaticName.Replace("ControlType.", string.Empty, StringComparison.Ordinal),
			current.FrameworkId ?? string.Empty,
			current.ClassName ?? string.Empty,
			current.AutomationId ?? string.Empty,
			current.NativeWindowHandle,
			current.HasKeyboardFocus,
			string.Join('.', runtimeId),
			same,
			current.Name ?? string.Empty,
			current.HelpText ?? string.Empty,
			value);
	}

	private static DocumentObservation? ObserveDocument(TextPattern textPattern, TextPatternRange? caretRange)
	{
		var document = textPattern.DocumentRange;
		var text = document.GetText(DocumentProbeLength);
		bool? atStart = null;
		bool? atEnd = null;
		// Without a caret range both answers stay unavailable.
		if (caretRange is not null)
		{
			// Zero from CompareEndpoints means the two endpoints are at the same position.
			atStart = caretRange.CompareEndpoints(TextPatternRangeEndpoint.Start, document, TextPatternRangeEndpoint.Start) == 0;
			atEnd = caretRange.CompareEndpoints(TextPatternRangeEndpoint.End, document, TextPatternRangeEndpoint.End) == 0;
		}

		return new(text, atStart, atEnd);
	}

	private static string ProcessName(int processId)
	{
		// The pair is read once into a local, so the id and name checked here come from the same
		// tuple.
		var cached = cachedProcess;
		if (cached.ProcessId == processId) return cached.Name;
		var name = "?";
		// A process that has exited is recorded as "?", and that answer is cached too.
		try { using var process = Process.GetProcessById(processId); name = process.ProcessName; }
		catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { } // Process already exited.
		cachedProcess = (processId, name);
		return name;
	}
}
