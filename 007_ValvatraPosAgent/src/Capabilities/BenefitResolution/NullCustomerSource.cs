/*
 * Answers every ICustomerSource call as for an anonymous customer: no customer id, no segments and
 * no dates, whatever the company or identification number, each as an already completed task.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Valvatra.Promotions.Engine.Ports;

namespace Valvatra.Pos.Agent.Capabilities.BenefitResolution;

/// <summary>
/// Fuente de cliente anónima: no resuelve cliente, segmentos ni fechas (todo null/vacío).
/// </summary>
public sealed class NullCustomerSource : ICustomerSource
{
    public Task<int?> ResolveCustomerIdAsync(int companyId, string? identificationNumber, CancellationToken ct = default)
        => Task.FromResult<int?>(null);

    /// <summary>
    /// A new empty list is built on each call rather than returning null, so callers can iterate it
    /// directly.
    /// </summary>
    public Task<List<CustomerSegmentMatch>> GetSegmentsAsync(int companyId, string? identificationNumber, CancellationToken ct = default)
        => Task.FromResult(new List<CustomerSegmentMatch>());

    public Task<CustomerDates?> GetDatesAsync(int companyId, string? identificationNumber, CancellationToken ct = default)
        => Task.FromResult<CustomerDates?>(null);
}
