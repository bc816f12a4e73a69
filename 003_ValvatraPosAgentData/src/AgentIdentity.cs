/*
 * Immutable record holding a company id plus facility, operation point and cash register ids.
 */
namespace Valvatra.Pos.Agent.Data;

public sealed record AgentIdentity(
    int CompanyId,
    long FacilityId,
    long OperationPointId,
    long CashRegisterId);
