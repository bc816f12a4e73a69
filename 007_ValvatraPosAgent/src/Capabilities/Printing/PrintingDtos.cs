namespace Valvatra.Pos.Agent.Capabilities.Printing;

/// <summary>A raw receipt to print — the cashier shell renders it to bytes (text /
/// ESC/POS / base64) and hands the payload to the agent.</summary>
public sealed record PrintReceiptRequest(string? Content, string? ContentBase64)
{
    /// <summary>Resolved print payload: base64 wins over raw text. Null / empty
    /// content yields an empty payload.</summary>
    public byte[] ResolvePayload()
    {
        // Base64 is checked first, so it wins when both fields are set. An empty base64 string
        // falls through to the text. Malformed base64 makes Convert.FromBase64String throw
        // FormatException rather than fall back to Content.
        if (!string.IsNullOrEmpty(ContentBase64))
            return Convert.FromBase64String(ContentBase64);
        // Text is encoded as UTF-8, so "é" becomes two bytes.
        if (!string.IsNullOrEmpty(Content))
            return System.Text.Encoding.UTF8.GetBytes(Content);
        // When both fields are null or empty, this returns a zero-length payload instead of
        // throwing.
        return [];
    }
}

/// <summary>Whether the receipt was accepted by a printer, plus the printer name.</summary>
public sealed record PrintReceiptResult(bool Printed, string? Printer);

/// <summary>Outcome of a printer self-test at the given <see cref="SelfTestLevel"/>,
/// with an optional challenge code the cashier uses to confirm it.</summary>
public sealed record SelfTestResult(
    string Outcome, SelfTestLevel Level, string? ChallengeCode, string? PrinterName,
    string? Kind, string? Detail);

/// <summary>Confirms a self-test by its challenge code once the cashier has checked
/// the printout.</summary>
public sealed record ConfirmTestRequest(string? ChallengeCode, bool Confirmed);

/// <summary>A typed print request: a JSON document model plus
/// <see cref="Valvatra.Sales.Reports.ReceiptRenderOptions"/>; the agent renders and prints it.</summary>
public sealed record PrintDocumentRequest(
    int ContractVersion,
    string DocumentType,
    System.Text.Json.JsonElement Model,
    Valvatra.Sales.Reports.ReceiptRenderOptions? Options);

/// <summary>Result of a typed document print.</summary>
public sealed record PrintDocumentResult(bool Printed, int Pages, string DocumentType);
