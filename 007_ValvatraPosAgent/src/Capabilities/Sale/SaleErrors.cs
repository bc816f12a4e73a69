/*
 * String error codes for sale operations, each prefixed "sale." so they stay distinct from the
 * "session." and "printing." codes.
 */
namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>Códigos de error de las ventas.</summary>
public static class SaleErrors
{
    public const string InvalidRequest = "sale.invalid_request";
    public const string NotEnrolled = "sale.not_enrolled";
    public const string NoFiscalBlock = "sale.no_fiscal_block";
    public const string NoReservation = "sale.no_reservation";
    public const string NoDocument = "sale.no_document";
}
