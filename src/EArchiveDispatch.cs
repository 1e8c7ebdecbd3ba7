namespace Dravidor.Gib;

/// <summary>
/// A single e-Arsiv dispatch — one UBL document with its sender, receiver and ETTN.
/// </summary>
/// <param name="SenderIdentifier">VKN (10 digits) of the issuing company.</param>
/// <param name="ReceiverIdentifier">TCKN (11 digits) or VKN of the counterparty receiving the document.</param>
/// <param name="Ettn">Unique document identifier (ETTN).</param>
/// <param name="Xml">The UBL 2.1 invoice XML.</param>
public sealed record EArchiveDispatch(
    string SenderIdentifier,
    string ReceiverIdentifier,
    string Ettn,
    string Xml);
