/*
 * Reports a card charge that has no sale and returns a boolean outcome.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

public interface ICardChargeReportClient
{
    Task<bool> ReportAsync(
        CardChargeWithoutSaleReport report,
        CancellationToken cancellationToken = default);
}
