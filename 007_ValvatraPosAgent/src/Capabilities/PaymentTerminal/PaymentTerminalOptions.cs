using System.Collections.Generic;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Configuración del componente <c>payment-terminal</c> (sección
/// <c>PaymentTerminal</c> de <c>appsettings.json</c>, contrato V1.0 §2.4).
/// </summary>
public sealed class PaymentTerminalOptions
{
    /// <summary>
    /// Options are bound from this section name, so renaming it stops existing appsettings files
    /// from binding.
    /// </summary>
    public const string SectionName = "PaymentTerminal";

    /// <summary><c>prironor</c> | <c>simulation</c>.</summary>
    public string Adapter { get; set; } = "prironor";

    /// <summary>Dispositivos anunciados por este agente (monoterminal: 0..1).</summary>
    public List<DeviceOptions> Devices { get; set; } = [];

    /// <summary>Simulador del PinPad (control de guiones por tests).</summary>
    public SimulationOptions Simulation { get; set; } = new();

    /// <summary>Enlace con el PinPad (servicio TCP/SSL del fabricante).</summary>
    public PriroNorOptions PriroNor { get; set; } = new();

    /// <summary>
    /// Tarea de background que liquida transacciones CAPTURADAS que el backend olvidó
    /// (caída entre la captura del PinPad y el ACK): sondea <em>getInfoTransaction</em>.
    /// </summary>
    public ReconcilerOptions Reconciler { get; set; } = new();

    /// <summary>Tarea de background que revisa el estado de los lotes.</summary>
    public BatchReconcilerOptions BatchReconciler { get; set; } = new();

    /// <summary>Proceso satélite que aloja el componente del PinPad.</summary>
    public SatelliteOptions Satellite { get; set; } = new();

    /// <summary>
    /// Empty strings here mean the value was not set in configuration.
    /// </summary>
    public sealed class SatelliteOptions
    {
        public string InstallDirectory { get; set; } = string.Empty;

        public string ComponentPath { get; set; } = string.Empty;

        public string RuntimeDirectory { get; set; } = string.Empty;

        /// <summary>
        /// The default is 15000 ms, which is 15 s.
        /// </summary>
        public int TimeoutMarginMs { get; set; } = 15000;

        /// <summary>
        /// The default delays grow 1, 2, 5, 10 and 30 seconds.
        /// </summary>
        public int[] RestartDelaysSeconds { get; set; } = [1, 2, 5, 10, 30];

        /// <summary>
        /// Programa que corre el satélite de .NET Framework cuando no se lanza directo (fuera de
        /// Windows: <c>mono</c>); vacío lanza el exe. Puede llevar argumentos, separados por espacio.
        /// </summary>
        public string Launcher { get; set; } = string.Empty;
    }

    /// <summary>
    /// Dirección del PinPad (servicio TCP/SSL del fabricante). Los tiempos son del
    /// enlace; la validez de la operación es la del backend (<c>validityMs</c>), que
    /// prevalece cuando es menor (capability-contract §2, V1.0).
    /// </summary>
    public sealed class PriroNorOptions
    {
        /// <summary>Hay host y ambas claves de seguridad.</summary>
        public bool IsConfigured =>
            !string.IsNullOrWhiteSpace(Host)
            && !string.IsNullOrWhiteSpace(SecurityKeyLeft)
            && !string.IsNullOrWhiteSpace(SecurityKeyRight);

        /// <summary>"Prironor" | "Medianet" (sondas S3).</summary>
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// With the empty default, IsConfigured stays false until a host is given.
        /// </summary>
        public string Host { get; set; } = string.Empty;

        /// <summary>
        /// ServerTerminalConfigSource falls back to the same 9999 when the shared config has no
        /// port or a port that is not positive. Keep the two defaults in step.
        /// </summary>
        public int Port { get; set; } = 9999;

        public string Driver { get; set; } = string.Empty;

        public string Cid { get; set; } = string.Empty;

        /// <summary>Timeout de apertura de socket; la sonda de disponibilidad usa este.</summary>
        public int ConnectTimeoutMs { get; set; } = 5000;

        /// <summary>Timeout del socket del PinPad: el dictado espera interacción humana
        /// del cliente (deslizar, ingresar PIN), no se resuelve en segundos.</summary>
        public int ResponseTimeoutMs { get; set; } = 120000;

        /// <summary>Clave 1 del slot de seguridad del datáfono (token VCore en Prironor).</summary>
        public string SecurityKeyLeft { get; set; } = string.Empty;

        /// <summary>Clave 2 del slot de seguridad del datáfono.</summary>
        public string SecurityKeyRight { get; set; } = string.Empty;

        /// <summary>Marca del componente registrada en el PinPad (<c>comercio.claveComponente</c>).</summary>
        public string ComponentKey { get; set; } = string.Empty;

        /// <summary>Acuse escrito por sptext. Requerido en la 1024 del cierre/consolidación.</summary>
        public string TextLogPath { get; set; } = string.Empty;
    }

    /// <summary>
    /// Un dispositivo físico declarado en configuración del agente.
    /// </summary>
    public sealed class DeviceOptions
    {
        public int DeviceId { get; set; }

        /// <summary>
        /// A null here means the key was absent from configuration, which is not the same as an
        /// empty value.
        /// </summary>
        public string? Version { get; set; }

        public string? Host { get; set; }

        public int? Port { get; set; }

        public string? Driver { get; set; }

        /// <summary>
        /// Requests carry this Mid/Tid pair, and RoutingCardPaymentTerminal resolves the device by
        /// it.
        /// </summary>
        public string Mid { get; set; } = string.Empty;

        public string Tid { get; set; } = string.Empty;

        /// <summary>Adquirente del dispositivo. <c>prironor</c> materializa un
        /// <c>PriroNorCardTerminalDevice</c>; otro valor queda en
        /// <c>UnsupportedCardPaymentTerminal</c> (falla al usar, no al arrancar).</summary>
        public string Adapter { get; set; } = "prironor";
    }

    /// <summary>
    /// Used only by the simulation adapter.
    /// </summary>
    public sealed class SimulationOptions
    {
        /// <summary>Escenario por defecto si la operación no indica <c>overrides.scenario</c>.</summary>
        public string DefaultScenario { get; set; } = "approved";

        /// <summary>Latencia artificial del dictado del simulador (ms). Los tests usan 0.</summary>
        public int LatencyMs { get; set; } = 400;
    }

    /// <summary>
    /// Reconciliación de transacciones <em>huérfanas</em>: el agente capturó un cobro del
    /// PinPad pero no respondió al backend por caída/corte (el backend nunca recibió el
    /// ACK ⇒ no confirmó ⇒ sin Payment). Este job sondea <c>getInfoTransaction</c> de esos
    /// registros y aplica el resultado de forma idempotente (el mismo camino que la
    /// respuesta normal del dictado).
    /// </summary>
    public sealed class ReconcilerOptions
    {
        /// <summary>Habilita la tarea de fondo (arranque reanudado + ciclo periódico).</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>Edad mínima (segundos) desde la creación del registro antes de sondear:
        /// da margen a la respuesta normal para no pisarla. Default 180s (~3 min).</summary>
        public int OrphanThresholdSeconds { get; set; } = 180;

        /// <summary>Intervalo del ciclo periódico (segundos). El arranque reanuda
        /// inmediatamente los huérfanos acumulados por reinicios.</summary>
        public int IntervalSeconds { get; set; } = 60;
    }

    /// <summary>
    /// Background task that checks the state of batches persisted in CardTerminalBatches.
    /// </summary>
    public sealed class BatchReconcilerOptions
    {
        /// <summary>
        /// On by default, like ReconcilerOptions.Enabled.
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>Intervalo del ciclo periódico (segundos).</summary>
        public int IntervalSeconds { get; set; } = 120;

        /// <summary>
        /// The default is 30 seconds.
        /// </summary>
        public int SettleDedupSeconds { get; set; } = 30;
    }
}
