namespace Valvatra.Sales.Reports.Composition;

/// <summary>现金单据键：(公司, 班次, 现金机) 三元组。</summary>
public readonly record struct CashDocumentKey(int CompanyId, long CashSessionId, int CashRegisterId);
