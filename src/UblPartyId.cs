namespace Dravidor.Gib;

/// <summary>
/// UBL PartyIdentification kimliği: şema kimliği ve değeri.
/// </summary>
public sealed record UblPartyId(string SchemeId, string Value);
