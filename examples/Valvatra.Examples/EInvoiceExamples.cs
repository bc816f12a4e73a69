using System.Text.Json;
using Valvatra.EInvoice.Shared.AccessKey;
using Valvatra.EInvoice.Shared.AdditionalInfo;

namespace Valvatra.Examples;

/// <summary>
/// 002 examples. "access-key" builds a key with AccessKeyService from a header and the companies'
/// config in the input file, then reads it back; "access-key-check" reads keys (one a line) and
/// reports each as valid with its parts or as invalid; "additional-info" resolves the header and
/// line fields of a JSON or XML payload.
/// </summary>
internal static class EInvoiceExamples
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static readonly string[] Commands = ["access-key", "access-key-check", "additional-info"];

    public static async Task<int> RunAsync(string command, string input) => command switch
    {
        "access-key" => await GenerateAsync(input),
        "access-key-check" => Check(File.ReadAllLines(input).Where(l => l.Trim().Length > 0).Select(l => l.Trim())),
        _ => ResolveAdditionalInfo(input)
    };

    /// <summary>
    /// Input: <c>{companyId, emittedAtUtc?, header:{fechaEmision?, codDoc, establecimiento, puntoEmision,
    /// secuencial}, companies:{"1":{ruc, ambiente, codigoNumerico, tipoEmision}}}</c>. Without fechaEmision
    /// the date segment comes from emittedAtUtc in Ecuador time.
    /// </summary>
    private static async Task<int> GenerateAsync(string input)
    {
        var root = JsonDocument.Parse(File.ReadAllText(input)).RootElement;
        int companyId = root.GetProperty("companyId").GetInt32();
        var header = root.GetProperty("header").Deserialize<AccessKeyHeader>(Json)!;
        if (header.FechaEmision is null)
            header = header with { FechaEmision = FiscalEmissionDate.ForUtcInstant(root.GetProperty("emittedAtUtc").GetDateTime()) };

        var configSource = new FileAccessKeyConfigSource(input);
        var key = await new AccessKeyService(configSource, new AccessKeyComputer()).GenerateAsync(companyId, header);

        Console.WriteLine($"clave de acceso: {key} ({key.Length} dígitos)");
        var match = AccessKeyLayout.MatchesDocument(key, header, await configSource.ResolveAsync(companyId));
        Console.WriteLine($"coincide con el documento: {(match.IsMatch ? "sí" : match.Mismatch.ToString())}");
        return Check([key]);
    }

    private static int Check(IEnumerable<string> keys)
    {
        int invalid = 0;
        foreach (var key in keys)
        {
            if (!AccessKeyLayout.IsStructurallyValid(key))
            {
                invalid++;
                var reason = AccessKeyLayout.IsWellFormed(key) ? "dígito verificador incorrecto" : "no son 49 dígitos";
                Console.WriteLine($"{key}: clave inválida ({reason})");
                continue;
            }

            Console.WriteLine($"{key}: válida");
            Console.WriteLine($"  fecha de emisión: {FiscalEmissionDate.FromAccessKey(key):yyyy-MM-dd}");
            Console.WriteLine($"  RUC: {AccessKeyLayout.IssuerRuc(key)}");
            Console.WriteLine($"  número: {AccessKeyLayout.DocumentNumber(key)} (establecimiento {AccessKeyLayout.Establishment(key)}, " +
                              $"punto {AccessKeyLayout.EmissionPoint(key)}, secuencial {AccessKeyLayout.Sequential(key)})");
            Console.WriteLine($"  dígito verificador: {key[^1]}");
        }

        return invalid == 0 ? 0 : 1;
    }

    /// <summary>
    /// Input: <c>{documentTypeCode, sourceFormat, payloadFile, lines:[sku…], products:[…], definitions:[…]}</c>;
    /// payloadFile is relative to the input file. Prints the selected definitions, then the resolved fields.
    /// </summary>
    private static int ResolveAdditionalInfo(string input)
    {
        var doc = JsonSerializer.Deserialize<AdditionalInfoInput>(File.ReadAllText(input), Json)!;
        var payload = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(input))!, doc.PayloadFile));

        var selected = AdditionalFieldSelection.Select(doc.Definitions, doc.DocumentTypeCode,
            AdditionalFieldSelection.MapConfigFormat(doc.SourceFormat));
        Console.WriteLine($"formato {AdditionalFieldSelection.MapConfigFormat(doc.SourceFormat)}: " +
                          $"cabecera [{string.Join(", ", AdditionalFieldSelection.HeaderFields(selected).Select(d => d.FieldName))}], " +
                          $"línea [{string.Join(", ", AdditionalFieldSelection.LineFields(selected).Select(d => d.FieldName))}]");

        var info = AdditionalFieldResolver.Resolve(selected, doc.SourceFormat, payload,
            AdditionalFieldResolver.NumberLines(doc.Lines), doc.Products.ToDictionary(p => p.Sku),
            [new JsonPayloadFieldEvaluator(), new XmlPayloadFieldEvaluator()]);

        Console.WriteLine("cabecera:");
        foreach (var field in info.Header) Console.WriteLine($"  {field.Nombre}: {field.Valor}");
        foreach (var (ordinal, fields) in info.LinesByOrdinal.OrderBy(l => l.Key))
            Console.WriteLine($"línea {ordinal}: " + string.Join("; ", fields.Select(f => $"{f.Nombre}: {f.Valor}")));
        return 0;
    }

    private sealed record AdditionalInfoInput(string DocumentTypeCode, string SourceFormat, string PayloadFile,
        List<string?> Lines, List<ProductFieldValues> Products, List<AdditionalFieldDefinition> Definitions);

    /// <summary>The companies' key config, read from the "companies" object of the input file.</summary>
    private sealed class FileAccessKeyConfigSource(string path) : IAccessKeyConfigSource
    {
        public async Task<AccessKeyConfig> ResolveAsync(int companyId, CancellationToken ct = default)
        {
            using var file = JsonDocument.Parse(await File.ReadAllTextAsync(path, ct));
            var companies = file.RootElement.GetProperty("companies").Deserialize<Dictionary<int, AccessKeyConfig>>(Json)!;
            return companies.TryGetValue(companyId, out var config)
                ? config
                : throw new KeyNotFoundException($"La empresa {companyId} no tiene configuración de clave de acceso.");
        }
    }
}
