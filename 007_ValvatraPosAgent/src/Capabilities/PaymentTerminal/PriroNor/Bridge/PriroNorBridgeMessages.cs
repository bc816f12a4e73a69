namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor.Bridge;

/// <summary>Estados posibles de una llamada al puente. Lo usan ambos lados como única verdad.</summary>
public enum BridgeCallStatus
{
    /// <summary>Terminó: hay un resultado (aprobado o rechazado).</summary>
    Completed,
    /// <summary>No se pudo enviar (puente no activado, contexto que no coincide). No se tocó el terminal.</summary>
    NotSent,
    /// <summary>Falla probable de comunicación; no se puede probar que no se ejecutó: confirmar antes de reintentar.</summary>
    Uncertain,
    /// <summary>Hay otra operación del puente en curso; volver a intentar después. No se tocó el terminal.</summary>
    Busy
}

/// <summary>Contrato JSON-RPC sobre la tubería del puente. Fuente única de métodos y códigos de error.</summary>
public static class PriroNorBridgeContract
{
    /// <summary>
    /// Protocol version of the bridge contract. Changing a method name or error code below changes
    /// what both ends of the pipe read, so both change together.
    /// </summary>
    public const int ProtocolVersion = 1;

    /// <summary>
    /// Method names are wire strings. A peer that still sends an old name will not match a renamed
    /// one.
    /// </summary>
    public static class Methods
    {
        public const string Health = "health";
        /// <summary>
        /// A charge that ends Uncertain may have run on the terminal. Confirm it before retrying,
        /// or the card could be charged twice.
        /// </summary>
        public const string Charge = "charge";
        public const string Void = "void";
        public const string BatchClose = "batchClose";
        public const string Shutdown = "shutdown";
        public const string Dispatched = "dispatched"; // evento de notificación: operación realmente emitida
    }

    /// <summary>Códigos de error reservados del puente.</summary>
    public static class Errors
    {
        /// <summary>No se pudo enviar: el terminal no fue tocado.</summary>
        public const int NotSent = -32001;

        /// <summary>Resultado incierto: confirmar antes de reintentar.</summary>
        public const int Uncertain = -32002;

        /// <summary>Hay otra operación en curso en el puente: reintentar después, el terminal no fue tocado.</summary>
        public const int Busy = -32003;

        /// <summary>El componente del terminal no cumplió un contrato que se verifica antes de cualquier emisión.
        /// El terminal no fue tocado.</summary>
        public const int ComponentInvalid = -32004;

        /// <summary>Protocolo: parámetros ausentes o inválidos.</summary>
        public const int InvalidRequest = -32602;
    }
}
