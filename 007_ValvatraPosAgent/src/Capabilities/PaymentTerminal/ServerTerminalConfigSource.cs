/*
 * Turns the shared device configuration text held by the catalog store into a snapshot of remote
 * card terminals. GetSnapshot parses the JSON, walks paymentTerminal.devices, and builds one
 * ServerTerminalConfig per usable entry, filling the link options from the entry and its security
 * object through the Str and Num helpers. The snapshot carries a SHA-256 fingerprint of the raw
 * text, which lets two reads be compared for change. Unusable input of any shape collapses to the
 * Empty snapshot instead of throwing.
 */
using Microsoft.Extensions.Configuration;
using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Lee la configuración compartida de terminales. Nunca lanza por config ausente o corrupta:
/// la ausencia es un estado esperado mientras el primer ciclo no termina, y las entradas
/// incompletas se ignoran individualmente para no degradar operaciones correctas.
/// </summary>
public sealed class ServerTerminalConfigSource : IServerTerminalConfigSource
{
    private readonly ICatalogStore _store;

    public ServerTerminalConfigSource(ICatalogStore store)
    {
        _store = store;
    }

    public ServerTerminalSnapshot GetSnapshot()
    {
        var raw = _store.GetDeviceConfig();
        // No stored text means there is no shared config yet. Empty has an empty fingerprint,
        // while a parsed document with zero devices gets the hash of its text, so the two cases
        // stay distinct.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return ServerTerminalSnapshot.Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(raw);
            // Any other root shape, such as an array or a paymentTerminal that is a string, is
            // treated like absent config rather than as an error.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("paymentTerminal", out var payment)
                || payment.ValueKind != JsonValueKind.Object)
            {
                return ServerTerminalSnapshot.Empty;
            }

            if (!payment.TryGetProperty("devices", out var devices)
                || devices.ValueKind != JsonValueKind.Array)
            {
                return ServerTerminalSnapshot.Empty;
            }

            var terminals = new List<ServerTerminalConfig>();
            foreach (var device in devices.EnumerateArray())
            {
                if (device.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var mid = Str(device, "mid");
                var tid = Str(device, "tid");
                // A bad entry is skipped, not fatal. A mid given as a number reads as empty
                // through Str, so {"mid": 123} drops that terminal while the other entries are
                // kept.
                if (string.IsNullOrEmpty(mid) || string.IsNullOrEmpty(tid))
                {
                    continue;
                }

                // If security is absent or not an object, all three keys stay empty, so
                // PriroNor.IsConfigured is false for that terminal.
                var security = device.TryGetProperty("security", out var securityElement)
                               && securityElement.ValueKind == JsonValueKind.Object
                    ? (JsonElement?)securityElement
                    : null;

                terminals.Add(new ServerTerminalConfig(
                    Mid: mid,
                    Tid: tid,
                    Adapter: Str(device, "adapter"),
                    PriroNor: new PaymentTerminalOptions.PriroNorOptions
                    {
                        Version = Str(device, "adapterVersion"),
                        Host = Str(device, "host"),
                        Port = Num(device, "port") ?? 9999,
                        ConnectTimeoutMs = Num(device, "connectTimeoutMs") ?? 5000,
                        ResponseTimeoutMs = Num(device, "responseTimeoutMs") ?? 120000,
                        Driver = Str(device, "driver"),
                        Cid = Str(device, "cid"),
                        SecurityKeyLeft = security == null ? string.Empty : Str(security.Value, "keyLeft"),
                        SecurityKeyRight = security == null ? string.Empty : Str(security.Value, "keyRight"),
                        ComponentKey = security == null ? string.Empty : Str(security.Value, "componentKey"),
                    }));
            }

            // The fingerprint hashes the exact raw text, so even a whitespace-only change yields a
            // new value.
            return new ServerTerminalSnapshot(Fingerprint(raw), terminals);
        }
        catch (JsonException)
        {
            // Malformed text fails inside Parse, before any entry is read, and yields Empty.
            return ServerTerminalSnapshot.Empty;
        }
    }

    /// <summary>
    /// Missing properties, JSON nulls and non-string values all read as an empty string, never
    /// null.
    /// </summary>
    private static string Str(JsonElement element, string name)
        => element.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : string.Empty;

    /// <summary>
    /// Only a JSON number that fits in Int32 and is above zero counts. "port": 0, "port": "9000"
    /// and 3000000000 all return null, so the caller's default (9999 for port) applies.
    /// </summary>
    private static int? Num(JsonElement element, string name)
        => element.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.Number
           && value.TryGetInt32(out var number)
           && number > 0
            ? number
            : null;

    private static string Fingerprint(string raw)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(hash);
    }
}
