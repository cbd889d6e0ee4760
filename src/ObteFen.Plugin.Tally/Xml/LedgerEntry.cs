namespace ObteFen.Plugin.Tally.Xml;

/// <summary>One ledger posting of a voucher, in Tally's sign convention (debits negative).</summary>
internal sealed record LedgerEntry(string Ledger, decimal Amount, bool IsDeemedPositive);
