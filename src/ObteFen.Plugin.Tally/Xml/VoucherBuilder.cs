using System.Globalization;
using System.Text;
using System.Text.Json;

namespace ObteFen.Plugin.Tally.Xml;

/// <summary>
/// Builds a TallyMessage for a voucher or ledger the edge is told to push. Deliberately schema-light: it writes
/// the standard DE fields, emits the element with ACTION, OBJVIEW and (when given) REMOTEID, and lets callers
/// pass extra scalar TDL tags through — real TDL differs wildly per industry and we cannot enumerate them.
///
/// ACTION semantics are relied on exactly: Create inserts a new object, Alter replaces the fields of a matched
/// one (matching by REMOTEID, then NAME, then GUID), Cancel cancels. ALTERID is not carried — Tally only honours
/// it for a destructive import after a data conflict, which belongs to a deliberate sync, not normal submission.
/// </summary>
internal static class VoucherBuilder
{
    /// <summary>
    /// Voucher payload (everything after TallyEnvelopes.Header) → the XML for one &lt;VOUCHER&gt; element.
    /// </summary>
    public static string BuildVoucher(JsonElement v)
    {
        var action = Str(v, "action") ?? "Create";
        var type   = Str(v, "voucherType") ?? Str(v, "vchType")
                     ?? throw new VoucherBuildException("voucherType is required (e.g. \"Sales\", \"Payment\").");

        var date = ParseDate(Str(v, "date"))
                   ?? throw new VoucherBuildException("date is required and must be yyyy-MM-dd or yyyyMMdd.");

        // effectiveDate is deliberately NOT `date`. A voucher's DATE identifies the object — the import keys on
        // remote-id + type + voucher number + DATE, so a date-shifted copy of the same voucher pushed as DATE
        // is refused on exactly that key. A backdate is therefore carried as EFFECTIVEDATE, which Tally applies
        // for GST/accounting purposes.
        var effective = ParseDate(Str(v, "effectiveDate"));

        var sb = new StringBuilder();

        var remote = Str(v, "guid");
        // An empty guid emits no REMOTEID, so an Alter can then only match by NAME or GUID.
        var rid = remote is { Length: > 0 } ? $" REMOTEID=\"{TallyEnvelopes.Esc(remote)}\"" : "";

        // OBJVIEW picks the screen Tally imports against; default by voucher family.
        var view = Str(v, "view") ?? DefaultView(type);
        sb.AppendLine($"        <VOUCHER{rid} VCHTYPE=\"{TallyEnvelopes.Esc(type)}\" ACTION=\"{TallyEnvelopes.Esc(action)}\" OBJVIEW=\"{TallyEnvelopes.Esc(view)}\">");
        // The order here is forced, not aesthetic: DATE and EFFECTIVEDATE go straight after the opening tag.
        // Placed near the end, after VOUCHERNUMBER, Tally ignores them and records the importing session's
        // system date instead.
        sb.AppendLine($"          <DATE>{date.ToString("yyyyMMdd")}</DATE>");
        // An effectiveDate that fails to parse gives null and is silently left out, unlike DATE,
        // which throws.
        if (effective is { } effectiveDate)
            sb.AppendLine($"          <EFFECTIVEDATE>{effectiveDate.ToString("yyyyMMdd")}</EFFECTIVEDATE>");
        sb.AppendLine($"          <VOUCHERTYPENAME>{TallyEnvelopes.Esc(type)}</VOUCHERTYPENAME>");
        Append(sb, "VOUCHERNUMBER", Str(v, "voucherNumber"));
        Append(sb, "PARTYLEDGERNAME", Str(v, "partyLedger"));
        // PARTYNAME falls back to the party ledger name when no separate display name is given.
        Append(sb, "PARTYNAME",        Str(v, "partyName") ?? Str(v, "partyLedger"));
        Append(sb, "REFERENCE",        Str(v, "reference"));
        if (ParseDate(Str(v, "referenceDate")) is { } refDate)
            sb.AppendLine($"          <REFERENCEDATE>{refDate.ToString("yyyyMMdd")}</REFERENCEDATE>");
        Append(sb, "NARRATION", Str(v, "narration"));

        // ACTION keeps the caller's casing, but this check ignores case, so "cancel" still adds
        // ISCANCELLED.
        if (action.Equals("Cancel", StringComparison.OrdinalIgnoreCase))
            sb.AppendLine("          <ISCANCELLED>Yes</ISCANCELLED>");

        // Optional PASSTHROUGH: extra scalar fields the caller wants emitted verbatim.
        // Shape: { "fields": { "STATENAME": "Karnataka", "PARTYGSTIN": "29…" } } — keys are emitted upper-cased.
        if (v.TryGetProperty("fields", out var fields) && fields.ValueKind == JsonValueKind.Object)
            foreach (var f in fields.EnumerateObject())
                Append(sb, f.Name.ToUpperInvariant(), Scalar(f.Value));

        // Ledger and inventory lists follow all scalar header fields, including passthrough ones.
        // A passthrough key that repeats a standard tag emits that tag a second time.
        foreach (var e in Lines(v, "entries"))
            AppendLedgerEntry(sb, e);

        foreach (var i in Lines(v, "inventory"))
            AppendInventoryEntry(sb, i);

        sb.AppendLine("        </VOUCHER>");
        // TrimEnd drops the final newline so the caller controls how elements are joined.
        return sb.ToString().TrimEnd();
    }

    /// <summary>Ledger master payload → the XML for one &lt;LEDGER&gt; element.</summary>
    public static string BuildLedger(JsonElement l)
    {
        var name   = Str(l, "name") ?? throw new VoucherBuildException("Ledger name is required.");
        var parent = Str(l, "parent") ?? "Sundry Debtors";
        var sb = new StringBuilder();
        sb.AppendLine($"        <LEDGER NAME=\"{TallyEnvelopes.Esc(name)}\" ACTION=\"{TallyEnvelopes.Esc(Str(l, "action") ?? "Create")}\">");
        sb.AppendLine($"          <NAME>{TallyEnvelopes.Esc(name)}</NAME>");
        sb.AppendLine($"          <PARENT>{TallyEnvelopes.Esc(parent)}</PARENT>");
        Append(sb, "PARTYGSTIN",              Str(l, "gstin"));
        // When the registration type is absent, Regular is assumed only if a GSTIN is present.
        Append(sb, "GSTREGISTRATIONTYPE",     Str(l, "gstRegistrationType") ?? (string.IsNullOrEmpty(Str(l, "gstin")) ? null : "Regular"));
        Append(sb, "LEDGERPHONE", Str(l, "phone"));
        Append(sb, "EMAIL",       Str(l, "email"));
        Append(sb, "STATENAME",   Str(l, "state"));
        Append(sb, "PINCODE",     Str(l, "pincode"));
        Append(sb, "COUNTRYNAME", Str(l, "country") ?? "India");
        Append(sb, "INCOMETAXNUMBER", Str(l, "pan"));
        // An array becomes an ADDRESS.LIST with one line per scalar element. Non-scalar elements
        // are skipped, but the list tags are still written.
        if (l.TryGetProperty("address", out var addr) && addr.ValueKind == JsonValueKind.Array)
        {
            sb.AppendLine("          <ADDRESS.LIST TYPE=\"String\">");
            foreach (var line in addr.EnumerateArray())
                Append(sb, "ADDRESS", Scalar(line), "            ");
            sb.AppendLine("          </ADDRESS.LIST>");
        }
        else
        {
            // A non-array address is taken as a single scalar. An object yields nothing.
            Append(sb, "ADDRESS", Str(l, "address"));
        }
        sb.AppendLine("        </LEDGER>");
        return sb.ToString().TrimEnd();
    }

    // ---- sections ----------------------------------------------------------

    /// <summary>
    /// One ledger posting. Debit rows are negative and Credit rows positive in Tally's own sign convention.
    /// Callers usually pass a signed amount; if they pass `isDebit` instead, the sign is derived.
    /// </summary>
    static void AppendLedgerEntry(StringBuilder sb, JsonElement e)
    {
        var ledger = Str(e, "ledger") ?? Str(e, "ledgerName")
                     ?? throw new VoucherBuildException("Every entry needs a \"ledger\" name.");

        var amount = Num(e, "amount") ?? throw new VoucherBuildException($"Entry for '{ledger}' has no amount.");
        // An explicit isDebit boolean wins over the amount's sign. Without it, a negative amount
        // marks a debit. So amount -500 with isDebit false posts +500, and amount 500 with no
        // isDebit posts +500.
        bool deemedPositive;
        if (e.TryGetProperty("isDebit", out var isDebitEl) && isDebitEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
            deemedPositive = isDebitEl.GetBoolean();
        else
            deemedPositive = amount < 0;

        // Taking Math.Abs first means the emitted sign depends only on deemedPositive. A debit of
        // 500 or -500 always becomes AMOUNT -500 with ISDEEMEDPOSITIVE Yes.
        var signed = deemedPositive ? -Math.Abs(amount) : Math.Abs(amount);

        sb.AppendLine("          <ALLLEDGERENTRIES.LIST>");
        sb.AppendLine($"            <LEDGERNAME>{TallyEnvelopes.Esc(ledger)}</LEDGERNAME>");
        sb.AppendLine($"            <ISDEEMEDPOSITIVE>{(deemedPositive ? "Yes" : "No")}</ISDEEMEDPOSITIVE>");
        // Fmt keeps at most four decimal places, so 1234.56789 is written as 1234.5679 and 10.50
        // as 10.5.
        sb.AppendLine($"            <AMOUNT>{Fmt(signed)}</AMOUNT>");
        if (Str(e, "billReference") is { Length: > 0 } bill)
        {
            sb.AppendLine("            <BILLALLOCATIONS.LIST>");
            sb.AppendLine($"              <NAME>{TallyEnvelopes.Esc(bill)}</NAME>");
            sb.AppendLine($"              <BILLTYPE>{TallyEnvelopes.Esc(Str(e, "billType") ?? "New Ref")}</BILLTYPE>");
            // The bill allocation repeats the signed posting amount, so a bill reference always
            // carries the entry's full value.
            sb.AppendLine($"              <AMOUNT>{Fmt(signed)}</AMOUNT>");
            sb.AppendLine("            </BILLALLOCATIONS.LIST>");
        }
        sb.AppendLine("          </ALLLEDGERENTRIES.LIST>");
    }

    /// <summary>One stock line. Quantity strings are submitted with their unit appended, Tally's way.</summary>
    static void AppendInventoryEntry(StringBuilder sb, JsonElement i)
    {
        var item = Str(i, "item") ?? Str(i, "stockItemName")
                   ?? throw new VoucherBuildException("Every inventory line needs an \"item\" name.");

        var qty  = Num(i, "quantity") ?? Num(i, "qty");
        var unit = Str(i, "unit");
        var rate = Num(i, "rate");
        var amt  = Num(i, "amount");

        sb.AppendLine("          <ALLINVENTORYENTRIES.LIST>");
        sb.AppendLine($"            <STOCKITEMNAME>{TallyEnvelopes.Esc(item)}</STOCKITEMNAME>");
        // Inventory lines are always ISDEEMEDPOSITIVE No, and the amount is written as given, with
        // no sign derivation as in ledger entries.
        sb.AppendLine("            <ISDEEMEDPOSITIVE>No</ISDEEMEDPOSITIVE>");
        if (qty is not null)
        {
            // Quantity 2.5 with unit "Nos" becomes "2.5 Nos". With no unit it is just "2.5". The
            // same text fills both ACTUALQTY and BILLEDQTY.
            var q = unit is { Length: > 0 } u ? $"{Fmt(qty.Value)} {u}" : Fmt(qty.Value);
            sb.AppendLine($"            <ACTUALQTY>{TallyEnvelopes.Esc(q)}</ACTUALQTY>");
            sb.AppendLine($"            <BILLEDQTY>{TallyEnvelopes.Esc(q)}</BILLEDQTY>");
        }
        // The rate gets the unit as a suffix, so 120 with "Nos" becomes "120/Nos".
        if (rate is not null)  sb.AppendLine($"            <RATE>{Fmt(rate.Value)}{(unit is { Length: > 0 } ? "/" + TallyEnvelopes.Esc(unit) : "")}</RATE>");
        if (amt is not null)  sb.AppendLine($"            <AMOUNT>{Fmt(amt.Value)}</AMOUNT>");
        Append(sb, "GODOWNNAME",  Str(i, "godown"), "            ");
        Append(sb, "BATCHNAME",   Str(i, "batch"), "            ");
        if (Str(i, "ledger") is { Length: > 0 } ledger)
        {
            sb.AppendLine("            <ACCOUNTINGALLOCATIONS.LIST>");
            sb.AppendLine($"              <LEDGERNAME>{TallyEnvelopes.Esc(ledger)}</LEDGERNAME>");
            sb.AppendLine("              <ISDEEMEDPOSITIVE>No</ISDEEMEDPOSITIVE>");
            if (amt is not null) sb.AppendLine($"              <AMOUNT>{Fmt(amt.Value)}</AMOUNT>");
            sb.AppendLine("            </ACCOUNTINGALLOCATIONS.LIST>");
        }
        sb.AppendLine("          </ALLINVENTORYENTRIES.LIST>");
    }

    /// <summary>
    /// Tally's OBJVIEW controls which screen the voucher imports against. Sales/Purchase/Credit/Debit
    /// Note → Invoice Voucher View; Payment/Receipt/Journal/Contra and anything else → Accounting Voucher View.
    /// </summary>
    static string DefaultView(string voucherType) => voucherType.Trim().ToLowerInvariant() switch
    {
        "sales" or "purchase" or "credit note" or "debit note" => "Invoice Voucher View",
        "payment" or "receipt" or "journal" or "contra"        => "Accounting Voucher View",
        _                                                      => "Accounting Voucher View",
    };

    // ---- element + scalar access ------------------------------------------

    static IEnumerable<JsonElement> Lines(JsonElement v, string name)
        => v.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array
            ? arr.EnumerateArray()
            : Enumerable.Empty<JsonElement>();

    /// <summary>Emits a non-empty tag; an empty value is omitted rather than clearing a field.</summary>
    static void Append(StringBuilder sb, string tag, string? value, string indent = "          ")
    {
        // A whitespace-only value counts as empty. Because of this, an Alter cannot blank an
        // existing field by sending "".
        if (string.IsNullOrWhiteSpace(value)) return;
        sb.AppendLine($"{indent}<{tag}>{TallyEnvelopes.Esc(value)}</{tag}>");
    }

    static string? Str(JsonElement o, string name)
        => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) ? Scalar(v) : null;

    /// <summary>
    /// Booleans become Yes/No, Tally's flag spelling. Numbers keep their raw JSON text, so 12.50
    /// stays "12.50". Null, array and object values yield null, and the tag is then omitted.
    /// </summary>
    static string? Scalar(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String                        => v.GetString(),
        JsonValueKind.Number                        => v.ToString(),
        JsonValueKind.True                          => "Yes",
        JsonValueKind.False                         => "No",
        _                                           => null,
    };

    /// <summary>
    /// The number must fit a decimal, or the result is null. A string number is read with the
    /// invariant culture, so "1,234.50" gives 1234.50, but "1e3" as a string is rejected. For an
    /// entry amount, null becomes the "no amount" error.
    /// </summary>
    static decimal? Num(JsonElement o, string name)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.Number => v.TryGetDecimal(out var d) ? d : null,
            JsonValueKind.String => decimal.TryParse(v.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null,
            _                    => null,
        };
    }

    /// <summary>Tally numerics: plain decimals, no thousands separators, up to 4 places used in practice.</summary>
    static string Fmt(decimal d) => d.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>Accepts yyyy-MM-dd (edge convention), yyyyMMdd (Tally convention) and a few other common shapes.</summary>
    internal static DateTime? ParseDate(string? s)
    {
        // Exact formats are tried first, then a general invariant-culture parse. "5/3/2024"
        // matches d/M/yyyy as 5 March. Any time part is dropped later when the date is written as
        // yyyyMMdd.
        s = s?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        string[] formats = ["yyyy-MM-dd", "yyyyMMdd", "dd-MM-yyyy", "d/M/yyyy", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssK"];
        return DateTime.TryParseExact(s, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
             ? d
             : DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : null;
    }
}

/// <summary>
/// Raised for missing required input: voucher type, date, ledger name, entry ledger or amount, or
/// inventory item.
/// </summary>
internal sealed class VoucherBuildException(string message) : Exception(message);
