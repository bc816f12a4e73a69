/*
 * Carries a rendered document's bytes with its file name and MIME type.
 */
namespace Valvatra.Sales.Reports.Composition;

public sealed record SalesDocumentResult(byte[] Bytes, string FileName, string ContentType);
