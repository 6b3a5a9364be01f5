/*
 * Does the date arithmetic for the trial. The earliest recorded first run starts it, and a clock
 * earlier than the last seen time is replaced by that time. Elapsed time, the ended check and the
 * days left all derive from these two values.
 */
namespace OneMoreSync.Core.Licensing;

/// <summary>How long the free trial lasts and how it is measured.</summary>
public static class TrialClock
{
    /// <summary>Two weeks from the first time the program ran.</summary>
    public static readonly TimeSpan Length = TimeSpan.FromDays(14);

    /// <summary>The earliest of the recorded first runs, so removing the key from the registry
    /// is caught by the copy in the file, and removing that too is caught by the key's own mark.
    /// Null when nothing was recorded anywhere.</summary>
    public static DateTimeOffset? FirstRun(params DateTimeOffset?[] recorded)
    {
        // Null entries are skipped. For example, (null, day 3, day 1) gives day 1, and all nulls
        // give null.
        DateTimeOffset? earliest = null;
        foreach (var value in recorded)
        {
            if (value is { } v && (earliest == null || v < earliest))
            {
                earliest = v;
            }
        }
        return earliest;
    }

    /// <summary>The time the program treats as now: the real clock, unless it has been wound
    /// back, in which case it does not move at all until the clock catches up.</summary>
    public static DateTimeOffset Effective(DateTimeOffset now, DateTimeOffset? lastSeen) =>
        lastSeen is { } seen && seen > now ? seen : now;

    /// <summary>Time used so far, taking a backwards clock as no time at all rather than negative
    /// time.</summary>
    public static TimeSpan Elapsed(DateTimeOffset firstRun, DateTimeOffset now, DateTimeOffset? lastSeen)
    {
        var elapsed = Effective(now, lastSeen) - firstRun;
        // Clamped so that a first run later than the effective now counts as zero used, not
        // negative.
        return elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
    }

    /// <summary>True once the whole trial has been used. The elapsed time includes the
    /// licence-free gaps between trials, so removing a licence does not restart it.</summary>
    public static bool HasEnded(DateTimeOffset firstRun, DateTimeOffset now, DateTimeOffset? lastSeen) =>
        Elapsed(firstRun, now, lastSeen) >= Length;

    /// <summary>Rounded up to whole days, so a fresh trial reads as 14 and an ended one reads 0.</summary>
    public static int DaysLeft(DateTimeOffset firstRun, DateTimeOffset now, DateTimeOffset? lastSeen)
    {
        var remaining = Length - Elapsed(firstRun, now, lastSeen);
        // Rounded up. For example, 13.2 days used leaves 0.8, which reads 1, and exactly 14 used
        // reads 0.
        return remaining <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(remaining.TotalDays);
    }
}
