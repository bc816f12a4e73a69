using System.Diagnostics;
using System.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor;
using Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor.Bridge;
using Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor.V171;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Un terminal por (MID, TID): los de <c>PaymentTerminal:Devices</c> (con el enlace y las claves
/// de <c>PaymentTerminal:PriroNor</c> donde el dispositivo no dice otra cosa) y los de la
/// configuración del dispositivo sincronizada desde el servidor. El driver sale del adapter y la
/// versión: <c>prironor</c> 1.7.1 por el puente (006), la versión por defecto por las tramas
/// posicionales propias; otro adapter queda no soportado y uno sin host o claves, no disponible.
/// El terminal simulado existe solo donde <see cref="CardSimulatorEnvironment.IsAllowed"/> lo
/// permite. Los drivers se rehacen solo cuando cambia la huella de la configuración del servidor.
/// </summary>
public sealed class CardTerminalDeviceRegistry : ICardTerminalDeviceRegistry, IAsyncDisposable
{
    private const string NoDeviceMessage = "No hay un PinPad configurado en este agente.";

    private readonly PaymentTerminalOptions _options;
    private readonly IServerTerminalConfigSource? _server;
    private readonly ICardProtocolFrameStore _frames;
    private readonly ILoggerFactory _loggers;
    private readonly ILogger _logger;
    private readonly bool _simulatorAllowed;
    private readonly string _environmentName;
    private readonly PriroNorBridgeLocator _locator;
    private readonly object _sync = new();

    /// <summary>
    /// Null until the first build. Devices are rebuilt whenever the snapshot fingerprint differs
    /// from this value.
    /// </summary>
    private string? _fingerprint;
    private List<Device> _devices = [];

    public CardTerminalDeviceRegistry(
        IOptions<PaymentTerminalOptions> options,
        IHostEnvironment environment,
        IConfiguration configuration,
        ICardProtocolFrameStore frames,
        ILoggerFactory loggers,
        IServerTerminalConfigSource? server = null)
    {
        _options = options.Value;
        _server = server;
        _frames = frames;
        _loggers = loggers;
        _logger = loggers.CreateLogger<CardTerminalDeviceRegistry>();
        _simulatorAllowed = CardSimulatorEnvironment.IsAllowed(environment, configuration);
        _environmentName = environment.EnvironmentName;
        // Fuera de Windows el satélite de .NET Framework corre con el lanzador configurado (mono):
        // la comprobación de .NET 4.8 del registro se cambia por la de que ese lanzador exista.
        _locator = new PriroNorBridgeLocator(_options.Satellite, environment.ContentRootPath, _logger,
            OperatingSystem.IsWindows() ? null : () => LauncherExists(_options.Satellite.Launcher));
    }

    public bool HasAvailableDevice => Current().Any(d => d.Terminal.IsAvailable);

    public string? UnavailableReason
    {
        get
        {
            var devices = Current();
            if (devices.Count == 0) return NoDeviceMessage;
            // When none is available, only the first device's reason is reported.
            return devices.Any(d => d.Terminal.IsAvailable) ? null : devices[0].Terminal.UnavailableReason;
        }
    }

    public ICardPaymentTerminal Resolve(string mid, string tid)
    {
        var devices = Current();
        // Only a fully empty pair falls back to the first device; one empty half still has to
        // match exactly.
        if (string.IsNullOrEmpty(mid) && string.IsNullOrEmpty(tid))
        {
            // Sin par: el dispositivo del alta (el primero declarado).
            return devices.Count > 0 ? devices[0].Terminal : new UnavailableCardPaymentTerminal(NoDeviceMessage);
        }

        // An unknown pair throws DeviceNotFound, while the empty pair with no devices returns an
        // unavailable terminal.
        return devices.FirstOrDefault(d => Same(d.Mid, mid) && Same(d.Tid, tid))?.Terminal
               ?? throw new CapabilityException(PaymentTerminalErrors.DeviceNotFound,
                   $"No hay un PinPad configurado para {mid}/{tid}.");
    }

    public bool IsTerminalOperating(string mid, string tid)
        => Current().Any(d => Same(d.Mid, mid) && Same(d.Tid, tid) && d.Gate.CurrentCount == 0);

    public void WarmUp()
    {
        foreach (var device in Current())
        {
            (device.Terminal as PriroNorBridgeCardPaymentTerminal)?.Warm();
        }
    }

    /// <summary>
    /// Null and empty compare equal, and case is ignored.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.OrdinalIgnoreCase);

    /// <summary>Los dispositivos vigentes; se rehacen si cambió la configuración del servidor.</summary>
    private List<Device> Current()
    {
        // The snapshot is read outside the lock. An unchanged fingerprint returns the same list
        // instance.
        var snapshot = _server?.GetSnapshot() ?? ServerTerminalSnapshot.Empty;
        lock (_sync)
        {
            if (_fingerprint == snapshot.Fingerprint) return _devices;
            var previous = _devices;
            _devices = Build(snapshot);
            _fingerprint = snapshot.Fingerprint;
            // DisposeAsync cannot be awaited inside a lock, so disposal of the replaced terminals
            // is started and not awaited.
            foreach (var old in previous)
            {
                if (old.Terminal is IAsyncDisposable disposable) _ = disposable.DisposeAsync().AsTask();
            }

            return _devices;
        }
    }

    private List<Device> Build(ServerTerminalSnapshot snapshot)
    {
        var devices = new List<Device>();
        // Local devices are added first, so their order decides devices[0] and they win over a
        // server entry with the same pair. Only Version, Host, Port and Driver can be overridden
        // per device; keys, Cid and timeouts always come from the shared section.
        foreach (var local in _options.Devices)
        {
            var link = new PaymentTerminalOptions.PriroNorOptions
            {
                Version = local.Version ?? _options.PriroNor.Version,
                Host = local.Host ?? _options.PriroNor.Host,
                Port = local.Port ?? _options.PriroNor.Port,
                Driver = local.Driver ?? _options.PriroNor.Driver,
                Cid = _options.PriroNor.Cid,
                ConnectTimeoutMs = _options.PriroNor.ConnectTimeoutMs,
                ResponseTimeoutMs = _options.PriroNor.ResponseTimeoutMs,
                SecurityKeyLeft = _options.PriroNor.SecurityKeyLeft,
                SecurityKeyRight = _options.PriroNor.SecurityKeyRight,
                ComponentKey = _options.PriroNor.ComponentKey,
                TextLogPath = _options.PriroNor.TextLogPath,
            };
            devices.Add(Create(local.Mid, local.Tid, local.Adapter, link));
        }

        foreach (var remote in snapshot.Terminals)
        {
            // A server terminal is skipped when its pair already exists, whether from local config
            // or an earlier server entry.
            if (devices.Any(d => Same(d.Mid, remote.Mid) && Same(d.Tid, remote.Tid))) continue;
            devices.Add(Create(remote.Mid, remote.Tid, remote.Adapter, remote.PriroNor));
        }

        _logger.LogInformation("[payment-terminal] {Count} PinPad(s) configurado(s); simulación {Simulation}.",
            devices.Count, _simulatorAllowed ? "permitida" : "no permitida");
        return devices;
    }

    private Device Create(string mid, string tid, string? adapter, PaymentTerminalOptions.PriroNorOptions link)
    {
        // One gate per device with a single slot; the bridge terminal gets the same instance.
        var gate = new SemaphoreSlim(1, 1);
        // A null adapter means prironor, so adapter is non-null in the unsupported branch. The
        // checks run in order: adapter, version, configuration, then key format, and the first
        // failure decides.
        if (!string.Equals(adapter ?? "prironor", "prironor", StringComparison.OrdinalIgnoreCase))
        {
            return new Device(mid, tid, new UnsupportedCardPaymentTerminal(adapter!), gate);
        }

        var version = PriroNorVersions.Normalize(link.Version);
        if (!PriroNorVersions.IsSupported(version))
        {
            return new Device(mid, tid, new UnavailableCardPaymentTerminal(
                $"La versión {version} de Prironor no está soportada por este agente."), gate);
        }

        if (!link.IsConfigured)
        {
            return new Device(mid, tid, new UnavailableCardPaymentTerminal(
                $"El PinPad {mid}/{tid} no está configurado: faltan el host o las claves de seguridad."), gate);
        }

        PriroNor171SecurityComponent security;
        // A key format error marks only this device unavailable instead of failing the whole
        // build.
        try
        {
            security = new PriroNor171SecurityComponent(link.SecurityKeyLeft, link.SecurityKeyRight);
        }
        catch (FormatException ex)
        {
            return new Device(mid, tid, new UnavailableCardPaymentTerminal(ex.Message), gate);
        }

        // For 1.7.1 the security object only validates the keys; the bridge receives them through
        // the component config file.
        if (version == PriroNorVersions.V171)
        {
            return new Device(mid, tid, CreateBridge(mid, tid, link, gate), gate);
        }

        var simulation = _options.Simulation;
        // The simulated transport is passed only where simulation is allowed, otherwise null.
        return new Device(mid, tid, new PriroNorCardPaymentTerminal(
            new PriroNorFrameBuilder(security),
            new PriroNorFrameParser(),
            new PriroNorTcpTransport(link),
            _simulatorAllowed ? new PriroNorSimulatedTransport(security, simulation.DefaultScenario, simulation.LatencyMs) : null,
            _frames,
            link,
            _loggers.CreateLogger<PriroNorCardPaymentTerminal>()), gate);
    }

    private PriroNorBridgeCardPaymentTerminal CreateBridge(string mid, string tid, PaymentTerminalOptions.PriroNorOptions link, SemaphoreSlim gate)
    {
        var satellite = _options.Satellite;
        var hostLogger = _loggers.CreateLogger<BridgeHost>();
        // The real bridge requires the component. When it is missing, real is null and the problem
        // is handed to the terminal.
        var (installation, problem) = _locator.Resolve(PriroNorVersions.V171, requireComponent: true);
        var real = installation is null
            ? null
            : new BridgeHost($"{mid}/{tid}", simulated: false, () => LaunchReal(mid, tid, link, installation), satellite.RestartDelaysSeconds, hostLogger);
        if (real is null)
        {
            _logger.LogWarning("[PRIRONOR-BRIDGE] {Mid}/{Tid}: sin puente real: {Problem}", mid, tid, problem);
        }

        // The simulated host exists whenever simulation is allowed, with or without a real bridge.
        var simulated = _simulatorAllowed
            ? new BridgeHost($"{mid}/{tid} (simulado)", simulated: true, () => LaunchSimulated(mid, tid, link), satellite.RestartDelaysSeconds, hostLogger)
            : null;
        return new PriroNorBridgeCardPaymentTerminal(real, problem, simulated, _frames,
            new BridgeTimeouts(TimeSpan.FromMilliseconds(link.ResponseTimeoutMs), TimeSpan.FromMilliseconds(satellite.TimeoutMarginMs)),
            _loggers.CreateLogger<PriroNorBridgeCardPaymentTerminal>(), gate);
    }

    private BridgeLaunch LaunchReal(string mid, string tid, PaymentTerminalOptions.PriroNorOptions link, BridgeInstallation installation)
    {
        // Runs on every launch through the host's factory, so each restart prepares the working
        // copy again.
        var problem = _locator.Prepare(installation);
        if (problem is not null) return new BridgeLaunch(null, problem);
        // Written after Prepare, for the same reason as in the simulated launch.
        WriteComponentMaterial(installation.RuntimeDirectory, link);
        // Numbers use the invariant culture so the satellite never gets locale-formatted values.
        return new BridgeLaunch(Start(installation,
            "--host", link.Host,
            "--port", link.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "--timeout-ms", link.ResponseTimeoutMs.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "--component", installation.ComponentPath,
            "--sha256", installation.ExpectedSha256,
            "--component-version", PriroNorVersions.V171,
            "--terminal", $"{mid}/{tid}"), null);
    }

    private BridgeLaunch LaunchSimulated(string mid, string tid, PaymentTerminalOptions.PriroNorOptions link)
    {
        var (installation, problem) = _locator.Resolve(PriroNorVersions.V171, requireComponent: false);
        problem ??= installation is null ? null : _locator.Prepare(installation);
        if (installation is null || problem is not null) return new BridgeLaunch(null, problem);
        // La preparación quita de la copia de trabajo lo que no es del origen: se repone el material.
        WriteComponentMaterial(installation.RuntimeDirectory, link);
        return new BridgeLaunch(Start(installation,
            "--simulate",
            "--environment", _environmentName,
            "--default-scenario", _options.Simulation.DefaultScenario,
            "--latency-ms", _options.Simulation.LatencyMs.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "--terminal", $"{mid}/{tid}"), null);
    }

    /// <summary>El exe, o el lanzador configurado (p. ej. <c>mono</c>) con el exe como primer argumento.</summary>
    private ProcessStartInfo Start(BridgeInstallation installation, params string[] arguments)
    {
        // The launcher is split on spaces with no quoting. For "mono --debug", the program is mono
        // and the arguments are --debug, the exe, then the given arguments.
        var launcher = (_options.Satellite.Launcher ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var start = new ProcessStartInfo(launcher.Length > 0 ? launcher[0] : installation.ExecutablePath)
        {
            WorkingDirectory = installation.RuntimeDirectory,
        };
        // With no launcher, the exe is the program itself and is not repeated as an argument.
        foreach (var argument in launcher.Skip(1).Concat(launcher.Length > 0 ? [installation.ExecutablePath] : []).Concat(arguments))
        {
            start.ArgumentList.Add(argument);
        }

        return start;
    }

    /// <summary>
    /// El componente lee su material de seguridad (dato fijo, llave derecha) de su archivo de
    /// configuración; se escribe en la copia de trabajo desde la configuración del dispositivo.
    /// </summary>
    private static void WriteComponentMaterial(string runtimeDirectory, PaymentTerminalOptions.PriroNorOptions link)
    {
        // The file is overwritten on each launch. Key values are XML-escaped so special characters
        // cannot break the attributes.
        File.WriteAllText(Path.Combine(runtimeDirectory, "GardeLix.dll.config"), $"""
            <?xml version="1.0" encoding="utf-8"?>
            <configuration>
              <appSettings>
                <add key="DatoFijo" value="{SecurityElement.Escape(link.SecurityKeyLeft)}" />
                <add key="LlaveDerecha" value="{SecurityElement.Escape(link.SecurityKeyRight)}" />
              </appSettings>
            </configuration>
            """);
    }

    /// <summary>
    /// Only existence is checked. A rooted path is tested directly, otherwise each PATH directory,
    /// with no extension added. An empty launcher yields false.
    /// </summary>
    private static bool LauncherExists(string? launcher)
    {
        var program = (launcher ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (program is null) return false;
        if (Path.IsPathRooted(program)) return File.Exists(program);
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => File.Exists(Path.Combine(dir, program)));
    }

    public async ValueTask DisposeAsync()
    {
        List<Device> devices;
        // The list is swapped out under the lock, and disposal is awaited outside it.
        lock (_sync)
        {
            devices = _devices;
            _devices = [];
        }

        foreach (var device in devices)
        {
            if (device.Terminal is IAsyncDisposable disposable) await disposable.DisposeAsync();
        }
    }

    private sealed record Device(string Mid, string Tid, ICardPaymentTerminal Terminal, SemaphoreSlim Gate);
}
