/*
 * Declares positional records that compare by content, plus a record of four durations with one
 * shared static default.
 */
using System;

namespace ElriTec.Launcher;

public record SignedRelease(string Payload, string Signature);
public record PreparedUpdate(string Stage, LauncherRelease Release);
public record UpdateRequest(string Target, int ParentId, long ParentStart, string PreviousHash);

record UpdateLimits(TimeSpan Manifest, TimeSpan Headers, TimeSpan Idle, TimeSpan Total)
{
    /// <summary>
    /// The one shared instance sets the first three limits to seconds and the last to minutes; a
    /// with-expression gives callers a changed copy and leaves this instance as it is.
    /// </summary>
    internal static readonly UpdateLimits Default = new(
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(20),
        TimeSpan.FromSeconds(20),
        TimeSpan.FromMinutes(10));
}
