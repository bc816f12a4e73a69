namespace Valvatra.Sales.Reports.Models;

/// <summary>
/// Datos de la hoja de ruta de reparto: las paradas (entregas y recolecciones) de una orden.
/// </summary>
public sealed class DeliveryDispatchTicketModel
{
    public string CompanyName { get; init; } = string.Empty;
    public string? CompanyTradeName { get; init; }
    public string? BranchName { get; init; }
    public string DocumentNumber { get; init; } = string.Empty;
    public DateTime CreatedAt { get; init; }
    public DateTime? ScheduledDepartureAt { get; init; }
    public string? DeliveryPersonName { get; init; }
    public string CreatedBy { get; init; } = string.Empty;
    /// <summary>
    /// Stored apart from Stops and not derived here from Stops.Count, so the two can disagree.
    /// </summary>
    public int TotalStops { get; init; }
    public IReadOnlyList<DeliveryDispatchStop> Stops { get; init; } = new List<DeliveryDispatchStop>();
}

public sealed class DeliveryDispatchStop
{
    public int Sequence { get; init; }

    /// <summary>"PICKUP" = recolección; cualquier otro valor = entrega.</summary>
    public string? StopType { get; init; }
    public string? ContactName { get; init; }
    public string? Address { get; init; }
    public string? ContactPhone { get; init; }
    public string? Notes { get; init; }
    /// <summary>
    /// A separate flag that is not computed from StopType.
    /// </summary>
    public bool IsDelivery { get; init; }
    public string InvoiceNumber { get; init; } = string.Empty;
    public DateTime? InvoiceDate { get; init; }
    public string? CustomerName { get; init; }
    /// <summary>
    /// Null when the stop carries no invoice total. InvoiceNumber, by contrast, defaults to empty
    /// text and is never null.
    /// </summary>
    public decimal? InvoiceTotal { get; init; }
    public IReadOnlyList<DeliveryDispatchPayment> Payments { get; init; } = new List<DeliveryDispatchPayment>();
}

public sealed class DeliveryDispatchPayment
{
    public string Label { get; init; } = string.Empty;
    public decimal Amount { get; init; }
}
