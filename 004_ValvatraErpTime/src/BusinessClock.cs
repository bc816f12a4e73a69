namespace Valvatra.Erp.Time;

/// <summary>
/// Canonical clock for the ERP. The only place business dates are derived
/// from. See <c>docs/dev/business-clock.md</c>.
/// </summary>
public static class BusinessClock
{
    /// <summary>
    /// Ecuador standard time offset, in hours, relative to UTC.
    /// </summary>
    public const int UtcOffsetHours = -5;

    /// <summary>
    /// The business date for the current instant: <c>Now()</c> truncated to its
    /// date component in business time.
    /// </summary>
    public static DateOnly Today() => ToBusinessDate(DateTime.UtcNow);

    /// <summary>
    /// The full instant in business time. Byte-identical to
    /// <c>DateTime.Now</c> on a server whose local zone is UTC-5.
    /// </summary>
    public static DateTime Now() => ToLocal(DateTime.UtcNow);

    /// <summary>
    /// The business date (calendar day) of a persisted UTC instant. The only
    /// to-business-date operation for persisted timestamps: a UTC instant such
    /// as <c>o.created_date</c> sits on a UTC day boundary until shifted, so
    /// conversion is shift-then-truncate, never a plain date projection.
    /// </summary>
    public static DateOnly ToBusinessDate(DateTime utcInstant) =>
        DateOnly.FromDateTime(ToLocal(utcInstant));

    /// <summary>
    /// Converts a UTC instant to an Ecuador-local <see cref="DateTime"/> with
    /// <c>DateTimeKind.Unspecified</c>, matching <c>DateTime.Now</c>. The input
    /// is stamped <c>DateTimeKind.Utc</c> regardless of the kind it carries, so
    /// toggling the host zone to UTC can never skip the shift.
    /// </summary>
    public static DateTime ToLocal(DateTime utcInstant)
    {
        // SpecifyKind only relabels the kind and never moves the ticks, so a Local or Unspecified
        // value is read as UTC as it stands. ConvertTimeFromUtc would throw on a Local-kind input
        // without this step.
        var markedUtc = DateTime.SpecifyKind(utcInstant, DateTimeKind.Utc);
        // Ecuador has no DST, so this is a plain minus five hours. Example: 2024-03-10 03:30 UTC
        // becomes 2024-03-09 22:30 local, which lands on the previous day.
        return TimeZoneInfo.ConvertTimeFromUtc(markedUtc, EcuadorTimeZone);
    }

    /// <summary>
    /// Converts a <see cref="DateTimeOffset"/> directly. Testable seam for unit
    /// tests; never re-marks the offset's <c>DateTime.Kind</c>.
    /// </summary>
    public static DateTime ToLocal(DateTimeOffset instant) =>
        TimeZoneInfo.ConvertTime(instant, EcuadorTimeZone).DateTime;

    // Prefer the IANA id (real .NET 10 hosts); fall back to the Windows id, then
    // a fixed custom zone, so resolution never fails on Linux.
    private static readonly TimeZoneInfo EcuadorTimeZone = ResolveEcuadorTimeZone();

    /// <summary>
    /// Runs once, from the static field initializer, so every later call reuses the same zone. Ids
    /// are tried in array order and the first that resolves wins.
    /// </summary>
    private static TimeZoneInfo ResolveEcuadorTimeZone()
    {
        // Order matters because the IANA id is tried first and the Windows id serves as its
        // fallback. Adding an id here needs no other change.
        foreach (var id in new[] { "America/Guayaquil", "SA Pacific Standard Time" })
        {
            // Only the not-found and invalid-zone exceptions are caught. Any other exception from
            // the lookup escapes and fails type initialization.
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (TimeZoneNotFoundException)
            {
                // Try the next known id.
            }
            catch (InvalidTimeZoneException)
            {
                // Tzdata missing/corrupt for this id on this host — try the next.
            }
        }

        // No known Ecuador zone id is available on this host: synthesize a
        // fixed UTC-5 zone so resolution never throws and BusinessClock stays
        // usable. (Ecuador observes no DST, so a fixed offset is faithful.)
        return TimeZoneInfo.CreateCustomTimeZone(
            "Ecuador-UTC-5", TimeSpan.FromHours(UtcOffsetHours), "Ecuador (UTC-5)", "Ecuador (UTC-5)");
    }
}
