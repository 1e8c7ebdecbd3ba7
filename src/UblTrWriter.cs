/*
 * Turns a UblInvoice into a UBL-TR invoice XML string. Write first runs Validate, which throws
 * ArgumentException at the first missing or malformed field, then sums the line amounts and emits
 * the Invoice element through one XmlWriter. It hands parties, period, tax totals and lines to
 * private helpers that each open and close their own elements. Every helper writes into whatever
 * element is open when it is called, so the call order in Write fixes the element order in the
 * output. Basic and Amount write the single-value cbc elements: Amount rounds money, Number
 * formats rates and quantities.
 */
using System.Globalization;
using System.Text;

namespace Dravidor.Gib;
using System.Xml;

/// <summary>
/// <see cref="UblInvoice"/> kaydını GİB'in UBL-TR e-Fatura XML'ine çevirir.
/// Bölümler <c>Invoice</c> altında şemanın istediği sırayla yazılır.
/// </summary>
public static class UblTrWriter
{
    /// <summary>
    /// The Invoice-2 URI is the root's default namespace; Cac and Cbc are bound to the cac and cbc
    /// prefixes on the root and used for every aggregate and basic element below it.
    /// </summary>
    private const string InvoiceNs = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    private const string Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private const string Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    /// <summary>
    /// Önek (büyük harfle), yıl ve dokuz sıfırdan oluşan yer tutucu fatura numarası.
    /// </summary>
    public static string PlaceholderNumber(string prefix, int year)
        => prefix.ToUpperInvariant() + year.ToString(CultureInfo.InvariantCulture) + "000000000";

    /// <summary>
    /// Şarj işlemini faturada anlatan serbest not. İstasyon adında "stasyonu" yoksa
    /// " İSTASYONU" eklenir.
    /// </summary>
    public static string ChargeNote(string stationNumber, string stationName)
    {
        var ad = stationName.Trim();
        var son = ad.Contains("stasyonu", StringComparison.OrdinalIgnoreCase)
            ? "'nda" : " İSTASYONU'nda";
        return $"Bu fatura, {stationNumber} - {ad}{son} " +
               "yapılan şarj işlemi için düzenlenmiştir.";
    }

    /// <summary>
    /// Rounds to at most four decimals and drops trailing zeros, so 20.00 gives "20", 0.10 gives
    /// "0.1" and 1.23456 gives "1.2346"; used for percents, quantities and allowance rates, not for
    /// money.
    /// </summary>
    private static string Number(decimal value)
        => Math.Round(value, 4, MidpointRounding.AwayFromZero).ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>Faturayı doğrular ve UBL-TR XML'i olarak yazar.</summary>
    public static string Write(UblInvoice invoice)
    {
        // Runs before any XML is written, so an invalid invoice throws and produces no partial
        // output.
        Validate(invoice);
        // Sums use the unrounded line values; rounding happens only in Amount, so a header total
        // is the rounded sum and can differ from the sum of the rounded line figures.
        var taxable = invoice.Lines.Sum(l => l.TaxableAmount);
        var allowance = invoice.Lines.Sum(l => l.AllowanceAmount);
        var tax = invoice.Lines.Sum(l => l.TaxAmount);
        // The allowance is not subtracted here; it is only reported as AllowanceTotalAmount, and
        // payable is the line total plus tax.
        var payable = taxable + tax;

        var settings = new XmlWriterSettings
        {
            Indent = true,
            Encoding = new UTF8Encoding(false),
            OmitXmlDeclaration = false,
        };

        // Utf8StringWriter makes the XML declaration say utf-8 instead of the StringWriter default
        // of utf-16.
        using var sw = new Utf8StringWriter();
        // The XmlWriter is disposed at the end of this block, which flushes it into sw;
        // sw.ToString() below must run after that or the text would be incomplete.
        using (var x = XmlWriter.Create(sw, settings))
        {
            x.WriteStartDocument();
            x.WriteStartElement("Invoice", InvoiceNs);
            // Declaring both prefixes on the root lets every nested cac and cbc element reuse them
            // without repeating namespace declarations.
            x.WriteAttributeString("xmlns", "cac", null, Cac);
            x.WriteAttributeString("xmlns", "cbc", null, Cbc);

            Basic(x, "UBLVersionID", "2.1");
            Basic(x, "CustomizationID", "TR1.2");
            Basic(x, "ProfileID", UblInvoice.ProfileId(invoice.Profile));
            Basic(x, "ID", invoice.Number);
            Basic(x, "CopyIndicator", "false");
            Basic(x, "UUID", invoice.Ettn);
            // Date and time come from the same DateTime, with invariant culture so digits and
            // separators do not depend on the thread culture.
            Basic(x, "IssueDate", invoice.IssuedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            Basic(x, "IssueTime", invoice.IssuedAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
            Basic(x, "InvoiceTypeCode", invoice.TypeCode);
            // Ödenecek tutarın yazıyla gösterimi ("Yalnız #...#").
            Basic(x, "Note", "Yalnız #" + TurkishAmountWords.Of(payable, invoice.Currency) + "#");
            // Serbest notlar listenin sırasıyla gider; boş olanlar atlanır.
            foreach (var note in invoice.Notes ?? Array.Empty<string>())
                if (!string.IsNullOrWhiteSpace(note))
                    Basic(x, "Note", note.Trim());
            Basic(x, "DocumentCurrencyCode", invoice.Currency);
            // Counts every line as given, matching the number of InvoiceLine elements written at
            // the end.
            Basic(x, "LineCountNumeric", invoice.Lines.Count.ToString(CultureInfo.InvariantCulture));

            // InvoicePeriod is written only when a period is supplied; without one the element is
            // left out entirely.
            if (invoice.Period is not null)
                Period(x, invoice.Period);

            Party(x, "AccountingSupplierParty", invoice.Supplier);
            Party(x, "AccountingCustomerParty", invoice.Customer);

            // Lines sharing the same percent, exemption code and exemption reason fold into one
            // TaxSubtotal, in order of first appearance; for example two 20% lines and one 0% line
            // with code 351 give two subtotals.
            TaxTotal(x, invoice.Currency, tax, invoice.Lines
                .GroupBy(l => (l.TaxPercent, l.TaxExemptionReasonCode, l.TaxExemptionReason))
                .Select(g => (g.Key.TaxPercent,
                              TaxableAmount: g.Sum(l => l.TaxableAmount),
                              TaxAmount: g.Sum(l => l.TaxAmount),
                              g.Key.TaxExemptionReasonCode,
                              g.Key.TaxExemptionReason)));

            x.WriteStartElement("cac", "LegalMonetaryTotal", Cac);
            Amount(x, "LineExtensionAmount", taxable, invoice.Currency);
            Amount(x, "TaxExclusiveAmount", taxable, invoice.Currency);
            Amount(x, "TaxInclusiveAmount", payable, invoice.Currency);
            Amount(x, "AllowanceTotalAmount", allowance, invoice.Currency);
            Amount(x, "PayableAmount", payable, invoice.Currency);
            x.WriteEndElement();

            // Line IDs are 1-based and follow the list order.
            var number = 0;
            foreach (var line in invoice.Lines)
                Line(x, ++number, line, invoice.Currency);

            x.WriteEndElement();
            x.WriteEndDocument();
        }
        // Returns the finished document as a string.
        return sw.ToString();
    }

    private static void Validate(UblInvoice invoice)
    {
        // Checks run in a fixed order and the first failure throws, so the message names only the
        // first problem found.
        Require(invoice.Ettn, "ETTN (UUID)");
        Require(invoice.Number, "fatura numarası");
        Require(invoice.TypeCode, "fatura tipi (InvoiceTypeCode)");
        Require(invoice.Currency, "para birimi");
        if (invoice.Lines is null || invoice.Lines.Count == 0)
            throw new ArgumentException("Fatura satırı yok; en az bir satır gerekir.", nameof(invoice));

        ValidateParty(invoice.Supplier, "Satıcı");
        ValidateParty(invoice.Customer, "Alıcı");

        // Only the supplier is held to this rule; a company customer with a blank tax office
        // passes and gets an empty tax office name in Party.
        if (!invoice.Supplier.IsPerson && string.IsNullOrWhiteSpace(invoice.Supplier.TaxOffice))
            throw new ArgumentException(
                "Satıcının vergi dairesi boş; GİB firmada vergi dairesini ister.", nameof(invoice));

        foreach (var line in invoice.Lines)
        {
            Require(line.Description, "satır açıklaması");
            Require(line.UnitCode, "satır birim kodu");
            if (line.AllowanceAmount < 0)
                throw new ArgumentException(
                    $"'{line.Description}' satırında iskonto eksi; iskonto sıfır ya da artı olmalı.", nameof(invoice));
            // Oran kesir olmalı, yüzde değil; %10'luk oran 0.10 olarak verilir.
            if (line.AllowanceRate is { } rate && (rate <= 0 || rate > 1))
                throw new ArgumentException(
                    $"'{line.Description}' satırında iskonto oranı {rate}; 0-1 arası kesir olmalı (%10 için 0.10).",
                    nameof(invoice));
            // Only an exact zero percent needs an exemption code; any other rate passes this check
            // whether or not a code is given.
            if (line.TaxPercent == 0 && string.IsNullOrWhiteSpace(line.TaxExemptionReasonCode))
                throw new ArgumentException(
                    $"'{line.Description}' satırında KDV %0 ama istisna kodu yok; GİB sıfır oranda istisna kodunu (ör. 351) ister.",
                    nameof(invoice));
        }
    }

    private static void ValidateParty(UblParty party, string role)
    {
        var id = party.Identifier;
        // Accepts exactly 10 or 11 digit characters; anything shorter, longer, blank or containing
        // a non-digit is rejected.
        if (string.IsNullOrWhiteSpace(id) || id.Length is not (10 or 11) || !id.All(char.IsDigit))
            throw new ArgumentException(
                $"{role} kimliği '{id}' geçersiz; VKN 10, TCKN 11 hane olmalı.", role);

        // A person needs both first and family names, a company needs Name; the same flag later
        // decides which of Person and PartyName Party writes.
        if (party.IsPerson)
        {
            if (string.IsNullOrWhiteSpace(party.FirstName) || string.IsNullOrWhiteSpace(party.FamilyName))
                throw new ArgumentException($"{role} kişi; ad ve soyad ikisi de gerekir.", role);
        }
        else if (string.IsNullOrWhiteSpace(party.Name))
        {
            throw new ArgumentException($"{role} firma; ünvan gerekir.", role);
        }

        // Only both blank fails; if either is set, Address copies it into the other field.
        if (string.IsNullOrWhiteSpace(party.City) && string.IsNullOrWhiteSpace(party.District))
            throw new ArgumentException(
                $"{role} adresinde şehir yok; GİB şehir ve ilçeyi ister.", role);
    }

    /// <summary>
    /// Null, empty and whitespace-only values all count as missing; the label doubles as the
    /// exception's parameter name.
    /// </summary>
    private static void Require(string? value, string what)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException($"Faturada {what} boş.", what);
    }

    private static void Party(XmlWriter x, string element, UblParty party)
    {
        x.WriteStartElement("cac", element, Cac);
        x.WriteStartElement("cac", "Party", Cac);

        // WebsiteURI, cac:Party altında PartyIdentification'dan önce gelir; boşsa basılmaz.
        if (!string.IsNullOrWhiteSpace(party.WebSite))
            Basic(x, "WebsiteURI", party.WebSite);

        x.WriteStartElement("cac", "PartyIdentification", Cac);
        x.WriteStartElement("cbc", "ID", Cbc);
        // schemeID comes from the party as is, while the identifier text is the value
        // ValidateParty already checked.
        x.WriteAttributeString("schemeID", party.SchemeId);
        x.WriteString(party.Identifier);
        x.WriteEndElement();
        x.WriteEndElement();

        // Ek kimlikler: listedeki her dolu değer için ayrı bir PartyIdentification basılır.
        foreach (var extra in party.ExtraIds ?? Array.Empty<UblPartyId>())
        {
            // Blank extra values are skipped instead of producing an empty ID; non-blank ones are
            // trimmed.
            if (string.IsNullOrWhiteSpace(extra.Value)) continue;
            x.WriteStartElement("cac", "PartyIdentification", Cac);
            x.WriteStartElement("cbc", "ID", Cbc);
            x.WriteAttributeString("schemeID", extra.SchemeId);
            x.WriteString(extra.Value.Trim());
            x.WriteEndElement();
            x.WriteEndElement();
        }

        // Companies get PartyName here; persons instead get a Person element near the end, after
        // Contact.
        if (!party.IsPerson)
        {
            x.WriteStartElement("cac", "PartyName", Cac);
            Basic(x, "Name", party.Name.Trim());
            x.WriteEndElement();
        }

        Address(x, party);

        // Vergi dairesi boşsa kişide "Yok", firmada boş değer yazılır.
        x.WriteStartElement("cac", "PartyTaxScheme", Cac);
        x.WriteStartElement("cac", "TaxScheme", Cac);
        // A company reaching here with a blank tax office can only be the customer, since Validate
        // rejects a supplier company without one.
        Basic(x, "Name", string.IsNullOrWhiteSpace(party.TaxOffice)
            ? (party.IsPerson ? "Yok" : "") : party.TaxOffice.Trim());
        x.WriteEndElement();
        x.WriteEndElement();

        // Contact is written only when phone or email is present, and then holds only the
        // non-blank ones.
        if (!string.IsNullOrWhiteSpace(party.Phone) || !string.IsNullOrWhiteSpace(party.Email))
        {
            x.WriteStartElement("cac", "Contact", Cac);
            if (!string.IsNullOrWhiteSpace(party.Phone)) Basic(x, "Telephone", party.Phone.Trim());
            if (!string.IsNullOrWhiteSpace(party.Email)) Basic(x, "ElectronicMail", party.Email.Trim());
            x.WriteEndElement();
        }

        if (party.IsPerson)
        {
            x.WriteStartElement("cac", "Person", Cac);
            Basic(x, "FirstName", party.FirstName.Trim());
            Basic(x, "FamilyName", party.FamilyName.Trim());
            x.WriteEndElement();
        }

        // Closes Party and then the wrapper element named by the element argument.
        x.WriteEndElement();
        x.WriteEndElement();
    }

    private static void Address(XmlWriter x, UblParty party)
    {
        // When only one of city or district is set, it is used for both; a blank value counts as
        // not set.
        var city = (string.IsNullOrWhiteSpace(party.City) ? party.District ?? "" : party.City).Trim();
        var district = (string.IsNullOrWhiteSpace(party.District) ? party.City ?? "" : party.District).Trim();

        // For example City "Konya" with a blank District writes Konya as both CityName and
        // CitySubdivisionName.
        x.WriteStartElement("cac", "PostalAddress", Cac);
        if (!string.IsNullOrWhiteSpace(party.Street)) Basic(x, "StreetName", party.Street.Trim());
        Basic(x, "CitySubdivisionName", district);
        Basic(x, "CityName", city);
        if (!string.IsNullOrWhiteSpace(party.PostalCode)) Basic(x, "PostalZone", party.PostalCode.Trim());
        x.WriteStartElement("cac", "Country", Cac);
        // Country is written untrimmed and without a blank check, unlike the other address fields.
        Basic(x, "Name", party.Country);
        x.WriteEndElement();
        x.WriteEndElement();
    }

    private static void Period(XmlWriter x, UblPeriod period)
    {
        x.WriteStartElement("cac", "InvoicePeriod", Cac);
        // Start and end are each split into a date and a time element with the same invariant
        // formats as the issue date and time.
        Basic(x, "StartDate", period.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        Basic(x, "StartTime", period.Start.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        Basic(x, "EndDate", period.End.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        Basic(x, "EndTime", period.End.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        x.WriteEndElement();
    }

    /// <summary>
    /// Serves both the invoice-level total and each line's total: total is written as the outer
    /// TaxAmount and each subtotal gets its own TaxSubtotal.
    /// </summary>
    private static void TaxTotal(XmlWriter x, string currency, decimal total, IEnumerable<(decimal Percent, decimal Taxable, decimal Tax, string? ReasonCode, string? Reason)> subtotals)
    {
        x.WriteStartElement("cac", "TaxTotal", Cac);
        // The outer TaxAmount is the passed total, not a sum of the subtotals, so callers must
        // supply matching values.
        Amount(x, "TaxAmount", total, currency);
        foreach (var sub in subtotals)
        {
            x.WriteStartElement("cac", "TaxSubtotal", Cac);
            Amount(x, "TaxableAmount", sub.Taxable, currency);
            Amount(x, "TaxAmount", sub.Tax, currency);
            // Every subtotal is written with sequence 1 and the same KDV tax scheme; only amounts,
            // percent and exemption data vary.
            Basic(x, "CalculationSequenceNumeric", "1");
            Basic(x, "Percent", Number(sub.Percent));
            x.WriteStartElement("cac", "TaxCategory", Cac);
            // İstisna kodu varsa yazılır; neden metni yalnız kodla birlikte gider.
            if (!string.IsNullOrWhiteSpace(sub.ReasonCode))
            {
                Basic(x, "TaxExemptionReasonCode", sub.ReasonCode);
                if (!string.IsNullOrWhiteSpace(sub.Reason))
                    Basic(x, "TaxExemptionReason", sub.Reason);
            }
            x.WriteStartElement("cac", "TaxScheme", Cac);
            Basic(x, "Name", "KDV");
            Basic(x, "TaxTypeCode", "0015");
            x.WriteEndElement();
            x.WriteEndElement();
            // These three closes end TaxScheme, TaxCategory and TaxSubtotal in that order.
            x.WriteEndElement();
        }
        x.WriteEndElement();
    }

    private static void Line(XmlWriter x, int number, UblLine line, string currency)
    {
        x.WriteStartElement("cac", "InvoiceLine", Cac);
        Basic(x, "ID", number.ToString(CultureInfo.InvariantCulture));
        // The line note is optional and trimmed; blank notes are omitted.
        if (!string.IsNullOrWhiteSpace(line.Note)) Basic(x, "Note", line.Note.Trim());
        x.WriteStartElement("cbc", "InvoicedQuantity", Cbc);
        // unitCode is the line's unit code as given; Validate has already ensured it is not blank.
        x.WriteAttributeString("unitCode", line.UnitCode);
        x.WriteString(Number(line.Quantity));
        x.WriteEndElement();
        Amount(x, "LineExtensionAmount", line.TaxableAmount, currency);

        // A zero allowance writes no AllowanceCharge; negative values never reach here because
        // Validate rejects them.
        if (line.AllowanceAmount > 0)
        {
            // İskonto sırası: MultiplierFactorNumeric, sonra Amount, sonra BaseAmount.
            x.WriteStartElement("cac", "AllowanceCharge", Cac);
            Basic(x, "ChargeIndicator", "false");
            if (line.AllowanceRate is { } rate)
                Basic(x, "MultiplierFactorNumeric", Number(rate));
            Amount(x, "Amount", line.AllowanceAmount, currency);
            // BaseAmount rebuilds the pre-discount amount: taxable 90 with allowance 10 gives base
            // 100, and a rate of 0.10 is written as "0.1".
            Amount(x, "BaseAmount", line.TaxableAmount + line.AllowanceAmount, currency);
            x.WriteEndElement();
        }

        // Each line carries its own TaxTotal with a single subtotal built from that line alone.
        TaxTotal(x, currency, line.TaxAmount, new[]
        {
            (line.TaxPercent, line.TaxableAmount, line.TaxAmount, line.TaxExemptionReasonCode, line.TaxExemptionReason)
        });

        x.WriteStartElement("cac", "Item", Cac);
        Basic(x, "Name", line.Description.Trim());
        if (!string.IsNullOrWhiteSpace(line.SerialId))
        {
            // Seri numarası Item altında ItemInstance → SerialID olarak yazılır.
            x.WriteStartElement("cac", "ItemInstance", Cac);
            Basic(x, "SerialID", line.SerialId.Trim());
            x.WriteEndElement();
        }
        x.WriteEndElement();

        x.WriteStartElement("cac", "Price", Cac);
        // Unit price keeps four decimals, so 1.23456 is written as "1.2346", while other money
        // amounts use two.
        Amount(x, "PriceAmount", line.UnitPrice, currency, decimals: 4);
        x.WriteEndElement();

        x.WriteEndElement();
    }

    private static void Basic(XmlWriter x, string name, string value)
    {
        // Writes one cbc element with text content; WriteString escapes any markup characters in
        // the value.
        x.WriteStartElement("cbc", name, Cbc);
        x.WriteString(value);
        x.WriteEndElement();
    }

    private static void Amount(XmlWriter x, string name, decimal value, string currency, int decimals = 2)
    {
        x.WriteStartElement("cbc", name, Cbc);
        x.WriteAttributeString("currencyID", currency);
        // Rounds half away from zero and pads to a fixed number of decimals: 7.005 becomes "7.01"
        // and 3 becomes "3.00" with the default two.
        x.WriteString(Math.Round(value, decimals, MidpointRounding.AwayFromZero).ToString(
            "F" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
        x.WriteEndElement();
    }

    /// <summary>UTF-8 beyanlı <see cref="StringWriter"/>; varsayılan UTF-16 beyanı hoş değil.</summary>
    private sealed class Utf8StringWriter : StringWriter
    {
        /// <summary>
        /// XmlWriter takes the encoding named in the declaration from this property;
        /// UTF8Encoding(false) means no byte-order mark.
        /// </summary>
        public override Encoding Encoding => new UTF8Encoding(false);
    }
}
