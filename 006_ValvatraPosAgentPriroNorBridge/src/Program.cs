using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Valvatra.Pos.Agent.PriroNorBridge;
using Valvatra.Pos.Agent.PriroNorBridge.Component;
using Valvatra.Pos.Agent.PriroNorBridge.Operations;
using Valvatra.Pos.Agent.PriroNorBridge.Rpc;

// Bridge que habla con el PinPad Prironor.
//
// Es un proceso aparte: el agente lo arranca con sus argumentos, le habla por JSON-RPC sobre
// stdin/stdout y trata stderr como diario.
internal class Program
{
    // Entrada: espera a que termine la ejecución asíncrona y devuelve su código de salida.
    private static int Main(string[] args) => MainAsync(args).GetAwaiter().GetResult();

    private static async Task<int> MainAsync(string[] args)
    {
        // El JSON-RPC viaja por stdout y por stdin; nada más puede tocar esos canales. Si un
        // aviso cayera por stdout, envenenaría el parseo del otro lado. Todo lo que no sea el
        // protocolo va por stderr.
        var protocolOutput = Console.OpenStandardOutput();
        // Both raw streams are taken before Console.Out is redirected; the protocol writes to them
        // directly, never through Console.
        var protocolInput = Console.OpenStandardInput();
        // Lo que se escribe a stderr enmascara los números de tarjeta al pasar.
        var diagnostics = new MaskingLineWriter(
            new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });
        // Console.Out is pointed at the masking stderr writer too, so a stray Console.WriteLine
        // lands in the diary instead of corrupting the protocol stream opened just above.
        Console.SetError(diagnostics);
        Console.SetOut(diagnostics);

        BridgeOptions options;
        try
        {
            options = BridgeOptions.Parse(args);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            Console.Error.WriteLine($"[bridge] argumentos inválidos: {ex.Message}");
            // Exit codes: 2 for bad arguments, 3 when the simulation guard refuses, 0 after a
            // normal end of the RPC loop.
            return 2;
        }

        // Guarda también en el bridge: aun si lo arrancaran a mano, el simulado en un entorno
        // productivo no funciona.
        var guardError = SimulationGuard.Check(options);
        if (guardError != null)
        {
            Console.Error.WriteLine($"[bridge] {guardError}");
            return 3;
        }

        // Una falla que escapara a todo lo demás no se traga en silencio: se avisa por stderr.
        // Va enmascarado: el texto de una excepción puede traer un número de tarjeta.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Console.Error.WriteLine(CardMasking.MaskFrame("[bridge] error no controlado: " + e.ExceptionObject));

        // El componente COM exige un hilo STA. Se crea antes del bombeo JSON-RPC y se libera
        // al cerrar.
        var sta = new StaWorker();

        try
        {
            // RealOperations verifies and loads the component in its constructor, so a load
            // failure does not stop startup; it is reported later through health and the
            // operations.
            IBridgeOperations operations = options.Simulate
                ? new SimulatedOperations(options)
                : new RealOperations(sta, options);

            // Aviso de arranque por el diario, una vez creadas las operaciones.
            Console.WriteLine(
                $"[bridge] listo — terminal {options.Terminal}, modo {(options.Simulate ? "simulado" : "real")}.");
            await new BridgeServer(operations).RunAsync(protocolInput, protocolOutput);
            return 0;
        }
        finally
        {
            // Disposed only after RunAsync returns, so no operation can still be queued on the STA
            // thread.
            sta.Dispose();
        }
    }
}
