using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor;

/// <summary>
/// Transporte real por TCP al servicio del PinPad: una conexión por operación, se escribe la
/// trama completa y se lee la respuesta por su cabecera (4 HEXA con el largo de lo que sigue;
/// nada marca el final de la trama). ASCII en ambos sentidos. Una conexión que no abre en
/// <c>ConnectTimeoutMs</c> o se cae es un error ("20"); una respuesta que no llega en
/// <c>ResponseTimeoutMs</c> es un timeout ("TO").
/// </summary>
public sealed class PriroNorTcpTransport(PaymentTerminalOptions.PriroNorOptions options) : IPriroNorTransport
{
    public async Task<string> ExchangeAsync(string frame, CancellationToken cancellationToken)
    {
        using var client = new TcpClient();
        using (var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            connect.CancelAfter(options.ConnectTimeoutMs);
            try
            {
                await client.ConnectAsync(options.Host, options.Port, connect.Token);
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                throw new PriroNorTransportException($"No se pudo conectar con el PinPad en {options.Host}:{options.Port}.", isTimeout: false, ex);
            }
        }

        using var response = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        response.CancelAfter(options.ResponseTimeoutMs);
        var stream = client.GetStream();
        try
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes(frame), response.Token);
            var header = await ReadAsync(stream, PriroNorProtocol.HeaderLength, response.Token);
            if (!int.TryParse(header, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var length))
            {
                throw new PriroNorTransportException($"Cabecera de respuesta inválida: '{header}'.", isTimeout: false);
            }

            return header + await ReadAsync(stream, length, response.Token);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new PriroNorTransportException("El PinPad no respondió a tiempo.", isTimeout: true, ex);
        }
        catch (IOException ex)
        {
            throw new PriroNorTransportException("Se perdió la conexión con el PinPad.", isTimeout: false, ex);
        }
    }

    private static async Task<string> ReadAsync(NetworkStream stream, int count, CancellationToken cancellationToken)
    {
        var buffer = new byte[count];
        var read = 0;
        while (read < count)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read, count - read), cancellationToken);
            if (n == 0)
            {
                throw new PriroNorTransportException("El PinPad cerró la conexión sin completar la respuesta.", isTimeout: false);
            }

            read += n;
        }

        return Encoding.ASCII.GetString(buffer);
    }
}
