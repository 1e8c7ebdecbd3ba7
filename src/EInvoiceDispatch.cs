namespace Dravidor.Gib;

/// <summary>
/// A single e-fatura dispatch — one UBL invoice XML destined for a counterparty by
/// sender/alias, receiver/alias, ETTN and the raw UBL invoice XML.
/// </summary>
/// <param name="SenderIdentifier">VKN (10 digits) of the issuing company.</param>
/// <param name="SenderAlias">GİB alias of the issuer.</param>
/// <param name="ReceiverIdentifier">VKN of the counterparty.</param>
/// <param name="ReceiverAlias">GİB alias registered by the counterparty.</param>
/// <param name="Ettn">Unique invoice identifier (ETTN).</param>
/// <param name="Xml">The UBL 2.1 invoice XML.</param>
public sealed record EInvoiceDispatch(
    string SenderIdentifier,
    string SenderAlias,
    string ReceiverIdentifier,
    string ReceiverAlias,
    string Ettn,
    string Xml);
