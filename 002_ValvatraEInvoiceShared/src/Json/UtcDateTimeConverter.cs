namespace Valvatra.EInvoice.Shared.Json;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Serializes a <see cref="DateTime"/> to JSON as an explicit <c>"Z"</c> UTC ISO 8601
/// string (contract B-02: UTC end-to-end). A Kind-less value is stamped Utc and a Local
/// value converted, so the wire is never an ambiguous offset-less instant. Reading goes
/// through <c>GetDateTime()</c>, which resolves a <c>Z</c>/offset instant to Utc.
/// </summary>
public sealed class UtcDateTimeConverter : JsonConverter<DateTime>
{
    /// <summary>
    /// Read does not call ToUtc. An offset-less string comes back with Kind Unspecified.
    /// </summary>
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => FromWire(reader.GetDateTime());

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        => writer.WriteStringValue(ToUtc(value));

    /// <summary>An offset instant, which GetDateTime returns as Local, is brought back to Utc.</summary>
    internal static DateTime FromWire(DateTime value)
        => value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;

    /// <summary>
    /// Unspecified is relabelled, not shifted: 10:00 Unspecified is written as 10:00Z. Local is
    /// converted, so 10:00 Local at UTC-5 becomes 15:00Z.
    /// </summary>
    internal static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };
}

/// <summary>Nullable counterpart of <see cref="UtcDateTimeConverter"/> (B-02).</summary>
public sealed class NullableUtcDateTimeConverter : JsonConverter<DateTime?>
{
    /// <summary>
    /// A null token must be handled before GetDateTime, which throws on a null token.
    /// </summary>
    public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType == JsonTokenType.Null ? null : UtcDateTimeConverter.FromWire(reader.GetDateTime());

    public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStringValue(UtcDateTimeConverter.ToUtc(value.Value));
    }
}
