using System.Collections.Concurrent;
using System.Globalization;
using SmartInput.App.Services;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;

// The broker's policy for manual correction: it decides plans, remembers the
// plan keyed by connection and operation, and turns verified outcomes into
// learning. Correction is automatic; learning needs its own consent because a
// correction can be wrong or private. Everything here is testable without a
// process or a window.
namespace SmartInput.App.Services.TextService;

internal sealed class ManualCorrectionCoordinator
{
    // A hotkey press holds a claim that a manual warmup request may collect.
    // Anything from another process, or past its grace period, is refused:
    // the class is a heuristic and must never absorb an unrelated request.
    public const long PendingLifetimeMs = 1500;
    private readonly Func<SmartInput.Core.Settings.PersianKeyboardLayout> _mapping;
    private readonly Func<bool> _savesToPersonalDictionary;
    private readonly CorrectionLearningService _learning;
    private readonly Action<Action> _dispatch;
    private readonly Action<string> _notice;
    private readonly Func<long> _clock;
    private readonly Action<string>? _deferredOutcome;
    private readonly Func<bool>? _savesLastWordToPersonalDictionary;
    private readonly Action<string, string>? _deferredVerified;
    private readonly Func<string>? _describeController;
    private readonly Func<InputMarker?>? _captureMarker;
    private readonly Action<TextServiceEdit>? _verifiedEdit;
    private readonly Func<string, bool>? _tracksEdit;
    private PendingCorrection? _pending;
    private PendingCorrection? _granted;
    private long _nextClaim;

    public ManualCorrectionCoordinator(
        Func<SmartInput.Core.Settings.PersianKeyboardLayout> mapping,
        Func<bool> savesToPersonalDictionary,
        CorrectionLearningService learning,
        Action<Action> dispatch,
        Action<string> notice,
        IReadOnlyList<TextServiceHost>? hosts = null,
        Func<long>? clock = null,
        Action<string>? deferredOutcome = null,
        Func<bool>? savesLastWordToPersonalDictionary = null,
        Action<string, string>? deferredVerified = null,
        Func<string>? describeController = null,
        Func<InputMarker?>? captureMarker = null,
        // A verified edit changes the controller, so the selection's recorded
        // identity must follow. Null disarms the seam.
        Action<TextServiceEdit>? verifiedEdit = null,
        // Whether an edit kind may keep the record across the write.
        Func<string, bool>? tracksEdit = null)
    {
        _mapping = mapping;
        _savesToPersonalDictionary = savesToPersonalDictionary;
        _learning = learning;
        _dispatch = dispatch;
        _notice = notice;
        _hosts = hosts ?? TextServiceHostPolicy.Demonstrated;
        // TickCount64 counts milliseconds from system start, so clock adjustments do not shorten
        // or extend the pending lifetime.
        _clock = clock ?? (() => Environment.TickCount64);
        _deferredOutcome = deferredOutcome;
        _savesLastWordToPersonalDictionary = savesLastWordToPersonalDictionary;
        _deferredVerified = deferredVerified;
        _describeController = describeController;
        _captureMarker = captureMarker;
        _verifiedEdit = verifiedEdit;
        _tracksEdit = tracksEdit;
    }

    public IReadOnlyList<TextServiceHost> Hosts => _hosts;
    private readonly IReadOnlyList<TextServiceHost> _hosts;
    private readonly object _gate = new();
    /// <summary>
    /// Keys pair connection and operation, so the same op number on two connections never collides.
    /// </summary>
    private readonly Dictionary<(long Connection, ulong Operation), SelectedWordPlan> _plans = [];
    // Plans the user was shown, keyed by connection and operation: an outcome
    // must not be able to spend — or be answered with — another process's plan.
    private readonly Dictionary<(long Connection, ulong Operation), SelectedWordPlan> _refusedPlans = [];
    // The marker each allowed plan was computed under, for the same connection
    // and operation. A verified last-word edit carries it with the record.
    private readonly Dictionary<(long Connection, ulong Operation), InputMarker> _planMarkers = [];
    private readonly Dictionary<(long Connection, ulong Operation), Learned> _learned = [];
    private readonly HashSet<(long Connection, ulong Operation)> _settled = [];
    private long _nextOperationId;
    private const int MaxTrackedOperations = 32;

    public Dictionary<string, string> Handle(TextServiceClient client, IReadOnlyDictionary<string, string> message)
    {
        // A message without a type becomes the empty string and is answered with unknown-type.
        var type = message.GetValueOrDefault("type") ?? string.Empty;
        return type switch
        {
            "plan" => Plan(client, message),
            "outcome" => Outcome(client, message),
            "notice" => Notice(message),
            "claim" => Claim(client),
            _ => Reply("error", ("code", "unknown-type")),
        };
    }

    // A manual hotkey arms this, so the warmup request that follows can be
    // recognised as local manual correction rather than an unrelated dropped
    // connection trying to steal the silent fallback window.
    public long ArmPending(int processId, string source, string target)
    {
        lock (_gate)
        {
            // Claims name the grant, not the connection: a stale warmup from an
            // earlier press must not be answered with this press's words.
            var claim = ++_nextClaim;
            _pending = new PendingCorrection(claim, processId, source, target, _clock());
            // The claim is what a later deferred outcome must quote to be matched to this press.
            return _pending.Claim;
        }
    }

    public void CancelPending()
    {
        lock (_gate) _pending = null;
    }

    private Dictionary<string, string> Claim(TextServiceClient client)
    {
        PendingCorrection? granted = null;
        lock (_gate)
        {
            if (_pending is PendingCorrection pending
                && pending.ProcessId == client.ProcessId
                && _clock() - pending.CreatedAt <= PendingLifetimeMs)
            {
                granted = pending;
                // Granted exactly once, and it expires anyway.
                _pending = null;
            }
            else if (_pending is { } stale && (granted is not null || _clock() - stale.CreatedAt > PendingLifetimeMs))
            {
                _pending = null;
            }

            // Only the latest grant is remembered. A later grant replaces an earlier one whose
            // outcome never arrived.
            if (granted is not null) _granted = granted;
        }

        return granted is null
            ? Reply("claimed", ("granted", "0"))
            : Reply(
                "claimed",
                ("granted", "1"),
                ("claim", granted.Claim.ToString(CultureInfo.InvariantCulture)),
                ("source", granted.Source),
                ("target", granted.Target));
    }

    private Dictionary<string, string> Plan(TextServiceClient client, IReadOnlyDictionary<string, string> message)
    {
        if (!ulong.TryParse(message.GetValueOrDefault("op"), out var operation) || message.GetValueOrDefault("text") is not { } selected)
            return Reply("planned", ("op", message.GetValueOrDefault("op") ?? "0"), ("allowed", "0"), ("code", "internal"), ("refusal", "The request was malformed."));

        var marker = _captureMarker?.Invoke();
        var plan = SelectedWordPlanner.Plan(selected, _mapping());
        // The plan is logged before the refusal branch, so refused plans are logged as well.
        TextServiceLog.Plan(client, operation, selected, plan, marker);
        if (!plan.Allowed)
        {
            lock (_gate)
            {
                // The table is kept at MaxTrackedOperations (32) entries: when full, one existing
                // entry is evicted before the new key is written.
                if (_refusedPlans.Count >= MaxTrackedOperations) _refusedPlans.Remove(_refusedPlans.Keys.First());
                _refusedPlans[(client.ConnectionId, operation)] = plan;
            }

            return Reply(
                "planned",
                ("op", Num(operation)),
                ("allowed", "0"),
                ("code", "plan-refused"),
                ("refusal", plan.RefusalIn(UiLanguage.English)));
        }

        lock (_gate)
        {
            if (_plans.Count >= MaxTrackedOperations) _plans.Remove(_plans.Keys.First());
            _plans[(client.ConnectionId, operation)] = plan;
            if (_planMarkers.Count >= MaxTrackedOperations) _planMarkers.Remove(_planMarkers.Keys.First());
            // A plan without a marker removes any marker left under the same key, so an earlier
            // plan's marker never reaches this operation's edit.
            if (marker is { } observed) _planMarkers[(client.ConnectionId, operation)] = observed;
            else _planMarkers.Remove((client.ConnectionId, operation));
        }

        return Reply("planned", ("op", Num(operation)), ("allowed", "1"), ("full", plan.FullReplacement));
    }

    private Dictionary<string, string> Outcome(TextServiceClient client, IReadOnlyDictionary<string, string> message)
    {
        if (!ulong.TryParse(message.GetValueOrDefault("op"), out var operation))
            return Reply("noted", ("op", "0"));
        var key = (client.ConnectionId, operation);
        var result = message.GetValueOrDefault("result") ?? string.Empty;
        var code = message.GetValueOrDefault("code") ?? string.Empty;
        var reason = message.GetValueOrDefault("reason") ?? string.Empty;
        var command = message.GetValueOrDefault("command");
        var claim = message.GetValueOrDefault("claim");

        // A deferred manual verification is not one of this connection's own
        // operations: it arrives on the warmup connection, names the grant by
        // its claim, and belongs to the presses and queue rather than to the
        // operation book. It is the only outcome that may say the write
        // happened.
        if (claim is not null && claim.Length > 0 && claim != "0")
        {
            _deferredOutcome?.Invoke($"claim {claim}: {result} {code} {reason}");
            PendingCorrection? granted = null;
            lock (_gate)
            {
                // NumberStyles.None rejects a sign or surrounding whitespace, so "+3" or " 3"
                // never matches a grant. A matching claim spends the grant whatever the result.
                if (_granted is { } granting
                    && granting.ProcessId == client.ProcessId
                    && long.TryParse(claim, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                    && value == granting.Claim)
                {
                    _granted = null;
                    if (result == "VerifiedByTextStore") granted = granting;
                }
            }

            // Only a verified deferred edit is passed on.
            if (granted is not null) _deferredVerified?.Invoke(granted.Source, granted.Target);

            // Deferred outcomes never touch the settled set or the plan tables, so they cannot use
            // up an operation of this connection.
            return Reply("noted", ("op", Num(operation)));
        }

        var host = TextServiceHostPolicy.Find(_hosts, client.Executable);
        // An executable not found in the host policy never confirms, even when the client reports
        // VerifiedByTextStore.
        var confirmed = result == "VerifiedByTextStore" && host is { TextStoreIsAuthoritative: true };
        SelectedWordPlan? plan;
        SelectedWordPlan? refusedPlan;
        InputMarker? planMarker;
        lock (_gate)
        {
            // An operation is settled once. Manual word protocols retry on
            // purpose, but a connection whose outcome is lost must not be able
            // to retry into a second edit and a second learned correction: the
            // first answer stands, and the duplicate is only acknowledged.
            if (!_settled.Add(key))
                return Reply("noted", ("op", Num(operation)), ("duplicate", "1"));

            // The settled set is held to 128 keys by dropping one before the next add.
            if (_settled.Count > 128) _settled.Remove(_settled.First());
            // Spent whatever the result: a plan is good for its one outcome.
            _plans.Remove(key, out plan);
            _refusedPlans.Remove(key, out refusedPlan);
            planMarker = _planMarkers.Remove(key, out var marker) ? marker : null;
        }

        var lastWord = command == "lastword";
        // Held for this operation and this verification, independently of the
        // spent plan.
        var editsRecord = _verifiedEdit is not null && _tracksEdit?.Invoke(command ?? "convert") != false;
        var tracksEdit = editsRecord && confirmed;
        // The final flag records whether this outcome will produce an edit for the selection
        // record.
        TextServiceLog.Outcome(client, operation, command, result, code, reason, host is not null, confirmed, plan, refusedPlan, _describeController, tracksEdit && (command == "undo" || lastWord && plan is not null));

        if (command == "undo")
        {
            // ManualCorrection.Undo already restored the earlier value. This
            // withdraws only the row inserted by that correction; reversing any
            // later edit of the word is not this component's responsibility.
            // The restored identity, not the spent plan, says what undo put
            // back.
            ulong.TryParse(message.GetValueOrDefault("restored"), out var restored);
            Learned? undone = null;
            if (confirmed)
                lock (_gate) _learned.Remove((client.ConnectionId, restored), out undone);
            if (tracksEdit)
            {
                // The undo's destination is relative to the record it was
                // taken from, so only a record that survived can be followed;
                // an undone correction holds nothing to reinstate.
                var selection = undone?.Plan;
                // The undo edit passes the replacement first and the original second, the reverse
                // order of the lastword edit, because undo puts the original text back.
                if (selection is not null)
                    _verifiedEdit?.Invoke(new TextServiceEdit(
                        "undo",
                        selection.FullReplacement,
                        selection.Selected,
                        selection.DestinationLanguage == EntryLanguage.English,
                        null));
            }

            // Learning is withdrawn, but words are never removed undetected:
            // any failure to reverse the edit keeps the corrected text and the
            // learning, and says so.
            _dispatch(() =>
            {
                if (!confirmed)
                {
                    _notice(result is "VerifiedByTextStore" or "SubmittedUnverified"
                        ? MessageText.Get(MessageKey.OriginalSentUnconfirmed)
                        : MessageFor(code, reason, result));
                    return;
                }

                // A result without a contribution but with English text is still withdrawn. This
                // branch shows no message of its own; the notice after it reports that nothing was
                // learned.
                if (undone?.Result is { ContributionId: null, English: not null } kept)
                    _learning.Withdraw(kept, undone.OperationId);

                if (undone?.Result is { ContributionId: not null } withdrawn)
                {
                    var restored = _learning.Withdraw(withdrawn, undone.OperationId);
                    _notice(restored
                        ? MessageText.Get(MessageKey.RestoredAndWithdrawn)
                        : MessageText.Get(MessageKey.RestoredDictionaryNotUpdated));
                }
                else
                {
                    _notice(MessageText.Get(MessageKey.RestoredOriginal));
                }
            });
            return Reply("noted", ("op", Num(operation)));
        }
        if (tracksEdit && lastWord && plan is not null)
        {
            // The record names the word the edit left selected, so the seam
            // compares the controller with the value actually on screen and
            // never with the spent plan's candidates.
            _verifiedEdit?.Invoke(new TextServiceEdit(
                "lastword",
                plan.Selected,
                plan.FullReplacement,
                plan.Direction == ManualWordDirection.ToPersian,
                planMarker));
        }
        // A verified write with no stored plan learns nothing. This covers an unknown operation,
        // an evicted plan and a refused plan.
        if (!confirmed || plan is null)
        {
            var outcomeMessage = result switch
            {
                "VerifiedByTextStore" or "SubmittedUnverified" => MessageText.Get(MessageKey.ConversionResultUnconfirmed),
                "FailedOrUncertain" => MessageText.Get(MessageKey.TextMayHaveChanged),
                _ when code == "plan-refused" && reason.Length > 0 && refusedPlan is not null
                    => SelectedWordOperation.Sentence(refusedPlan.RefusalIn(TextCatalog.Language)),
                _ => MessageFor(code, reason, result),
            };
            // The notice is queued on the dispatcher; the reply goes back without waiting for it.
            _dispatch(() => _notice(outcomeMessage));
            return Reply("noted", ("op", Num(operation)));
        }

        // Outcomes can arrive on several connections at once, so the learning id is taken
        // atomically. It is independent of the client's op number.
        var operationId = Interlocked.Increment(ref _nextOperationId);
        // The record is stored before learning runs and gets its Result on the dispatch thread. An
        // undo that lands before then sees a null Result and reports that nothing was learned.
        var learned = new Learned { OperationId = operationId, Plan = plan };
        lock (_gate)
        {
            if (_learned.Count >= MaxTrackedOperations) _learned.Remove(_learned.MinBy(entry => entry.Value.OperationId).Key);
            _learned[key] = learned;
        }

        // Persisted learning is separate from the edit and its indicator: a
        // failed or queued learning write must not turn a verified correction
        // into an apparent failure. The consent is read on the main thread,
        // where the settings owner lives, at the moment of learning.
        _dispatch(() =>
        {
            // A lastword command uses its own consent when one is supplied, and otherwise falls
            // back to the general personal-dictionary consent.
            var consent = command == "lastword"
                ? (_savesLastWordToPersonalDictionary ?? _savesToPersonalDictionary)()
                : _savesToPersonalDictionary();
            var result = _learning.Learn(
                plan,
                CorrectionEditOutcome.ConfirmedSuccess,
                consent,
                operationId);
            learned.Result = result;
            TextServiceLog.Learned(operation, command, result, consent);
            _notice(result.Message);
        });
        return Reply("noted", ("op", Num(operation)));
    }

    private Dictionary<string, string> Notice(IReadOnlyDictionary<string, string> message)
    {
        var text = MessageFor(
            message.GetValueOrDefault("code") ?? string.Empty,
            message.GetValueOrDefault("reason") ?? string.Empty,
            string.Empty);
        TextServiceLog.NoticeReceived(message);
        _dispatch(() => _notice(text));
        // No operation: the connection reads this as fire and forget and never
        // replays it after a reconnect.
        return Reply("noted", ("op", "0"));
    }

    // The message shown for one outcome. Known codes map to catalogue text; an
    // unknown code falls back to the cancellation sentence for a cancelled
    // result and to a generic failure message otherwise.
    public static string MessageFor(string code, string reason, string result)
    {
        return code switch
        {
            // The client must never speak its internal vocabulary.
            "no-selection" => SelectedWordOperation.Sentence(SelectedWordPlanner.SelectFirst),
            "no-word" => MessageText.Get(MessageKey.NoWordBeforeCaret),
            "has-selection" => MessageText.Get(MessageKey.TextIsSelected),
            "too-long" => SelectedWordOperation.Sentence(SelectedWordPlanner.SelectOne),
            "protected" => MessageText.Get(MessageKey.ProtectedFieldNothingRead),
            "read-only" => MessageText.Get(MessageKey.FieldReadOnly),
            "composing" => MessageText.Get(MessageKey.FinishComposing),
            "unsupported-field" => MessageText.Get(MessageKey.FieldUnsupported),
            "unsupported-host" => MessageText.Get(MessageKey.HostUnsupported),
            "broker-unavailable" or "broker-timeout" => MessageText.Get(MessageKey.BrokerNoAnswer),
            "cancelled" => SelectedWordOperation.Cancelled,
            "busy" => SelectedWordOperation.Busy,
            "editor-refused" => MessageText.Get(MessageKey.EditorRefusedChange),
            "nothing-to-undo" => MessageText.Get(MessageKey.NothingToUndoHere),
            "edited-since" => MessageText.Get(MessageKey.EditedSinceCorrection),
            "other-field" => MessageText.Get(MessageKey.OtherFieldCorrection),
            // A manual correction may carry a sanitised prose refusal from the
            // word reader or planner; show that sentence rather than nothing.
            "plan-refused" when reason.Length > 0
                => SelectedWordOperation.Sentence(reason),
            _ => result == "CancelledBeforeMutation"
                ? SelectedWordOperation.Cancelled
                : MessageText.Get(MessageKey.TextMayHaveChanged),
        };
    }

    private static string Num(ulong value) => value.ToString(CultureInfo.InvariantCulture);

    private static Dictionary<string, string> Reply(string type, params (string Key, string Value)[] fields)
    {
        // Every reply starts with v=1 and its type. The fields are written afterwards, so a field
        // named "type" would replace it.
        var reply = new Dictionary<string, string>(StringComparer.Ordinal) { ["v"] = "1", ["type"] = type };
        foreach (var (key, value) in fields)
            reply[key] = value;
        return reply;
    }

    private sealed record PendingCorrection(long Claim, int ProcessId, string Source, string Target, long CreatedAt);

    private sealed class Learned
    {
        public CorrectionLearningResult? Result;
        public long OperationId;
        public SelectedWordPlan? Plan;
    }
}
