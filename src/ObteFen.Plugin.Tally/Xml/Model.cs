namespace ObteFen.Plugin.Tally.Xml;

// ============================ model ============================

internal sealed record TallyVoucher(
    string Guid,
    long AlterId,
    long MasterId,
    DateTime? Date,
    string VoucherType,   // "Sales"|"Receipt"|"Journal"|... (Tally's $VOUCHERTYPENAME)
    string VoucherNumber, // the printed number, e.g. "S-001035"
    string PartyLedger,   // the counterparty ledger
    string Narration,
    string Reference,
    bool IsCancelled,
    bool IsOptional,
    IReadOnlyList<LedgerEntry> Entries,
    IReadOnlyList<InventoryEntry> Inventory)
{
    /// <summary>The billed amount: the sum of the voucher's positive ledger legs.</summary>
    public decimal Amount => Entries.Where(e => e.Amount > 0).Sum(e => e.Amount);

    /// <summary>A stable identity for the fold: the GUID when Tally gave one, else a fingerprint
    /// of type + number + date + master id.</summary>
    public string Key => string.IsNullOrEmpty(Guid)
        ? $"{VoucherType}|{VoucherNumber}|{Date:yyyyMMdd}|{MasterId}"
        : Guid;
}

/// <summary>A master — a ledger, item, stock group, cost centre, etc. Tally refers to these by name
/// from vouchers.</summary>
internal sealed record TallyMaster(
    string Kind,          // "Ledger"|"StockItem"|"CostCentre"|"Group"|"Unit"|...
    string Name,
    long AlterId,
    long MasterId,
    string Guid,
    IReadOnlyDictionary<string, object> Fields);

/// <summary>
/// Counts from one import. Ok needs all three: zero Errors, no Messages at all, and at least one
/// created, altered or deleted object. So a run where every object was ignored (Created 0, Altered
/// 0, Deleted 0, Ignored 5) is not Ok, and neither is a clean run that still returned a single
/// message.
/// </summary>
internal sealed record ImportResult(
    int Created,
    int Altered,
    int Deleted,
    int Ignored,
    int Errors,
    IReadOnlyList<string> Messages)
{
    /// <summary>Success: no errors, an empty message list, and at least one acted-on
    /// object.</summary>
    public bool Ok => Errors == 0 && Messages.Count == 0 && Created + Altered + Deleted > 0;
}
