/*
 * Extracts a value at a path from a payload, optionally per line.
 */
namespace Valvatra.EInvoice.Shared.AdditionalInfo;

public interface IPayloadFieldEvaluator
{
    string Format { get; }

    string? Evaluate(string sourcePayload, string path, PayloadLineRef? line);
}
