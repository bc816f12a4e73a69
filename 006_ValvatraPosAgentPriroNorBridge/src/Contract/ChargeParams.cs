/*
 * Charge request; installments and interest only apply when the type is "deferred" and
 * installments are positive.
 */
namespace Valvatra.Pos.Agent.PriroNorBridge.Contract;

public sealed class ChargeParams
{
    public ChargeAmount Amount { get; set; } = new();

    /// <summary>"current" o "deferred".</summary>
    public string CreditType { get; set; } = "current";

    public int Installments { get; set; }

    public bool HasInterest { get; set; }
}
