// Examples console: dotnet run --project examples/Valvatra.Examples -- <command> <input.json> <outdir>
// (the 002 and 005 commands print their result and take no outdir)
using Valvatra.Examples;

// The two-argument commands are matched before the usage check, since they take no output folder.
if (args.Length == 2 && EInvoiceExamples.Commands.Contains(args[0]))
    return await EInvoiceExamples.RunAsync(args[0], args[1]);
if (args.Length == 2 && args[0] == PromotionsExamples.Command)
    return await PromotionsExamples.RunAsync(args[1]);

if (args.Length < 3)
{
    Console.Error.WriteLine("uso: <comando> <entrada.json> <carpeta-salida>");
    Console.Error.WriteLine("comandos 001: " + string.Join(", ", SalesReportsExamples.Commands) + ", service");
    Console.Error.WriteLine("uso: <comando> <entrada>  (002: " + string.Join(", ", EInvoiceExamples.Commands) +
                            "; 005: " + PromotionsExamples.Command + ")");
    return 2;
}

string command = args[0], input = args[1], outDir = args[2];
// The output folder is created before the command is matched, even for an unknown command.
Directory.CreateDirectory(outDir);

switch (command)
{
    // "service" is matched before the render commands.
    case "service":
        await SalesReportsExamples.RunServiceAsync(input, outDir);
        break;
    // Any other listed 001 command renders into the output folder.
    case var c when SalesReportsExamples.Commands.Contains(c):
        SalesReportsExamples.Render(c, input, outDir);
        break;
    default:
        Console.Error.WriteLine($"comando desconocido: {command}");
        return 2;
}

return 0;
