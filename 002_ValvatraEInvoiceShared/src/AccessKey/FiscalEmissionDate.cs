/*
 * Converts between UTC instants, Ecuador wall-clock time and the eight-character ddMMyyyy date
 * segment at the start of an access key. ForUtcInstant chains ToEcuadorTime, ToEcuadorDate and
 * ForFiscalDate. FromAccessKey parses the segment back, and FromEcuadorTime reverses the time
 * shift.
 */
using System.Globalization;

namespace Valvatra.EInvoice.Shared.AccessKey;

/// <summary>
/// Emission-date segment of the access key (<c>ddMMyyyy</c>), taken from the
/// fiscal date in Ecuador's local time (UTC-5).
/// </summary>
public static class FiscalEmissionDate
{
    private const int SegmentLength = 8;
    private const string SegmentFormat = "ddMMyyyy";

    /// <summary>
    /// The offset is fixed and has no daylight rule, so an instant at 03:00 UTC falls on the
    /// previous fiscal day.
    /// </summary>
    private static readonly TimeSpan EcuadorOffset = TimeSpan.FromHours(-5);

    public static string ForUtcInstant(DateTime emissionInstantUtc)
        => ForFiscalDate(ToEcuadorDate(emissionInstantUtc));

    public static string ForFiscalDate(DateOnly fiscalDate)
        => fiscalDate.ToString(SegmentFormat, CultureInfo.InvariantCulture);

    public static DateOnly? FromAccessKey(string? accessKey)
    {
        // Only the first eight characters are needed and parsed; an impossible day or month makes
        // TryParseExact fail, which yields null.
        if (accessKey is null || accessKey.Length < SegmentLength)
        {
            return null;
        }

        if (!DateOnly.TryParseExact(
                accessKey[..SegmentLength],
                SegmentFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var date))
        {
            return null;
        }

        return date;
    }

    public static DateOnly ToEcuadorDate(DateTime emissionInstantUtc)
        => DateOnly.FromDateTime(ToEcuadorTime(emissionInstantUtc));

    public static DateTime ToEcuadorTime(DateTime instantUtc)
        => DateTime.SpecifyKind(
            DateTime.SpecifyKind(instantUtc, DateTimeKind.Utc) + EcuadorOffset,
            DateTimeKind.Unspecified);

    public static DateTime FromEcuadorTime(DateTime ecuadorWallTime)
        => new DateTimeOffset(DateTime.SpecifyKind(ecuadorWallTime, DateTimeKind.Unspecified), EcuadorOffset).UtcDateTime;
}
