namespace Valvatra.Pos.Agent.Capabilities.Diagnostics;

/// <summary>
/// Lote de entradas de log del navegador enviado al agente para su ingesta.
/// </summary>
/// <param name="Entries">Lote, en el orden en que ocurrieron en la página.</param>
public sealed record IngestWebLogsRequest(IReadOnlyList<WebLogEntryDto> Entries);

/// <summary>
/// Resultado de la ingesta: cuántas entradas se aceptaron.
/// </summary>
/// <param name="Accepted">Cuántas se aceptaron (puede ser menor que el lote enviado).</param>
public sealed record IngestWebLogsResult(int Accepted);

/// <summary>
/// Rutas de diagnóstico del agente: dónde se guardan los logs y la base de datos local.
/// </summary>
/// <param name="LogDirectory">Carpeta de los archivos de log.</param>
/// <param name="DbPath">Ruta completa de la base de datos local.</param>
public sealed record DiagnosticsEnvironment(string LogDirectory, string DbPath);
