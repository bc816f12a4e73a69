namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor.V171;

/// <summary>
/// Sumidero del texto de diagnóstico del adaptador PriroNor v1.7.1.
/// </summary>
public interface IPriroNor171TextLog
{
    /// <summary>
    /// There is one sink per kind of line. BeginOperation tags lines from any of them with the
    /// operation identifier.
    /// </summary>
    void Info(string message);

    void Transport(string message);

    void Error(string message);

    void Raw(string message);

    /// <summary>Etiqueta las líneas con el identificador de operación mientras dura el ámbito.</summary>
    IDisposable BeginOperation();
}
