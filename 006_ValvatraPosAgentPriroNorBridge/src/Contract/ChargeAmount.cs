/*
 * Charge amounts; the gateway sends the three parts, and the simulator reads Total.
 */
namespace Valvatra.Pos.Agent.PriroNorBridge.Contract;

public sealed class ChargeAmount
{
    public decimal Total { get; set; }
    public decimal TaxableBase { get; set; }
    public decimal ZeroBase { get; set; }
    public decimal Tax { get; set; }
}
