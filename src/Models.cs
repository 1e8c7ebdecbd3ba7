/*
 * Declares the enums and immutable positional records for e-document products, file types, queue
 * and invoice status, document numbering and downloaded files; they hold data only and share no
 * state.
 */
using System;
using System.Collections.Generic;

namespace Dravidor.Gib;

/// <summary>e-Belge ürünü; numarası entegratöre <c>product</c> olarak gider.</summary>
public enum EBelgeProduct
{
    /// <summary>
    /// Numbering starts at 1, so default(EBelgeProduct), which is 0, matches no member.
    /// </summary>
    EInvoice = 1,
    EArchive = 2,
}

/// <summary>İndirilecek dosyanın türü (<c>documentType</c>).</summary>
public enum EBelgeFileType
{
    Xml = 1,
}

/// <summary>Alıcının e-Fatura kullanıcı durumu.</summary>
public enum EBelgeCustomerState
{
    Enable = 1,
}

/// <summary>Kuyruktaki isteğin durumu.</summary>
public enum EBelgeQueueState
{
    /// <summary>
    /// With no explicit values, Unanswered is 0, Acknowledged 1 and Error 2, so an unset State
    /// reads as Unanswered.
    /// </summary>
    Unanswered,
    Acknowledged,
    Error,
}

public sealed record EBelgeQueueStatus(
    string? RequestId,
    EBelgeQueueState State,
    string? QueueCode,
    string? QueueDescription,
    string? LastCode,
    string? LastDescription,
    DateTime? CreatedOn,
    DateTime? ChangedOn,
    IReadOnlyList<EBelgeQueueStep>? Steps,
    string? DocumentNumber);

public sealed record EBelgeInvoiceStatus(
    string? EnvelopeId,
    string? InvoiceId,
    string? InvoiceNo,
    string? SenderIdentifier,
    string? ReceiverIdentifier,
    string? ResponseCode,
    string? ResponseCodeDescription,
    DateTime? ApplicationResponseCreatedOn);

public sealed record EBelgeDocumentNumber(
    bool Found,
    bool IsAutomatic,
    string? Prefix,
    string? Year,
    long? Counter,
    string? NextDocumentNo,
    string? LastDocumentNo,
    string? Message);

/// <summary>
/// Record equality compares Content by array reference, so two files with equal bytes in separate
/// arrays are not equal.
/// </summary>
public sealed record EBelgeFile(string Key, byte[] Content);
