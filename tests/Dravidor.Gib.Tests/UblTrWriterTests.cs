/*
 * Builds invoices through the shared Invoice factory, writes them with UblTrWriter and parses the
 * XML back to check specific UBL elements. IntegratorHost also uses the same factory. Covers
 * discounts, tax exemption, person buyers, tax subtotal grouping, input validation and the small
 * text helpers.
 */
using System.Xml.Linq;

namespace Dravidor.Gib.Tests;

public class UblTrWriterTests
{
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    /// <summary>
    /// An 11-character buyer id becomes a person party, and any other length a company with a tax
    /// office. With no lines given, a single discounted 20% line is used.
    /// </summary>
    internal static UblInvoice Invoice(string number = "DRV2026000000000", string buyer = "12345678901", params UblLine[] lines) => new(
        "3f1c0c43-8f0e-4d2e-9a51-1d1b6c8e2a10", number, UblProfile.Basic, "SATIS",
        new DateTime(2026, 3, 1, 14, 30, 0), "TRY",
        UblParty.Company("1234567890", "Dravidor Enerji A.Ş.", "Atatürk Cad. 1", "Çankaya", "Ankara", "06100", taxOffice: "Kavaklıdere"),
        buyer.Length == 11
            ? UblParty.Person(buyer, "Ayşe Nur Yılmaz", "Gül Sok. 2", "Kadıköy", "İstanbul", "34710")
            : UblParty.Company(buyer, "Alıcı Ltd.", "Gül Sok. 2", "Kadıköy", "İstanbul", "34710", taxOffice: "Kadıköy"),
        lines.Length > 0 ? lines : [new UblLine("Şarj hizmeti", 10, "KWH", 10m, 90m, 20m, 18m, AllowanceAmount: 10m, AllowanceRate: 0.10m)],
        ["Şarj notu"]);

    [Fact]
    public void Write_CompanySellerPersonBuyer_WritesDiscountExemptionAndNote()
    {
        // First line: 10 × 10 = 100, less the 10 allowance = 90, with 18 tax. Second line: 5,
        // exempt with code 351. Payable is 90 + 18 + 5 = 113.
        var invoice = Invoice(lines:
        [
            new UblLine("Şarj hizmeti", 10, "KWH", 10m, 90m, 20m, 18m, AllowanceAmount: 10m, AllowanceRate: 0.10m),
            new UblLine("Bağış", 1, "C62", 5m, 5m, 0m, 0m, "351", "KDV istisna olmayan diğer"),
        ]);

        var xml = XDocument.Parse(UblTrWriter.Write(invoice));
        string[] Values(string name) => xml.Descendants(Cbc + name).Select(e => e.Value).ToArray();

        Assert.Equal("TEMELFATURA", Values("ProfileID")[0]);
        // The spelled total note comes first, wrapped in "Yalnız #…#", before the invoice's own
        // notes.
        Assert.Equal(["Yalnız #YüzOnÜçTürkLirası#", "Şarj notu"], Values("Note"));
        // The 11-digit buyer is written with scheme TCKN.
        Assert.Contains(xml.Descendants(Cbc + "ID"), e => (string?)e.Attribute("schemeID") == "TCKN" && e.Value == "12345678901");
        // The person name is split at its last space into first and family name.
        Assert.Equal(["Ayşe Nur", "Yılmaz"], [Values("FirstName")[0], Values("FamilyName")[0]]);
        // The multiplier is written without trailing zeros, while amounts always carry two
        // decimals.
        Assert.Equal(["0.1", "10.00", "100.00"], [Values("MultiplierFactorNumeric")[0], Values("Amount")[0], Values("BaseAmount")[0]]);
        Assert.Equal("351", Values("TaxExemptionReasonCode")[0]);
        Assert.Equal("113.00", Values("PayableAmount")[0]);

        // With a blank city, the buyer's CityName, the last one written, falls back to its
        // district.
        var blankCity = invoice with { Customer = invoice.Customer with { City = " " } };
        Assert.Equal("Kadıköy", XDocument.Parse(UblTrWriter.Write(blankCity)).Descendants(Cbc + "CityName").Last().Value);
    }

    [Fact]
    public void Write_RefusesInvalidInvoices()
    {
        var valid = Invoice();
        // Each case throws: no lines, a 9-digit id, a non-digit id, a 0% line without an exemption
        // code and a blank supplier tax office.
        Assert.Throws<ArgumentException>(() => UblTrWriter.Write(valid with { Lines = [] }));
        Assert.Throws<ArgumentException>(() => UblTrWriter.Write(Invoice(buyer: "123456789")));
        Assert.Throws<ArgumentException>(() => UblTrWriter.Write(Invoice(buyer: "12345A78901")));
        Assert.Throws<ArgumentException>(() => UblTrWriter.Write(Invoice(lines: new UblLine("Muaf", 1, "C62", 5m, 5m, 0m, 0m))));
        Assert.Throws<ArgumentException>(() => UblTrWriter.Write(valid with { Supplier = valid.Supplier with { TaxOffice = " " } }));
    }

    [Fact]
    public void Write_GroupsTaxSubtotalsByPercentAndExemption()
    {
        // A and B share 20%, giving taxable 150 and tax 30. C at 0% with code 351 forms its own
        // subtotal.
        var xml = XDocument.Parse(UblTrWriter.Write(Invoice(lines:
        [
            new UblLine("A", 1, "C62", 100m, 100m, 20m, 20m),
            new UblLine("B", 1, "C62", 50m, 50m, 20m, 10m),
            new UblLine("C", 1, "C62", 5m, 5m, 0m, 0m, "351"),
        ])));

        XNamespace cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        var subtotals = xml.Root!.Element(cac + "TaxTotal")!.Elements(cac + "TaxSubtotal")
            .Select(s => $"{s.Element(Cbc + "Percent")!.Value}:{s.Element(Cbc + "TaxableAmount")!.Value}:{s.Element(Cbc + "TaxAmount")!.Value}");
        Assert.Equal(["20:150.00:30.00", "0:5.00:0.00"], subtotals);
    }

    [Fact]
    public void Helpers_PlaceholderChargeNoteAndProfile()
    {
        // The prefix is uppercased, followed by the year, then zero-padded to 16 characters.
        Assert.Equal("DRV2026000000000", UblTrWriter.PlaceholderNumber("drv", 2026));
        // The station name is trimmed. "İSTASYONU" is appended in Turkish uppercase unless the
        // name already ends in "İstasyonu", as the next case shows.
        Assert.Equal("Bu fatura, 42 - Merkez İSTASYONU'nda yapılan şarj işlemi için düzenlenmiştir.",
            UblTrWriter.ChargeNote("42", " Merkez "));
        Assert.EndsWith("- Kızılay İstasyonu'nda yapılan şarj işlemi için düzenlenmiştir.", UblTrWriter.ChargeNote("7", "Kızılay İstasyonu"));
        // EArchive maps to EARSIVFATURA, and Basic to TEMELFATURA as asserted above.
        Assert.Equal("EARSIVFATURA", UblInvoice.ProfileId(UblProfile.EArchive));
    }
}
