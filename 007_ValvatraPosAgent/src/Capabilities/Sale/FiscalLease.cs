namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>The fiscal data of a reserved block: what each local number and its access key are built from.</summary>
public sealed record FiscalLeaseConfig(
    string TransactionTypeCode,
    string Establishment,
    string EmissionPoint,
    string Ruc,
    string Ambiente,
    string CodigoNumerico,
    string TipoEmision,
    string CodDoc,
    string? AccessKeySource = null);

/// <summary>The active block: its config, its range and the next sequential to hand out (null: no block).</summary>
public sealed record FiscalLeaseState(FiscalLeaseConfig? Config, int BlockStart, int BlockEnd, int NextSequential);

/// <summary>A local fiscal number: the document number, its access key and the block's sequential.</summary>
public sealed record AssignedLocalNumber(string DocumentNumber, string? AccessKey, int Sequential);

/// <summary>The number reserved for one clientReference; AccessKey is "" when there is none.</summary>
public sealed record FiscalReservation(
    string ClientReference,
    string SessionClientReference,
    int Sequential,
    string DocumentNumber,
    string AccessKey,
    string State,
    DateTime CreatedAtUtc,
    DateTime? SettledAtUtc = null);
