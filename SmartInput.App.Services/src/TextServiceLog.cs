namespace SmartInput.App.Services;

using SmartInput.Core.Diagnostics;
using SmartInput.Core.Settings;

/// <summary>
/// What one speaker of the protocol says about one step of a conversation. None of it reaches the controller: it is the trail that lets a
/// defect be followed from the editor through the direct text command to the outcome, with what each side held at the time. Each entry
/// guards on <see cref="DiagnosticLog.IsEnabled" /> so nothing here is built when the trace is off.
/// </summary>
internal static class TextServiceLog
{
    /// <summary>The word one operation planned and whether the host refuses to replace it: why half a double letter stops at once rather than repairing itself.</summary>
    public static void Plan(TextService.TextServiceClient client, ulong op, string text, SelectedWordPlan plan, InputMarker? marker)
    {
        if (!DiagnosticLog.IsEnabled)
        {
            return;
        }

        // A null marker logs -1 for keySeq and epoch. The refusal is always rendered in English,
        // whatever the UI language. The result text is "none" whenever the plan is not allowed.
        // controllerInformed is always false at this stage.
        DiagnosticLog.Command(
            "cmd.text-service",
            "stage", "plan",
            "client", $"{client.Executable} pid {client.ProcessId}",
            "op", op,
            "sourceText", DiagnosticLog.Escaped(text),
            "length", text.Length,
            "allowed", plan.Allowed,
            "resultText", plan.Allowed ? DiagnosticLog.Escaped(plan.FullReplacement) : "none",
            "refusal", plan.Allowed ? "none" : plan.RefusalIn(UiLanguage.English),
            "keySeq", marker?.KeySequence ?? -1L,
            "epoch", marker?.TargetEpoch ?? -1L,
            "controllerInformed", false);
    }

    /// <summary>What actually reached the editor and how the operation ended. The controller is asked once, after the operation, so the
    /// trail records what it holds then rather than holding a reference to mutable state. Pass exactly one of the two plans.</summary>
    public static void Outcome(
        TextService.TextServiceClient client,
        ulong op,
        string? command,
        string result,
        string code,
        string reason,
        bool hostAdmitted,
        bool confirmed,
        SelectedWordPlan? plan,
        SelectedWordPlan? refused,
        Func<string>? describeController,
        bool controllerInformed)
    {
        if (!DiagnosticLog.IsEnabled)
        {
            return;
        }

        // describeController runs only here, after the guard, so a disabled trace never calls it;
        // a null delegate logs "not available". plannedSource uses the applied plan's selection
        // and falls back to the refused plan's. It shows "none" only when neither was passed.
        DiagnosticLog.Command(
            "cmd.text-service",
            "stage", "outcome",
            "client", $"{client.Executable} pid {client.ProcessId}",
            "op", op,
            "command", command ?? "convert (the message names none)",
            "result", result,
            "code", code,
            "reason", reason,
            "hostAdmitted", hostAdmitted,
            "confirmed", confirmed,
            "plannedSource", (plan ?? refused)?.Selected is { } original ? DiagnosticLog.Escaped(original) : "none (no plan was kept for this operation)",
            "plannedResult", plan is { } p ? DiagnosticLog.Escaped(p.FullReplacement) : "none",
            "controllerInformed", controllerInformed,
            "controllerNow", describeController?.Invoke() ?? "not available");
    }

    /// <summary>Whether the protected word was kept for correction and whether that was refused. Separate from the outcome because it is
    /// asked separately and may be told to the controller separately.</summary>
    public static void Learned(ulong op, string? command, CorrectionLearningResult learned, bool saves)
    {
        if (!DiagnosticLog.IsEnabled)
        {
            return;
        }

        // A null command is logged as "convert", a shorter fallback than the one used for the
        // outcome stage.
        DiagnosticLog.Command(
            "cmd.text-service",
            "stage", "learned",
            "op", op,
            "command", command ?? "convert",
            "learning", learned.Outcome,
            "word", DiagnosticLog.Escaped(learned.Word),
            "savedToPersonalDictionary", saves);
    }

    /// <summary>What the protocol said about one notice of an element it did not retype, so the toast that follows can be read against it.</summary>
    public static void NoticeReceived(IReadOnlyDictionary<string, string> message)
    {
        if (!DiagnosticLog.IsEnabled)
        {
            return;
        }

        // A missing code or reason key logs an empty string rather than failing the lookup.
        DiagnosticLog.Command(
            "cmd.text-service",
            "stage", "notice",
            "code", message.GetValueOrDefault("code") ?? string.Empty,
            "reason", message.GetValueOrDefault("reason") ?? string.Empty,
            "controllerInformed", false);
    }
}
