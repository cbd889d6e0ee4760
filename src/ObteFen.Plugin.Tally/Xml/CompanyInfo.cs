namespace ObteFen.Plugin.Tally.Xml;

/// <summary>The company Tally has loaded, with its high-water master and voucher AlterIDs.</summary>
internal sealed record CompanyInfo(
    string Name,
    long AlterId,
    long VoucherAlterId,
    string? BooksFrom,
    string? Gstin,
    string? State);
