/*
 * Selects which card voucher copy to source; JSON reads and writes it by member name.
 */
namespace Valvatra.Sales.Reports.Models;

using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter<CardVoucherCopy>))]
public enum CardVoucherCopy
{
    Original = 0,
    Cliente = 1
}
