using System.Diagnostics;

namespace AlbeNor.Licensing;

/// <summary>
/// Wall-clock tamper detection for the trial clock.
///
/// A trial clock that trusts the wall clock alone can be beaten by moving the
/// system date backwards. Instead, a session start is taken that never lets the
/// wall clock drag the timeline behind the persisted watermark. The watermark
/// only ever moves forwards.
///
/// The methods are pure functions, so every tamper path can be tested
/// deterministically rather than through real date changes.
/// </summary>
public static class TrustedClock
{
    /// <summary>
    /// The session start: the later of the wall clock and the persisted
    /// watermark, optionally further floored.
    /// </summary>
    public static DateTimeOffset EstablishSessionStart(DateTimeOffset? persistedWatermark, DateTimeOffset systemNow, DateTimeOffset? additionalFloor = null)
    {
        // With no watermark yet, MinValue stands as the floor so the wall clock alone decides the
        // first session start.
        var floor = persistedWatermark ?? DateTimeOffset.MinValue;
        if (additionalFloor is { } additional && additional > floor)
        {
            floor = additional;
        }

        // Worked example: watermark 10:00 and wall clock moved back to 08:00 gives a start of
        // 10:00; a wall clock of 12:00 gives 12:00.
        return systemNow > floor ? systemNow : floor;
    }

    /// <summary>
    /// Trusted current time: the later of the wall clock and the session start
    /// plus monotonic elapsed time.
    /// </summary>
    public static DateTimeOffset ComputeCandidate(DateTimeOffset sessionStart, TimeSpan monotonicElapsed, DateTimeOffset systemNow)
    {
        // Stopwatch time cannot be rolled back by a date change, so a wall clock moved backwards
        // mid-session still leaves the candidate advancing from the session start.
        var beforeNow = sessionStart + monotonicElapsed;
        // Worked example: start 10:00 plus 30 minutes elapsed, wall clock 09:00, gives 10:30; a
        // wall clock of 11:00 gives 11:00.
        return systemNow > beforeNow ? systemNow : beforeNow;
    }

    /// <summary>The persisted watermark advances monotonically; deterministic.</summary>
    public static DateTimeOffset AdvanceWatermark(DateTimeOffset current, DateTimeOffset candidate) =>
        candidate > current ? candidate : current;
}

/// <summary>
/// Monotonic elapsed-time source.
/// </summary>
public interface IMonotonicClock
{
    TimeSpan Elapsed { get; }
}

/// <summary>Production monotonic clock, started when it is created.</summary>
public sealed class RealMonotonicClock : IMonotonicClock
{
    /// <summary>
    /// Elapsed counts from construction, so the session start must be taken when this clock is
    /// created for the two to line up.
    /// </summary>
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    public TimeSpan Elapsed => _stopwatch.Elapsed;
}
