/*
 * Drives the bridge executable as a child process over its JSON call interface and checks health,
 * charge, void and batch close answers from the fixture's PinPad listener. The error tests check
 * the codes returned for unbalanced amounts, a wrong component hash and an unreachable port.
 * ChargeThrough puts a loopback listener of the test's own in front of the bridge, so a test can
 * split or forge the PinPad's reply bytes. Every bridge comes from the shared BridgeFixture and is
 * disposed at the end of its test.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Valvatra.Pos.Agent.PriroNorBridge.Tests;

// The bridge exe run under mono, in real mode against the PinPad stand-in (Xvfb for GardeLix's form).
public class BridgeProcessTests(BridgeFixture fx) : IClassFixture<BridgeFixture>
{
    /// <summary>
    /// On an answer without "result", the whole answer becomes the failure message, so an error
    /// reply shows its code instead of a missing-key exception. Booleans print as "True" or
    /// "False".
    /// </summary>
    private static string S(JsonElement e, string name) =>
        (e.TryGetProperty("result", out var r) ? r : throw new Xunit.Sdk.XunitException(e.ToString())).GetProperty(name).ToString();

    [Fact]
    public void Health_ReportsRealModeWithGardeLixLoaded()
    {
        using var bridge = fx.Real();
        // Health answers only under "result", so GetProperty is used directly here instead of S.
        var result = bridge.Call("health").GetProperty("result");
        Assert.Equal("real", result.GetProperty("mode").GetString());
        Assert.True(result.GetProperty("componentLoaded").GetBoolean());
    }

    [Fact]
    public void Charge_ApprovedByPinPad_ReturnsMaskedCardNumbersAndFrames()
    {
        using var bridge = fx.Real();
        // The amounts add up: 100 + 0 + 12 = 112, which the refused-amounts test below breaks by
        // asking for 115.
        var answer = bridge.Call("charge", Bridge.Amount(100m, 0m, 12m, 112m));
        Assert.Equal(("00", "True"), (S(answer, "resultCode"), S(answer, "approved")));
        Assert.Equal("XXXXXXXXXXXX1111", S(answer, "maskedPan"));
        Assert.Matches("^[0-9]{6}$", S(answer, "authorization"));
        Assert.Matches("^[0-9]{6}$", S(answer, "reference"));
        Assert.Matches("^[0-9]{6}$", S(answer, "batch"));
        Assert.Equal("112", S(answer, "total"));
        // The base amount of 100 travels as the five characters "10000", so its length bytes are
        // 0x00 0x05. GardeLixFrameTests checks the same field.
        Assert.Contains("\u001C43\u0000\u000510000", S(answer, "sentFrame"));
        Assert.StartsWith("\u0002", S(answer, "receivedFrame"));
    }

    // A charge through the bridge pointed at a listener of the test's own; serve handles each connection.
    private JsonElement ChargeThrough(Func<TcpClient, Task> serve)
    {
        // Port 0 lets the system choose a free port, which is read back from LocalEndpoint and
        // given to the bridge.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The accept loop never exits by itself. Each connection is served on its own task, and
        // the loop only stops when listener.Stop makes the pending accept fail.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => serve(client));
            }
        });
        using var bridge = fx.Real(((IPEndPoint)listener.LocalEndpoint).Port);
        var answer = bridge.Call("charge", Bridge.Amount(100m, 0m, 12m, 112m));
        listener.Stop();
        return answer;
    }

    [Fact]
    public void Charge_ReplyInTwoSegments_IsReadWhole()
    {
        // A relay before the stand-in sends each reply in two writes, 300 ms apart.
        var answer = ChargeThrough(async client =>
        {
            var pinPad = new TcpClient("127.0.0.1", fx.PinPadPort);
            // The request is copied through to the PinPad unchanged. Only the reply direction is
            // split.
            _ = client.GetStream().CopyToAsync(pinPad.GetStream());
            var buffer = new byte[8192];
            for (int n; (n = await pinPad.GetStream().ReadAsync(buffer)) > 0;)
            {
                // For a 25-byte read this writes 10 bytes, waits 300 ms, then writes the other 15.
                // A read of 10 bytes or fewer leaves an empty second write.
                await client.GetStream().WriteAsync(buffer.AsMemory(0, Math.Min(n, 10)));
                await Task.Delay(300);
                await client.GetStream().WriteAsync(buffer.AsMemory(Math.Min(n, 10), n - Math.Min(n, 10)));
            }
            client.Close();
        });
        Assert.Equal(("00", "True"), (S(answer, "resultCode"), S(answer, "approved")));
    }

    [Fact]
    public void Charge_ReplyOf185DataBytes_IsApproved()
    {
        // A PinPad that answers each request with one approval whose BCD length is 0x01 0x85.
        var reply = Encoding.Latin1.GetBytes(GardeLixFrameTests.Response(("70", "PEREZ GARCIA/JUAN CARLOS"), ("71", "000123"),
            ("73", "000045"), ("76", "4111111111111111"), ("77", "000002"), ("80", "1231"), ("82", "00"), ("83", "0040000000000011200"),
            ("84", "CR"), ("85", "000000001200"), ("86", "0203"), ("88", "CREDITO")));
        // The data length is written in BCD, so 185 becomes the two bytes 0x01 0x85. Reading them
        // as plain binary would give a different length.
        Assert.Equal((0x01, 0x85), (reply[1], reply[2]));
        var answer = ChargeThrough(async client =>
        {
            var stream = client.GetStream();
            var buffer = new byte[8192];
            // One request is read and answered with the fixed reply. The stream is then drained
            // until the bridge closes it, so the connection stays open while the reply is read.
            if (await stream.ReadAsync(buffer) > 0) await stream.WriteAsync(reply);
            while (await stream.ReadAsync(buffer) > 0) { }
        });
        Assert.Equal(("00", "000123"), (S(answer, "resultCode"), S(answer, "authorization")));
    }

    [Fact]
    public void Charge_DeclinedByPinPadRule()
    {
        using var bridge = fx.Real();
        // 10 + 0.31 + 1.20 = 11.51 balances, so the refusal with 51 comes from the PinPad, not
        // from the bridge's own amount check.
        var answer = bridge.Call("charge", Bridge.Amount(10m, 0.31m, 1.20m, 11.51m));
        Assert.Equal(("51", "False"), (S(answer, "resultCode"), S(answer, "approved")));
    }

    [Fact]
    public void Void_OfChargedReference_IsApproved()
    {
        using var bridge = fx.Real();
        // The void reuses the reference the charge returned, and the answer must echo it back.
        var reference = S(bridge.Call("charge", Bridge.Amount(20m, 0m, 2.40m, 22.40m)), "reference");
        var answer = bridge.Call("void", new { reference });
        Assert.Equal(("00", reference), (S(answer, "resultCode"), S(answer, "reference")));
    }

    [Fact]
    public void BatchClose_ReturnsTheClosedLot()
    {
        using var bridge = fx.Real();
        var answer = bridge.Call("batchClose");
        Assert.Equal("00", S(answer, "resultCode"));
        Assert.Matches("^[0-9]{6}$", S(answer, "batch"));
    }

    /// <summary>
    /// Error answers carry a numeric code under error.code; these tests compare only that code.
    /// </summary>
    private static int Code(JsonElement answer) => answer.GetProperty("error").GetProperty("code").GetInt32();

    [Fact]
    public void Charge_AmountsThatDoNotAddUp_AreRefused()
    {
        using var bridge = fx.Real();
        // -32602 is the JSON-RPC invalid-params code.
        Assert.Equal(-32602, Code(bridge.Call("charge", Bridge.Amount(100m, 0m, 12m, 115m))));
    }

    [Fact]
    public void WrongSha256_RefusesTheComponent()
    {
        // The bridge is started with a hash that does not match the component.
        using var bridge = fx.Real(sha: new string('0', 64));
        Assert.Equal(-32004, Code(bridge.Call("charge", Bridge.Amount(100m, 0m, 12m, 112m))));
    }

    [Fact]
    public void PinPadNotListening_ReportsNotSent()
    {
        // FreePort yields a port nothing listens on, so the PinPad connection cannot be made.
        using var bridge = fx.Real(port: BridgeFixture.FreePort());
        Assert.Equal(-32001, Code(bridge.Call("charge", Bridge.Amount(100m, 0m, 12m, 112m))));
    }

    [Fact]
    public void Simulate_InProduction_ExitsWith3()
    {
        using var bridge = new Bridge(BridgeFixture.Start("mono", "Valvatra.Pos.Agent.PriroNorBridge.exe --simulate --environment Production", fx.Dir));
        // Thirty seconds is allowed for the process to refuse the simulate switch in Production
        // and exit with code 3.
        Assert.True(bridge.Process.WaitForExit(30000));
        Assert.Equal(3, bridge.Process.ExitCode);
    }
}
