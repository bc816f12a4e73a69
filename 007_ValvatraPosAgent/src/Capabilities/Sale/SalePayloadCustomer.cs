using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>Reads and rewrites the optional <c>customerId</c> field inside a queued sale body (design.md (r-commerce-132-pos-customer-assignment) — 'the agent-side Maui POS must forward a customerId on the POST /api/pos/sales JSON body').</summary>
public static class SalePayloadCustomer
{
    private const string CustomerIdProperty = "customerId";

    /// <summary>Returns the <c>customerId</c> carried inside a queued sale body, or null when the field is absent, explicit-null, non-integer, or the body isn't valid JSON.</summary>
    public static int? ReadCustomerId(string payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return null;
        }

        try
        {
            // Parsing the literal null gives a null root, which fails the object check below.
            var root = JsonNode.Parse(payloadJson);
            if (root is not JsonObject obj)
            {
                return null;
            }

            // An explicit "customerId": null yields a null node and is treated the same as a
            // missing field.
            if (!obj.TryGetPropertyValue(CustomerIdProperty, out var node) || node is null)
            {
                return null;
            }

            // GetValue<JsonElement> throws when the node is an object or array; the catch then
            // returns null. TryGetInt32 rejects strings, fractions such as 1.5, and values beyond
            // Int32 such as 3000000000.
            return node.GetValue<JsonElement>().TryGetInt32(out var value) ? value : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Returns <paramref name="payloadJson"/> with its <c>customerId</c> field replaced by <paramref name="customerId"/> (the agent's fixed-stopgap fill once it knows whether THIS store's back office actually has a customers-type link), or null when the body isn't valid JSON, has no <c>customerId</c> field at all (the cashier genuinely picked no customer), or isn't a JSON object. Only the stopgap fill ever calls this — the preferred path (a real customer-picking POS UI) never round-trips the body through here at all, the cashier's pick is already in it.</summary>
    public static string? WithCustomerId(string payloadJson, int customerId)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return null;
        }

        try
        {
            var root = JsonNode.Parse(payloadJson);
            if (root is not JsonObject obj)
            {
                return null;
            }

            // A missing customerId field means THIS sale had no customer picked at all — no field to rewrite, so no body to return; only ever rewrite a field that was already there.
            if (!obj.ContainsKey(CustomerIdProperty))
            {
                return null;
            }

            // An explicit null already in the body counts as present and is overwritten here.
            obj[CustomerIdProperty] = (JsonNode)customerId;
            // The whole object is re-serialized compactly, so other fields keep their values but
            // the original whitespace is lost.
            return obj.ToJsonString();
        }
        catch
        {
            return null;
        }
    }
}
