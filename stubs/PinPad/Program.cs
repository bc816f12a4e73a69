// PinPad stand-in (stubs/PinPad): stands in for the card terminal that GardeLix (008) talks to over TCP.
// Usage: PinPad --port N --settings FILE   (FILE: JSON {"fixedData":"16 hex","rightKey":"16 hex"},
// the security material; written by the start/test script, never kept in code).
// One request per connection: HHHH (hex length) + body; one reply written at once, then the client closes.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Valvatra.Stubs.PinPad;

int port = 0;
string? settingsPath = null;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--settings") settingsPath = args[i + 1];
}
if (port <= 0 || settingsPath is null)
{
    Console.Error.WriteLine("uso: PinPad --port N --settings archivo.json");
    return 2;
}

var settings = JsonSerializer.Deserialize<PinPadSettings>(File.ReadAllText(settingsPath),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
var g7 = new G7Terminal(new SecurityBlock(settings.FixedData, settings.RightKey), settings.CardNumber);
var positional = new PositionalTerminal(settings.FixedData, settings.RightKey, settings.CardNumber);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"PinPad stand-in escuchando en 127.0.0.1:{port}");

while (true)
{
    var accepted = await listener.AcceptTcpClientAsync();
    // Each connection on its own task: GardeLix keeps its first connection open and idle, which must
    // not hold up the requests that follow on new connections.
    _ = Task.Run(() =>
    {
        using var client = accepted;
        client.ReceiveTimeout = 5000;
        try
        {
            var stream = client.GetStream();
            // GardeLix opens a connection at configure time and may close it without data.
            var prefix = ReadExactly(stream, 4);
            if (prefix is null) return;
            var body = ReadExactly(stream, Convert.ToInt32(Encoding.ASCII.GetString(prefix), 16));
            if (body is null || body.Length == 0) return;

            // The byte after HHHH tells the protocols apart: STX is GardeLix's 1.7.1 (G7) frame.
            // 'P'/'L' (MTIP PP/PC/LT) is the agent's own positional driver (PositionalTerminal.cs).
            byte[]? reply = body[0] switch
            {
                0x02 => g7.Answer(body),
                (byte)'P' or (byte)'L' => positional.Answer(body),
                _ => null,
            };
            if (reply is null)
            {
                Console.Error.WriteLine("Solicitud rechazada (sin respuesta).");
                return;
            }
            stream.Write(reply);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Conexión descartada: " + ex.Message);
        }
    });
}

static byte[]? ReadExactly(NetworkStream stream, int count)
{
    var buffer = new byte[count];
    var read = 0;
    while (read < count)
    {
        var n = stream.Read(buffer, read, count - read);
        if (n == 0) return null;
        read += n;
    }
    return buffer;
}

internal sealed record PinPadSettings(string FixedData, string RightKey, string? CardNumber);
