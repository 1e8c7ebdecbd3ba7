namespace Dravidor.Gib;

/// <summary>
/// e-Belge arşivindeki bir faturanın liste satırında gösterilen alanları.
/// </summary>
public sealed record EBelgeArchiveRow(
    string? Uuid,
    string? InvoiceNo,
    string? InvoiceTypeCode,
    DateTime? InvoiceDate,
    string? SenderIdentifier,
    string? ReceiverIdentifier,
    string? ReceiverTitle,
    decimal? PayableAmount,
    string? InvoiceStatus,
    bool IsReportCreated,
    bool IsMailSent,
    DateTime? CreatedOn);
