/*
 * Drives the payment library entirely through reflection. Load reads the assembly from a path. The
 * constructor then resolves the POS type and three enums by namespace-qualified name, creates a
 * POS instance in TCP mode, and fails early if the configuration overload is missing. Every later
 * call goes through Invoke, which picks the overload from the runtime types of its arguments and
 * unwraps reflection exceptions. Map turns the library's result object into a TransactionResult,
 * reading its properties by name and masking the card number wherever it appears.
 */
using System.Reflection;
using Valvatra.Pos.Agent.PriroNorBridge.Contract;
using Valvatra.Pos.Agent.PriroNorBridge.Operations;

namespace Valvatra.Pos.Agent.PriroNorBridge.Component;

/// <summary>
/// Acceso por reflexión a GardeLix, la librería oficial .NET de Prironor. Flujo en modo TCP:
///   POS(bool, ETipoConexion) → ConfigurarInterfazComunicacion(ip, puerto, tiempoRespuesta)
///   → ConectarPuerto() → ProcesarPago(..., ETipoCredito, meses, ..., ETipoBilletera)
///   → AnularPago(ref, false) → CerrarLote(false) → DesconectarPuerto().
/// </summary>
internal sealed class GardeLixGateway
{
    /// <summary>
    /// This prefix is joined to each name in RequireType, so types outside this namespace are not
    /// found.
    /// </summary>
    private const string Ns = "GardeLix.";

    /// <summary>
    /// This is the single library instance that every Invoke targets, so all operations share its
    /// connection state.
    /// </summary>
    private readonly object _pos;
    private readonly Type _posType;
    private readonly Type _creditTypeEnum;
    private readonly Type _walletEnum;
    /// <summary>
    /// The host, port and timeout are stored at construction and only reach the library when
    /// Configure runs.
    /// </summary>
    private readonly string _host;
    private readonly int _port;
    private readonly int _timeoutMs;

    private GardeLixGateway(Assembly assembly, string host, int port, int timeoutMs)
    {
        _host = host;
        _port = port;
        _timeoutMs = timeoutMs;

        _posType = RequireType(assembly, "POS");
        _creditTypeEnum = RequireType(assembly, "ETipoCredito");
        _walletEnum = RequireType(assembly, "ETipoBilletera");
        var connectionTypeEnum = RequireType(assembly, "ETipoConexion");

        // This picks the (bool, connection-type) constructor and passes true with the TCP member;
        // a null instance is turned into an exception.
        _pos = Activator.CreateInstance(
            _posType,
            true,
            Enum.Parse(connectionTypeEnum, "TCP"))
            ?? throw new MissingMemberException("GardeLix.POS(bool, ETipoConexion)");

        // Checking here makes a library without the (string, int, int) configuration overload fail
        // at load time rather than on the first operation.
        if (_posType.GetMethod("ConfigurarInterfazComunicacion", BindingFlags.Public | BindingFlags.Instance, null,
                [typeof(string), typeof(int), typeof(int)], null) == null)
        {
            throw new MissingMethodException("GardeLix.POS.ConfigurarInterfazComunicacion(String, Int32, Int32)");
        }
    }

    public static GardeLixGateway Load(string componentPath, string host, int port, int timeoutMs)
    {
        return new GardeLixGateway(Assembly.LoadFrom(componentPath), host, port, timeoutMs);
    }

    public void Configure()
    {
        Invoke("ConfigurarInterfazComunicacion", _host, _port, _timeoutMs);
    }

    public bool Connect()
    {
        // The cast assumes the method returns a bool; a null or non-bool return throws here.
        return (bool)Invoke("ConectarPuerto")!;
    }

    public void Disconnect()
    {
        // Liberar el puerto es limpieza al cerrar: ignorar fallos posteriores deja el diagnóstico
        // localizado en la operación que estaba en curso.
        try
        {
            Invoke("DesconectarPuerto");
        }
        catch
        {
        }
    }

    public TransactionResult Charge(ChargeParams p)
    {
        // Deferred credit needs both the label "deferred" (in any case) and a positive installment
        // count. For example, "Deferred" with 0 installments falls back to Corriente and sends 0
        // months.
        var deferred = (string.Equals(p.CreditType, "deferred", StringComparison.OrdinalIgnoreCase))
            && p.Installments > 0;
        var credit = Enum.Parse(
            _creditTypeEnum,
            deferred
                ? p.HasInterest ? "DiferidoConIntereses" : "DiferidoSinIntereses"
                : "Corriente");

        // The arguments are positional: taxable base, zero base and tax, then five decimal zeros,
        // the credit member, the months, false and the wallet member Ninguna. Amount.Total is not
        // passed. Because Invoke matches overloads by runtime type, each literal must keep its
        // exact type (0m as decimal, months as int) or no method is found.
        var received = Invoke(
            "ProcesarPago",
            p.Amount.TaxableBase,
            p.Amount.ZeroBase,
            p.Amount.Tax,
            0m,
            0m,
            0m,
            0m,
            0m,
            credit,
            deferred ? p.Installments : 0,
            false,
            Enum.Parse(_walletEnum, "Ninguna"));
        return Map(received);
    }

    public TransactionResult Void(string reference)
    {
        var received = Invoke("AnularPago", reference, false);
        return Map(received);
    }

    public TransactionResult CloseBatch()
    {
        var received = Invoke("CerrarLote", false);
        return Map(received);
    }

    /// <summary>
    /// A null result throws instead of producing an empty result. Approved is true only when the
    /// trimmed result code equals "00" exactly.
    /// </summary>
    private TransactionResult Map(object? received)
    {
        if (received is null)
        {
            throw new InvalidOperationException("La librería de Prironor no devolvió resultado.");
        }

        var resultCode = Read(received, "CodigoResultado")?.Trim();
        // The sent frame is read from the POS instance rather than from the result, so it reflects
        // whatever the instance holds when Map runs.
        var sent = ReadSentFrame();
        // The raw card number stays local. It feeds MaskedPan and Bin and is used to mask both
        // frames, but it is not stored in the result itself.
        var pan = Blank(Read(received, "NumeroTarjeta"));

        return new TransactionResult
        {
            ResultCode = resultCode,
            ResultText = Read(received, "TextoResultado")?.Trim(),
            Approved = resultCode == "00",
            Authorization = Blank(Read(received, "NumeroAprobacion")),
            Reference = Blank(Read(received, "Referencia")),
            Batch = Blank(Read(received, "Lote")),
            MaskedPan = CardMasking.MaskPan(pan),
            Bin = CardMasking.ExtractBin(pan),
            CardHolder = Blank(Read(received, "TarjetaHabiente")),
            Issuer = Blank(Read(received, "NombreEmisor")),
            Acquirer = Blank(Read(received, "NombreAdquiriente")),
            ReadMode = Blank(Read(received, "TipoLectura")),
            CardType = Blank(Read(received, "TipoTarjeta")),
            CreditType = Blank(Read(received, "TipoCredito")),
            Installments = Blank(Read(received, "Cuotas")),
            Interest = ReadDecimal(received, "Interes"),
            Total = ReadDecimal(received, "MontoTotal"),
            Advertising = Blank(Read(received, "Publicidad")),
            TerminalId = Blank(Read(received, "CodigoTerminal")),
            MerchantId = Blank(Read(received, "CodigoComercio")),
            Date = Blank(Read(received, "Fecha")),
            Time = Blank(Read(received, "Hora")),
            SentFrame = CardMasking.MaskFrame(sent, pan),
            ReceivedFrame = CardMasking.MaskFrame(Read(received, "TramaRespuesta"), pan),
        };
    }

    private string? ReadSentFrame()
    {
        try
        {
            // This reads a non-public Envio property and then its TramaEnvio string; a missing
            // property at either step yields null.
            var send = _posType.GetProperty("Envio", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(_pos);
            return send?.GetType().GetProperty("TramaEnvio")?.GetValue(send) as string;
        }
        catch
        {
            return null; // La trama es diagnóstica; si no está disponible, la operación sigue.
        }
    }

    private object? Invoke(string method, params object[] args)
    {
        // The overload is chosen from each argument's runtime type, so null arguments cannot be
        // passed, because GetType would throw.
        var types = Array.ConvertAll(args, a => a.GetType());
        var info = _posType.GetMethod(method, BindingFlags.Public | BindingFlags.Instance, null, types, null)
            ?? throw new MissingMethodException(
                $"GardeLix.POS.{method}({string.Join(", ", Array.ConvertAll(types, t => t.Name))})");

        try
        {
            return info.Invoke(_pos, args);
        }
        catch (TargetInvocationException tie) when (tie.InnerException is not null)
        {
            // Rethrowing the inner exception lets callers see the library's own exception type
            // instead of the reflection wrapper.
            throw tie.InnerException;
        }
    }

    private static Type RequireType(Assembly assembly, string name)
    {
        // With throwOnError set to false, a missing type comes back as null, which is then
        // replaced by a TypeLoadException naming the full type.
        return assembly.GetType(Ns + name, throwOnError: false)
            ?? throw new TypeLoadException($"No se encontró el tipo {Ns}{name} en la librería de Prironor.");
    }

    /// <summary>
    /// Whitespace-only values become null and other values are trimmed; for example, "  123 "
    /// becomes "123".
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string? Read(object received, string name)
    {
        // A missing property or a non-string value reads as null.
        return received.GetType().GetProperty(name)?.GetValue(received) as string;
    }

    private static decimal ReadDecimal(object received, string name)
    {
        // A missing property or a non-decimal value reads as 0.
        return received.GetType().GetProperty(name)?.GetValue(received) is decimal d ? d : 0m;
    }
}
