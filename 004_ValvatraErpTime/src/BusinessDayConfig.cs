namespace Valvatra.Erp.Time;

/// <summary>
/// The tenant's business-day policy, supplied by the host. The package stays
/// persistence-free; the host loads this from <c>tiempo.t_tap_business_day_config</c>.
/// </summary>
/// <param name="IsEnabled">
/// Master switch. When false every other field is ignored and
/// <see cref="BusinessDayRule.Resolve"/> degrades to <see cref="BusinessClock.ToBusinessDate"/>.
/// </param>
/// <param name="CutoffTime">
/// The business day's local boundary. An instant at or after this time is
/// post-cutoff, an instant before it is pre-cutoff; <see cref="ShiftRule"/>
/// decides the day each one is attributed to.
/// </param>
/// <param name="ShiftRule">How the post-cutoff instant is attributed.</param>
public sealed record BusinessDayConfig(
    bool IsEnabled,
    TimeOnly CutoffTime,
    BusinessDayShiftRule ShiftRule)
{
    /// <summary>Persisted code for <see cref="BusinessDayShiftRule.NextDay"/>.</summary>
    public const string NextDayCode = "NEXT_DAY";

    /// <summary>Persisted code for <see cref="BusinessDayShiftRule.SameDay"/>.</summary>
    public const string SameDayCode = "SAME_DAY";

    /// <summary>
    /// Parses the persisted shift-rule code back into the enum; null for an
    /// unrecognized code.
    /// </summary>
    public static BusinessDayShiftRule? ParseShiftRule(string code) => code switch
    {
        NextDayCode => BusinessDayShiftRule.NextDay,
        SameDayCode => BusinessDayShiftRule.SameDay,
        _ => null
    };

    /// <summary>
    /// Maps the shift-rule enum to its persisted code (the inverse of
    /// <see cref="ParseShiftRule"/>).
    /// </summary>
    public static string ToCode(BusinessDayShiftRule rule) =>
        rule == BusinessDayShiftRule.SameDay ? SameDayCode : NextDayCode;
}
