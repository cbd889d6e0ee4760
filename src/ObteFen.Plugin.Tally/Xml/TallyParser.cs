using System.Globalization;
using System.Xml.Linq;

namespace ObteFen.Plugin.Tally.Xml;

/// <summary>
/// Converts the element-rich XML Tally emits into the edge's typed records. Works off local element names so
/// it copes with the TDL dialects (&lt;VOUCHER&gt; vs &lt;TALLYMESSAGE&gt;&lt;VOUCHER&gt;, namespaced or not) —
/// root is searched for anywhere by name rather than walked by a fixed path.
/// </summary>
internal static class TallyParser
{
    public static CompanyInfo? ParseCompany(XDocument doc)
    {
        var node = Descendants(doc.Root, "COMPANY").FirstOrDefault();
        if (node is null) return null;

        var name = Value(node, "NAME") ?? Attr(node, "NAME");
        if (string.IsNullOrWhiteSpace(name)) return null;

        return new CompanyInfo(
            Name:            name.Trim(),
            AlterId:         Long(Value(node, "ALTMASTERID")),
            VoucherAlterId:  Long(Value(node, "ALTVOUCHERID")),
            BooksFrom:       Value(node, "BOOKSFROM") ?? Value(node, "STARTINGFROM"),
            Gstin:           Value(node, "GSTREGISTRATIONNUMBER"),
            State:           Value(node, "STATENAME"));
    }

    public static List<TallyVoucher> ParseVouchers(XDocument doc)
    {
        var vouchers = new List<TallyVoucher>();
        foreach (var node in Descendants(doc.Root, "VOUCHER"))
        {
            var ledgers = new List<LedgerEntry>();
            foreach (var line in Descendants(node, "ALLLEDGERENTRIES.LIST")
                                 .Concat(Descendants(node, "LEDGERENTRIES.LIST")))
            {
                var ledgerName = Value(line, "LEDGERNAME");
                if (string.IsNullOrWhiteSpace(ledgerName)) continue;
                ledgers.Add(new LedgerEntry(ledgerName.Trim(),
                                            Decimal(Value(line, "AMOUNT")) ?? 0m,
                                            Bool(Value(line, "ISDEEMEDPOSITIVE"))));
            }

            var items = new List<InventoryEntry>();
            foreach (var line in Descendants(node, "ALLINVENTORYENTRIES.LIST")
                                 .Concat(Descendants(node, "INVENTORYENTRIES.LIST")))
            {
                var item = Value(line, "STOCKITEMNAME");
                if (string.IsNullOrWhiteSpace(item)) continue;
                var (qty, unit) = Quantity(Value(line, "ACTUALQTY") ?? Value(line, "BILLEDQTY"));
                items.Add(new InventoryEntry(item.Trim(), qty, unit,
                                             Decimal(Value(line, "RATE")),
                                             Decimal(Value(line, "AMOUNT")),
                                             Value(line, "GODOWNNAME"),
                                             Value(line, "BATCHNAME")));
            }

            vouchers.Add(new TallyVoucher(
                Guid:          Value(node, "GUID")?.Trim(),
                AlterId:       Long(Value(node, "ALTERID")),
                MasterId:      Long(Value(node, "MASTERID")),
                Date:          Date(Value(node, "DATE")),
                VoucherType:   Value(node, "VOUCHERTYPENAME") ?? Attr(node, "VCHTYPE"),
                VoucherNumber: Value(node, "VOUCHERNUMBER"),
                PartyLedger:   Value(node, "PARTYLEDGERNAME") ?? Value(node, "PARTYNAME"),
                Narration:     Value(node, "NARRATION"),
                Reference:     Value(node, "REFERENCE"),
                IsCancelled:   Bool(Value(node, "ISCANCELLED")),
                IsOptional:    Bool(Value(node, "ISOPTIONAL")),
                Entries:       ledgers,
                Inventory:     items));
        }
        return vouchers;
    }

    public static List<TallyMaster> ParseMasters(XDocument doc, string elementName, string kind)
    {
        var masters = new List<TallyMaster>();
        foreach (var node in Descendants(doc.Root, elementName))
        {
            var name = Value(node, "NAME") ?? Attr(node, "NAME");
            if (string.IsNullOrWhiteSpace(name)) continue;

            // Every scalar the master carries, as a flat dictionary — ledger PARENT/GSTIN/BALANCE, the lot.
            // The local leg reads exactly this; nothing here is shaped for a ledger (or stock item, or unit)
            // alone, which is what keeps the payload kind up to the agent.
            var fields = new Dictionary<string, object?>();
            foreach (var field in node.Elements())
            {
                if (field.HasElements) continue; // structured sub-trees are read explicitly below.
                var key = FieldKey(field.Name.LocalName);
                if (key is "name" or "alterid" or "masterid" or "guid") continue;
                var text = field.Value.Trim();
                if (text.Length > 0) fields[key] = text;
            }

            // Tax arrives in Tally's GST detail list, not as a flat field: a stock item carries HSN + taxability
            // in GSTDETAILS.LIST and the applicable rate in its RATEDETAILS.LIST (the entry for "IGST" holds the
            // whole-number rate the UI shows as e.g. "5"). Surfacing just hsnCode + gstRate + taxability is
            // faithful — those are exactly what Tally captured — and lets a publish / purchase bill resolve
            // taxability from a synced item instead of defaulting.
            var gst = Descendants(node, "GSTDETAILS.LIST").FirstOrDefault();
            if (gst is not null)
            {
                var hsn = Value(gst, "HSNCODE");
                if (hsn is { Length: > 0 }) fields["hsnCode"] = hsn;
                var taxability = Value(gst, "TAXABILITY");
                if (taxability is { Length: > 0 }) fields["taxability"] = taxability;
                var igstRate = Descendants(gst, "RATEDETAILS.LIST")
                    .FirstOrDefault(r => Value(r, "GSTRATEDUTYHEAD")?.Contains("IGST", StringComparison.OrdinalIgnoreCase) == true);
                if (igstRate is not null && Decimal(Value(igstRate, "GSTRATE")) is { } rate)
                    fields["gstRate"] = rate;
            }

            masters.Add(new TallyMaster(
                Kind:     kind,
                Name:     name.Trim(),
                AlterId:  Long(Value(node, "ALTERID")),
                MasterId: Long(Value(node, "MASTERID")),
                Guid:     Value(node, "GUID")?.Trim(),
                Fields:   fields));
        }
        return masters;
    }

    public static ImportResult ParseImportResult(XDocument doc)
    {
        var root = doc.Root;
        var errors = Descendants(root, "LINEERROR")
                        .Select(e => e.Value.Trim())
                        .Where(s => s.Length > 0)
                        .ToList();
        return new ImportResult(
            Created:  (int)Long(Value(root, "CREATED")),
            Altered:  (int)Long(Value(root, "ALTERED")),
            Deleted:  (int)Long(Value(root, "DELETED")),
            Ignored:  (int)Long(Value(root, "IGNORED")),
            Errors:   (int)Long(Value(root, "ERRORS")) + (int)Long(Value(root, "EXCEPTIONS")),
            Messages: errors);
    }

    // ---- helpers -----------------------------------------------------------

    static IEnumerable<XElement> Descendants(XElement? root, string localName)
        => root is null ? Array.Empty<XElement>()
                        : root.Descendants().Where(e => e.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase));

    /// <summary>First direct-text child matching local name, anywhere under <paramref name="parent"/> if not immediate.</summary>
    static string? Value(XElement? parent, string localName)
    {
        if (parent is null) return null;
        foreach (var child in parent.Elements())
        {
            if (!child.HasElements && child.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase))
            {
                var v = child.Value.Trim();
                if (v.Length > 0) return v;
            }
        }
        // Fall back to a deeper search for shapes that nest the value one level down.
        foreach (var e in parent.Descendants())
        {
            if (e.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase) && !e.HasElements)
            {
                var v = e.Value.Trim();
                if (v.Length > 0) return v;
            }
        }
        return null;
    }

    static string? Attr(XElement e, string name)
        => e.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;

    static long Long(string? s) => long.TryParse(s?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

    static bool Bool(string? s)
        => s is not null && (s.Trim().Equals("Yes", StringComparison.OrdinalIgnoreCase) || s.Trim() == "1");

    static DateTime? Date(string? s)
    {
        s = s?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        string[] formats = ["yyyyMMdd", "d-MMM-yyyy", "dd-MM-yyyy", "yyyy-MM-dd"];
        return DateTime.TryParseExact(s, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d
             : DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d
             : null;
    }

    /// <summary>Parses Tally numerics — reads the leading signed number, drops commas and ignores trailing text.</summary>
    static decimal? Decimal(string? s)
    {
        s = s?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        var i = 0; if (i < s.Length && (s[i] == '-' || s[i] == '+')) i++;
        while (i < s.Length && (char.IsAsciiDigit(s[i]) || s[i] == '.' || s[i] == ',')) i++;
        return decimal.TryParse(s[..i].Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>Splits a Tally quantity like "5 Kgs" into its number and unit.</summary>
    static (decimal? Qty, string? Unit) Quantity(string? s)
    {
        var n = Decimal(s);
        if (n is null) return (null, null);
        var t = s!.Trim();
        var i = 0; if (i < t.Length && (t[i] == '-' || t[i] == '+')) i++;
        while (i < t.Length && (char.IsAsciiDigit(t[i]) || t[i] == '.' || t[i] == ',')) i++;
        var unit = t[i..].Trim();
        return (n, unit.Length > 0 ? unit : null);
    }

    // Tally element local names become the metadata key names: dots removed and lower-cased,
    // e.g. MAILINGNAME→mailingname, OPENINGBALANCE→openingbalance.
    static string FieldKey(string name)
    {
        name = name.Replace(".", "");
        return name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name[1..].ToLowerInvariant();
    }
}
