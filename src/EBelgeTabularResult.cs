using System;
using System.Collections.Generic;

namespace Dravidor.Gib;

/// <summary>
/// Represents a single row in a flattened tabular representation of an envelope,
/// including repeated envelope metadata for each invoice.
/// </summary>
public sealed record EBelgeInvoiceRow(
    string? Uuid,
    string? EnvelopeUuid,
    string? InvoiceNo,
    string? InvoiceTypeCode,
    DateTime? InvoiceDate,
    string? SenderIdentifier,
    string? SenderTitle,
    string? ReceiverIdentifier,
    string? ReceiverTitle,
    decimal? TaxExclusiveAmount,
    decimal? TaxAmount,
    decimal? PayableAmount,
    string? CurrencyType,
    string? InvoiceStatus,
    string? ResponseCode,
    string? ResponseCodeDescription,
    bool? MarkAsRead,
    DateTime? CreatedOn);

/// <summary>
/// Represents an envelope-shaped object: envelope-level fields plus one or more invoices.
/// </summary>
public sealed record EBelgeEnvelopeRow(
    string? EnvelopeUuid,
    string? EnvelopeTypeCode,
    int ElementCount,
    DateTime? CreatedOn,
    string? SenderIdentifier,
    string? SenderTitle,
    string? ReceiverIdentifier,
    string? ReceiverTitle,
    IReadOnlyList<EBelgeInvoiceRow> Invoices);
