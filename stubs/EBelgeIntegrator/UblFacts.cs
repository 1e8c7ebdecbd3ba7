// Replacement of the e-Belge integrator for running and testing Dravidor.Gib: the invoice fields
// that its lists show, read from the stored UBL.
using System.Globalization;
using System.Xml.Linq;

namespace EBelgeIntegrator;

public sealed record UblFacts(
    string Number, string Uuid, string? TypeCode, DateTime? IssuedAt,
    string? SupplierId, string? SupplierTitle, string? CustomerId, string? CustomerTitle,
    decimal? TaxExclusive, decimal? Tax, decimal? Payable, string? Currency)
{
    public static readonly XNamespace Invoice = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    public static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    public static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    /// <summary>Reads the fields; a document that isn't a UBL invoice with an ID and a UUID throws.</summary>
    public static UblFacts Read(XDocument document)
    {
        var root = document.Root;
        if (root is null || root.Name != Invoice + "Invoice")
            throw new InvalidDataException("kök öğe UBL Invoice değil.");
        string Required(string name) => root.Element(Cbc + name)?.Value is { Length: > 0 } value
            ? value : throw new InvalidDataException($"cbc:{name} yok.");

        var (supplierId, supplierTitle) = Party(root, "AccountingSupplierParty");
        var (customerId, customerTitle) = Party(root, "AccountingCustomerParty");
        var totals = root.Element(Cac + "LegalMonetaryTotal");
        var issued = $"{root.Element(Cbc + "IssueDate")?.Value}T{root.Element(Cbc + "IssueTime")?.Value ?? "00:00:00"}";
        return new(Required("ID"), Required("UUID"), root.Element(Cbc + "InvoiceTypeCode")?.Value,
            DateTime.TryParse(issued, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at : null,
            supplierId, supplierTitle, customerId, customerTitle,
            Amount(totals, "TaxExclusiveAmount"), Amount(root.Element(Cac + "TaxTotal"), "TaxAmount"),
            Amount(totals, "PayableAmount"), root.Element(Cbc + "DocumentCurrencyCode")?.Value);
    }

    private static (string? Id, string? Title) Party(XElement root, string role)
    {
        var party = root.Element(Cac + role)?.Element(Cac + "Party");
        var id = party?.Elements(Cac + "PartyIdentification").Select(p => p.Element(Cbc + "ID"))
            .FirstOrDefault(e => (string?)e?.Attribute("schemeID") is "VKN" or "TCKN")?.Value;
        var person = party?.Element(Cac + "Person");
        var title = party?.Element(Cac + "PartyName")?.Element(Cbc + "Name")?.Value
            ?? (person is null ? null : $"{person.Element(Cbc + "FirstName")?.Value} {person.Element(Cbc + "FamilyName")?.Value}");
        return (id, title);
    }

    private static decimal? Amount(XElement? parent, string name) =>
        decimal.TryParse(parent?.Element(Cbc + name)?.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value : null;
}
