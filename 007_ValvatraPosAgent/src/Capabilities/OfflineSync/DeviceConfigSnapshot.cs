using System.Text;
using System.Text.Json;

namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

/// <summary>
/// Interpretación compartida del documento <c>device-config</c>.
/// </summary>
public static class DeviceConfigSnapshot
{
    /// <summary>
    /// ¿La caja conserva custodia fiscal en modo offline?
    ///
    /// <para><c>true</c> = offline-capable, <c>false</c> = online-only,
    /// <c>null</c> = el documento no declara la política o no se pudo leer. El
    /// llamador decide qué hacer con <c>null</c>.</para>
    /// </summary>
    public static bool? IsOfflineCapable(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // operatingMode wins over allowsOfflineOperation; any string other than "online-only"
            // counts as offline-capable.
            if (root.TryGetProperty("operatingMode", out var mode) && mode.ValueKind == JsonValueKind.String)
            {
                // E.g. "ONLINE-ONLY" gives false, while "hybrid" or "" give true.
                return !string.Equals(mode.GetString(), "online-only", StringComparison.OrdinalIgnoreCase);
            }

            // The legacy flag is used only when operatingMode is absent or not a string.
            if (root.TryGetProperty("allowsOfflineOperation", out var flag)
                && flag.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                return flag.GetBoolean();
            }

            return null;
        }
        catch (JsonException)
        {
            // Snapshot corrupto: que lo declare el llamador, no acá.
            return null;
        }
    }

    /// <summary>
    /// Forma para detectar cambios reales: el documento sin <c>serverTime</c>,
    /// que el servidor renueva en cada respuesta. Si la raíz no es un objeto o
    /// el JSON no se puede leer, se devuelve el texto tal cual.
    /// </summary>
    /// <remarks>
    /// Solo se usa para comparar; lo que se custodia y se publica es el texto
    /// recibido.
    /// </remarks>
    public static string? Fingerprint(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            // A non-object root is compared as raw text, so whitespace differences in it count as
            // changes.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return json;
            }

            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    // serverTime is dropped in any letter case; the remaining properties keep
                    // their order, so reordering counts as a change.
                    if (string.Equals(property.Name, "serverTime", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // WriteTo re-serializes each value compactly, so whitespace-only differences
                    // do not count as changes.
                    property.WriteTo(writer);
                }
                writer.WriteEndObject();
            }

            return Encoding.UTF8.GetString(stream.ToArray());
        }
        catch (JsonException)
        {
            // Snapshot corrupto: que lo declare quien lo lee, no acá.
            return json;
        }
    }
}
