/*
 * Immutable record holding one additional-field definition's keys, source and display order.
 */
namespace Valvatra.EInvoice.Shared.AdditionalInfo;

public sealed record AdditionalFieldDefinition(
    string DocumentTypeCode,
    string SourceFormat,
    string Level,
    string FieldName,
    string SourceKind,
    string SourceKey,
    short DisplayOrder);
