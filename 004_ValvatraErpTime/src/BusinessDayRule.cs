namespace Valvatra.Erp.Time;

/// <summary>
/// How an instant that falls on/after the cutoff is attributed.
/// </summary>
public enum BusinessDayShiftRule
{
    /// <summary>Attribute to the next calendar day.</summary>
    NextDay,

    /// <summary>Keep on the current calendar day.</summary>
    SameDay
}

/// <summary>
/// Resolves an Ecuador-local instant to a business date via the tenant's
/// <see cref="BusinessDayConfig"/>. Pure: no persistence, no policy fallback
/// (the null-config default is decided by <see cref="BusinessClock"/> callers).
/// </summary>
public static class BusinessDayRule
{
    /// <summary>
    /// The business date for an Ecuador-local instant. When the config is null
    /// or disabled this is the calendar day of <paramref name="localDateTime"/>
    /// (byte-identical to <c>DateOnly.FromDateTime</c>).
    /// </summary>
    public static DateOnly Resolve(DateTime localDateTime, BusinessDayConfig? config)
    {
        // The calendar day of the local value. With no config, a disabled config, or an unknown
        // rule, this is the result.
        var day = DateOnly.FromDateTime(localDateTime);

        if (config is null || !config.IsEnabled)
        {
            return day;
        }

        // A time exactly equal to the cutoff counts as after the cutoff.
        var afterCutoff = TimeOnly.FromDateTime(localDateTime) >= config.CutoffTime;

        // NextDay moves post-cutoff times forward, so with cutoff 18:00, 19:00 on the 5th resolves
        // to the 6th. SameDay moves pre-cutoff times back, so with cutoff 06:00, 03:00 on the 5th
        // resolves to the 4th.
        return config.ShiftRule switch
        {
            BusinessDayShiftRule.NextDay => afterCutoff ? day.AddDays(1) : day,
            BusinessDayShiftRule.SameDay => afterCutoff ? day : day.AddDays(-1),
            _ => day
        };
    }

    /// <summary>
    /// The business date for a persisted UTC instant: shift to Ecuador time,
    /// then resolve. Identical to <see cref="BusinessClock.ToBusinessDate"/>
    /// when the config is null or disabled.
    /// </summary>
    public static DateOnly ResolveUtc(DateTime utcInstant, BusinessDayConfig? config) =>
        Resolve(BusinessClock.ToLocal(utcInstant), config);
}
