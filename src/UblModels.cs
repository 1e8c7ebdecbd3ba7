using System;
using System.Collections.Generic;

namespace Dravidor.Gib;

/// <summary>
/// A tax-bearing party (sender or receiver). Identity is an
/// 11-digit T.C. Kimlik No for natural persons and 10-digit Vergi Kimlik No
/// for legal entities, resolving schemeID=TCKN / VKN respectively.
///
/// For a natural person the structured NAME (first + family) is carried, and
/// the Title/Registration fields are left empty.
/// </summary>
public sealed record UblParty(
    string Identifier,
    string? Name,
    // optional structured name (natural persons)
    string? FirstName,
    string? FamilyName,
    // postal address
    string Street,
    string District,
    string City,
    string PostalCode,
    string Country = "Türkiye",
    // registers (legal entities only)
    string? TaxOffice = null,
    // contact
    string? Email = null,
    string? Phone = null,
    string? WebSite = null,
    // Diğer (other) register identifiers — optional extra
    // cac:PartyIdentification entries
    IReadOnlyList<UblPartyId>? ExtraIds = null)
{
    /// <summary>True when <see cref="Identifier"/> is an 11-digit T.C. Kimlik No.</summary>
    public bool IsPerson => Identifier.Length == 11;

    /// <summary>The schemeID to use on the PartyIdentification ID.</summary>
    public string SchemeId => IsPerson ? "TCKN" : "VKN";

    /// <summary>Convenience factory for a legal entity (10-digit VKN).</summary>
    public static UblParty Company(
        string taxNumber, string title, string street,
        string district, string city, string postalCode,
        string? taxOffice = null, string? email = null, string? phone = null,
        string country = "Türkiye",
        IReadOnlyList<UblPartyId>? extraIds = null)
        => new(taxNumber, title, null, null, street, district, city, postalCode,
               country, taxOffice, email, phone, null, extraIds);

    /// <summary>
    /// Convenience factory for a natural person (11-digit TCKN). The full name
    /// is split on its last space (first name to the left, family name to
    /// the right) rather than carried as an unstructured Name.
    /// </summary>
    public static UblParty Person(
        string identityNumber, string fullName,
        string street, string district, string city, string postalCode,
        string? email = null, string? phone = null,
        string country = "Türkiye",
        IReadOnlyList<UblPartyId>? extraIds = null)
    {
        // A null full name is treated as empty instead of throwing, and the outer spaces are
        // trimmed so they cannot produce an empty first or family name.
        var trimmed = (fullName ?? string.Empty).Trim();
        // Splitting on the last space keeps a multi-word given name together.
        var lastSpace = trimmed.LastIndexOf(' ');
        string firstName, familyName;
        // A lastSpace of 0 cannot happen after Trim, so this branch covers names with no space at
        // all, including an empty or null input.
        if (lastSpace <= 0)
        {
            // Single-token name — no reliable split; put it all in the
            // family name, with the conventional "Sayın" as a placeholder.
            firstName = "Sayın";
            // An empty or null full name still yields a non-empty family name, so both name parts
            // are always filled.
            familyName = trimmed.Length == 0 ? "Müşteri" : trimmed;
        }
        else
        {
            // Inner spaces stay in the first name, so "Ali Veli Yılmaz" gives first name "Ali
            // Veli" and family name "Yılmaz".
            firstName = trimmed[..lastSpace].Trim();
            familyName = trimmed[(lastSpace + 1)..].Trim();
        }
        // Name is passed as null so a person carries only the structured first and family name,
        // and TaxOffice is null because registers apply to legal entities only.
        return new(identityNumber, null, firstName, familyName, street,
                   district, city, postalCode, country, null, email, phone,
                   null, extraIds);
    }
}

/// <summary>A billing/validity period.</summary>
public sealed record UblPeriod(DateTime Start, DateTime End);

/// <summary>
/// A single invoice line.
/// </summary>
public sealed record UblLine(
    string Description,
    decimal Quantity,
    string UnitCode,
    decimal UnitPrice,
    decimal TaxableAmount,
    decimal TaxPercent,
    decimal TaxAmount,
    string? TaxExemptionReasonCode = null,
    string? TaxExemptionReason = null,
    string? SerialId = null,
    string? Note = null,
    decimal AllowanceAmount = 0,
    decimal? AllowanceRate = null);
