namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// <para>
/// Lo que el POS informa a Catalog cuando cobra y no hay documento de venta donde
/// registrar el cobro.
/// </para>
/// <para>
/// No es el <see cref="CardChargeIntent"/>: ese es el <i>pedido</i> — el contrato
/// entre el carrier y el adapter, sin[MASK:2a2681f8]  importa dónde termine el cobro. Informar
/// no está en ese contrato: sólo existe para el POS, que es el único para el que el
/// evento puede no acoplarse a una venta. El microservicio de tarjetas informa todo
/// cobro del mismo modo y no necesita saber nada de esto.
/// </para>
/// <para>
/// Aquí entran
/// <see cref="AgentChargeKey"/> — el <c>AgentCaptureRequestId</c> de TX.100, ya unívoco
/// en toda la flota y estable ante un reintento, que es lo que Catalog usa como llave
/// de idempotencia — y <see cref="ChargedAtUtc"/>, el momento en que se cobró, porque
/// informarlo puede ocurrir mucho después.
/// </para>
/// </summary>
public sealed record CardChargeWithoutSaleReport(
    string AgentChargeKey,
    string Mid,
    string Tid,
    decimal Amount,
    string? AuthorizationCode,
    string? ReferenceNumber,
    string? BatchNumber,
    bool BatchSettled,
    string? CardMaskedPan,
    string? CardBrandName,
    DateTime ChargedAtUtc,
    string? MessageResponseCode = null,
    string? AuthorizerResponseCode = null);
