using System.Security;

namespace ObteFen.Plugin.Tally.Xml;

/// <summary>
/// The request envelopes posted to Tally's XML server: exports of the company and of the vouchers
/// and masters changed since an AlterID (TDL collections, inline), and the import of what
/// VoucherBuilder builds.
/// </summary>
internal static class TallyEnvelopes
{
    /// <summary>Escapes XML text and attribute values.</summary>
    public static string Esc(string? s) => SecurityElement.Escape(s ?? "");

    public static string Header(string request, string type, string id) =>
        $"<HEADER><VERSION>1</VERSION><TALLYREQUEST>{request}</TALLYREQUEST><TYPE>{type}</TYPE><ID>{Esc(id)}</ID></HEADER>";

    public static string Company() => Export("ObteFenCompany",
        "<COLLECTION NAME=\"ObteFenCompany\"><TYPE>Company</TYPE><FILTERS>ObteFenCurrent</FILTERS>" +
        "<FETCH>NAME, ALTMASTERID, ALTVOUCHERID, BOOKSFROM, STARTINGFROM, GSTREGISTRATIONNUMBER, STATENAME</FETCH></COLLECTION>" +
        "<SYSTEM TYPE=\"Formulae\" NAME=\"ObteFenCurrent\">$NAME = ##SVCURRENTCOMPANY</SYSTEM>");

    /// <summary>Vouchers whose AlterID is at or past <paramref name="sinceAlterId"/>: the high-water
    /// one comes again, and the cursor's recent keys drop it.</summary>
    public static string Vouchers(long sinceAlterId) => Export("ObteFenVouchers",
        "<COLLECTION NAME=\"ObteFenVouchers\"><TYPE>Voucher</TYPE><FILTERS>ObteFenSince</FILTERS>" +
        "<FETCH>*, ALLLEDGERENTRIES.LIST, ALLINVENTORYENTRIES.LIST</FETCH></COLLECTION>" +
        $"<SYSTEM TYPE=\"Formulae\" NAME=\"ObteFenSince\">$ALTERID &gt;= {sinceAlterId}</SYSTEM>");

    /// <summary>Masters of one kind (Ledger, StockItem, ...) at or past <paramref name="sinceAlterId"/>.</summary>
    public static string Masters(string kind, long sinceAlterId) => Export("ObteFenMasters",
        $"<COLLECTION NAME=\"ObteFenMasters\"><TYPE>{Esc(kind)}</TYPE><FILTERS>ObteFenSince</FILTERS><FETCH>*</FETCH></COLLECTION>" +
        $"<SYSTEM TYPE=\"Formulae\" NAME=\"ObteFenSince\">$ALTERID &gt;= {sinceAlterId}</SYSTEM>");

    /// <summary>Imports one VOUCHER or LEDGER element; <paramref name="id"/> is "Vouchers" or "All Masters".</summary>
    public static string Import(string id, string body) =>
        $"<ENVELOPE>{Header("Import", "Data", id)}<BODY><DESC></DESC><DATA><TALLYMESSAGE>\n{body}\n</TALLYMESSAGE></DATA></BODY></ENVELOPE>";

    private static string Export(string id, string tdl) =>
        $"<ENVELOPE>{Header("Export", "Collection", id)}<BODY><DESC><STATICVARIABLES>" +
        "<SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT></STATICVARIABLES>" +
        $"<TDL><TDLMESSAGE>{tdl}</TDLMESSAGE></TDL></DESC></BODY></ENVELOPE>";
}
