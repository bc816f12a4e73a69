namespace Valvatra.EInvoice.Shared.Emission;

/// <summary>
/// Pure config→behavior bridge (TEN-04 v0, ADR-DW-007 "addition: config→behavior
/// bridge"; META-15 behavior tests). Reads NO IO and references NO model type: the
/// call sites read <c>setup.TenantCompanies.IsEnabled</c> into the nullable bool
/// themselves and read the answer here. The seeded row always supplies the value
/// (legacy <c>RP_COMPANYDIAN.FE_HABILITADO</c>); <c>null</c> exists only for direct API
/// callers that never seeded the child — their behavior stays byte-unchanged (ADR-DW-007
/// "API-direct guard").
/// </summary>
public static class CompanyEmissionEnablementRule
{
    /// <summary>
    /// <c>true</c> ⇒ run the existing Ubl21/TableBuilder stage; <c>false</c> ⇒ emit ZERO
    /// of its tables and re-enter the transaction's NORMAL existing open path. <c>null</c>
    /// (no child row — setups seeded by hand in legacy tests, FromHeader REPLACE) ⇒
    /// <c>true</c>: the pre-existing behavior, nothing broken. FE-OFF does NOT bypass zone
    /// B-A: a row that exists with N=0 still enters zone B-A normally; only this generation
    /// tail is skipped.
    /// </summary>
    public static bool IsEnabled(bool? isEnabledRow) => isEnabledRow ?? true;
}
