namespace BranoRel.Application.Common;

/// <summary>
/// The business's own "today" — India time (UTC+05:30), never the server's clock.
/// </summary>
/// <remarks>
/// <para>
/// The server may run in UTC, whose clock reads 5½ hours behind India, so a date taken from it can
/// flip on the wrong day. Dates are therefore taken after converting the instant to IST.
/// </para>
/// <para>
/// A single fixed UTC+05:30 offset is exact: India observes no DST.
/// </para>
/// </remarks>
public static class BusinessClock
{
    /// <summary>India Standard Time — the business's one timezone.</summary>
    public static readonly TimeSpan Offset = TimeSpan.FromHours(5.5);

    /// <summary>The business's date for an instant. Server TZ never leaks: convert the instant to IST first.</summary>
    public static DateOnly DateOf(DateTimeOffset moment) => DateOnly.FromDateTime(moment.ToOffset(Offset).DateTime);

    /// <summary>Today in India, regardless of where the server runs.</summary>
    public static DateOnly Today => DateOf(DateTimeOffset.UtcNow);
}
