// Replacement of the e-Belge integrator for running and testing Dravidor.Gib: its settings and the
// request bodies that EBelgeClient posts.
namespace EBelgeIntegrator;

public sealed class IntegratorSettings
{
    public int TokenLifeSeconds { get; set; } = 3600;
    public int AnswerDelaySeconds { get; set; }
    public List<FirmSettings> Firms { get; set; } = [];
}

public sealed class FirmSettings
{
    public string Identifier { get; set; } = "";
    public string Title { get; set; } = "";
    public int State { get; set; }
    public List<int> Products { get; set; } = [];
    public List<AliasSettings> Aliases { get; set; } = [];
    public AccountSettings? Account { get; set; }
}

public sealed class AliasSettings
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string DocumentType { get; set; } = "";
    public string? DeletionTime { get; set; }
}

public sealed class AccountSettings
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string? CustomerId { get; set; }
}

/// <summary>A refused request, answered as <c>success: false</c>.</summary>
public sealed class Refused(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

public sealed record IdentifierBody(string? Identifier);
public sealed record SentDocument(string? Id, string? Document);
public sealed record EInvoiceSendBody(string? SenderIdentifier, string? SenderAlias, string? ReceiverIdentifier, string? ReceiverAlias, SentDocument[]? Invoices);
public sealed record EArchiveSendBody(string? SenderIdentifier, string? ReceiverIdentifier, SentDocument[]? Invoices);
public sealed record QueueBody(string[]? RequestIds);
public sealed record LastStatusBody(string? SenderIdentifier, string[]? InvoiceUuids);
public sealed record DocumentNoBody(int Product, string? Prefix, string? Year);
public sealed record DownloadBody(string? Identifier, string[]? Uuids, int DocumentType, int? InvoiceDownloadType);
public sealed record ListBody(string? Identifier, string? SenderIdentifier, string? ReceiverIdentifier, string[]? Uuids, DateTime? StartDate, DateTime? EndDate);
public sealed record MarkBody(string? Uuid, bool MarkAsRead);
