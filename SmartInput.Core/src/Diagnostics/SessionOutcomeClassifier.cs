/*
 * Decides how each recorded session ended and which session should be brought to the user's
 * attention. JudgeAll walks the markers oldest first and asks Classify about each one that has no
 * Outcome yet. It stores the outcome's name on a copy of the marker, collects these copies so the
 * caller can save them, and tracks the newest marker with a known outcome. Classify returns
 * Unknown while the session's process is still running, so that marker stays unjudged until a
 * later call. The crash record lookup and the running check are supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartInput.Core.Diagnostics;

/// <summary>
/// 残された印とクラッシュ記録から、セッションの終わり方を判定する。
/// </summary>
public static class SessionOutcomeClassifier
{
    /// <summary>
    /// 未判定の印をすべて結論にし、案内すべきセッションも一緒に返す。
    /// 最新の1件だけを処理すると、それより前の印が永久に未判定で残る。
    /// </summary>
    public static Judgement JudgeAll(
        IReadOnlyList<SessionMarker> markers,
        Func<SessionMarker, IReadOnlyList<string>> crashRecordsOf,
        Func<SessionMarker, bool> stillRunning)
    {
        var updated = new List<SessionMarker>();
        (SessionOutcome Outcome, SessionMarker Marker)? newest = null;
        // Processing in Start order means the last marker with a known outcome left in newest is
        // the most recent one.
        foreach (var original in markers.OrderBy(marker => marker.Start))
        {
            var current = original;
            if (current.Outcome is null)
            {
                var outcome = Classify(current, crashRecordsOf(current), stillRunning);
                // A session that is still running is neither updated nor considered for newest, so
                // an older finished session can become newest.
                if (outcome == SessionOutcome.Unknown)
                    continue;

                current = current with { Outcome = outcome.ToString() };
                updated.Add(current);
            }

            // Stored outcomes that do not parse, or that parse as Unknown, are ignored for newest.
            if (Enum.TryParse<SessionOutcome>(current.Outcome, out var parsed) && parsed != SessionOutcome.Unknown)
                newest = (parsed, current);
        }

        // 案内するのは、最新の結論が正常終了でなく、まだ案内していない場合だけ。
        (SessionOutcome Outcome, SessionMarker Marker)? notice = null;
        // With A (CleanExit) then B (EndedWithoutRecord, Noticed false), B is returned. If the
        // newest outcome is CleanExit, nothing is returned, even when an older session crashed.
        if (newest is { Outcome: SessionOutcome.EndedWithoutRecord or SessionOutcome.CrashedWithRecord } candidate
            && !candidate.Marker.Noticed)
        {
            notice = newest;
        }

        return new Judgement(updated, newest, notice);
    }

    /// <summary>
    /// <see cref="JudgeAll"/> の結果。新しく結論を付けた印、結論のある最新のセッション、案内すべきセッション。
    /// </summary>
    public sealed record Judgement(
        IReadOnlyList<SessionMarker> NewlyJudged,
        (SessionOutcome Outcome, SessionMarker Marker)? Newest,
        (SessionOutcome Outcome, SessionMarker Marker)? ToNotice);

    public static SessionOutcome Classify(
        SessionMarker marker,
        IReadOnlyList<string> crashRecordsOfPid,
        Func<SessionMarker, bool> stillRunning)
    {
        // The running check comes first, because a live session has not set Clean yet and would
        // otherwise be judged as ended without a record.
        if (stillRunning(marker))
            return SessionOutcome.Unknown;

        if (marker.Clean)
            return SessionOutcome.CleanExit;

        return crashRecordsOfPid.Count > 0
            ? SessionOutcome.CrashedWithRecord
            : SessionOutcome.EndedWithoutRecord;
    }
}
