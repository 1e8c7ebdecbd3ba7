/*
 * Models the invoice the UBL-TR writer turns into XML: UblProfile picks the scenario and ProfileId
 * maps it to the ProfileID text; an undefined enum value throws ArgumentOutOfRangeException. Notes
 * and Period are optional and default to null.
 */
namespace Dravidor.Gib;

/// <summary>Faturanın GİB senaryosu.</summary>
public enum UblProfile
{
    EArchive,
    Basic,
    Commercial,
    Energy,
}

/// <summary>UBL-TR olarak yazılacak fatura.</summary>
public sealed record UblInvoice(
    string Ettn,
    string Number,
    UblProfile Profile,
    string TypeCode,
    DateTime IssuedAt,
    string Currency,
    UblParty Supplier,
    UblParty Customer,
    IReadOnlyList<UblLine> Lines,
    IReadOnlyList<string>? Notes = null,
    UblPeriod? Period = null)
{
    /// <summary>Senaryonun GİB'deki ProfileID değeri.</summary>
    public static string ProfileId(UblProfile profile) => profile switch
    {
        UblProfile.EArchive => "EARSIVFATURA",
        UblProfile.Basic => "TEMELFATURA",
        UblProfile.Commercial => "TICARIFATURA",
        UblProfile.Energy => "ENERJI",
        _ => throw new ArgumentOutOfRangeException(nameof(profile), profile, "Bilinmeyen senaryo."),
    };
}
