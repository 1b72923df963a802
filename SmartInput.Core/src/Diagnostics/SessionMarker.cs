using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartInput.Core.Diagnostics;

/// <summary>
/// SmartInputが起動したことを示す、セッションごとの印。
///
/// 起動のたびに必ず印を残し、正常に終了したときだけ <see cref="Clean"/> を立てることで、
/// 痕跡の側から判定する。Clean の立っていない印が「起動したが正常に戻らなかった」を意味する。
/// </summary>
public sealed record SessionMarker(
    int Pid,
    DateTimeOffset Start,
    string Version,
    string Commit,
    bool StartedHidden,
    string TypingMode,
    DateTimeOffset LastSeen,
    bool Clean,
    bool Noticed,
    string? Outcome,
    IReadOnlyList<FaultSummary> Faults)
{
    /// <summary>
    /// Total occurrences summed over all fault entries, not the number of distinct entries; an
    /// empty list gives 0.
    /// </summary>
    public int FaultCount => Faults.Sum(fault => fault.Count);

    /// <summary>Who ended the session through Windows ("installer", "logoff" or "shutdown"); null otherwise.</summary>
    public string? EndedBy { get; init; }
}
