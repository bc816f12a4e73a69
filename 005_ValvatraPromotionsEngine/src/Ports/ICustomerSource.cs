namespace Valvatra.Promotions.Engine.Ports;

/// <summary>
/// Customer lookup + segment/date membership — engine-owned customer data.
/// Identification number is the ONLY external key (B4.5: PK_Customer has no
/// business code). Returns null/empty when the customer is unknown.
/// </summary>
public interface ICustomerSource
{
    /// <summary>
    /// Returns null when no customer has this identification number.
    /// </summary>
    Task<int?> ResolveCustomerIdAsync(int companyId, string identificationNumber, CancellationToken ct = default);
    Task<List<CustomerSegmentMatch>> GetSegmentsAsync(int companyId, string identificationNumber, CancellationToken ct = default);
    /// <summary>
    /// The customer dates used for date-triggered promotions.
    /// </summary>
    Task<CustomerDates> GetDatesAsync(int companyId, string identificationNumber, CancellationToken ct = default);
}
