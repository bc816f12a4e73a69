using System;
using System.Collections.Generic;

namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

/// <summary>Resultado del arranque de un job de sincronización: identificador del job y su estado.</summary>
public sealed record SyncJobStartResult(string JobId, string State);

/// <summary>Resultado de una corrida de descarga (catálogo / clientes).</summary>
public sealed record SyncResult(
    int ProductsUpserted,
    int ProductsDeactivated,
    int Taxes,
    int Units,
    int Customers,
    DateTime SyncedAtUtc);

/// <summary>Progreso reportado por fase y página de una corrida de descarga.</summary>
public sealed record SyncProgress(string Collection, int Page, int Upserted, int Deactivated);

/// <summary>Búsqueda paginada de productos. <c>OnlyPrepared</c> es un filtro opcional.</summary>
public sealed record SearchProductsRequest(string Term, int? Limit, int? Offset, bool? OnlyPrepared = null);

/// <summary>Lookup de productos por ids.</summary>
public sealed record ProductsByIdsRequest(List<int> Ids);

/// <summary>Búsqueda de clientes con límite opcional.</summary>
public sealed record SearchCustomersRequest(string Term, int? Limit);

/// <summary>Cliente elegido para la venta actual, a recordar localmente.</summary>
public sealed record RememberCustomerRequest(
    int CustomerId,
    string Code,
    string LegalName,
    string TradeName,
    string PersonType,
    string IdTypeCode,
    string TaxId,
    int CustomerTypeId);
