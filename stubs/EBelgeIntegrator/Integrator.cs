// Replacement of the e-Belge integrator for running and testing Dravidor.Gib: the firms, tokens,
// number series, queue and stored invoices, all in memory, and the answer of every API path.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Dravidor.Gib;
using Microsoft.Extensions.Primitives;

namespace EBelgeIntegrator;

public sealed record QueuedRequest(
    string Id, EBelgeProduct Product, string Firm, DateTimeOffset CreatedOn, string? Error, List<(string Number, string Uuid)> Numbers);

public sealed record StoredInvoice(
    string Uuid, string EnvelopeUuid, EBelgeProduct Product, string Sender, string Receiver, byte[] Xml, UblFacts Facts, DateTimeOffset CreatedOn)
{
    public bool Read { get; set; }
}

public sealed class Integrator(IntegratorSettings settings, TimeProvider clock)
{
    private const string Mailbox = "POSTA_KUTUSU", SenderUnit = "GONDERICI_BIRIM";

    // UblTrWriter.PlaceholderNumber: three characters, the year, nine zeros.
    private static readonly Regex Placeholder = new(@"^([A-Z0-9]{3})(\d{4})0{9}$");

    private readonly Dictionary<string, (FirmSettings Firm, DateTimeOffset Expires)> _tokens = [];
    private readonly Dictionary<(string Firm, int Product, string Prefix, string Year), long> _series = [];
    private readonly Dictionary<string, QueuedRequest> _queue = [];
    private readonly List<StoredInvoice> _invoices = [];

    public IntegratorSettings Settings => settings;

    public string? Login(string? username, string? password, string? customerId)
    {
        var firm = settings.Firms.FirstOrDefault(f => f.Account is { } a && a.Username == username && a.Password == password
            && (string.IsNullOrEmpty(customerId) || a.CustomerId == customerId));
        if (firm is null) return null;
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _tokens[token] = (firm, clock.GetUtcNow().AddSeconds(settings.TokenLifeSeconds));
        return token;
    }

    public FirmSettings? FirmOf(StringValues authorization)
    {
        var header = authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            && _tokens.TryGetValue(header[7..].Trim(), out var entry) && entry.Expires > clock.GetUtcNow()
                ? entry.Firm : null;
    }

    public object Customer(string? identifier) => Find(identifier) is { } firm
        ? new
        {
            identifier = firm.Identifier, title = firm.Title, state = firm.State,
            aliases = firm.Aliases.Select(a => new { name = a.Name, gibAliasType = a.Type, documentType = a.DocumentType, deletionTime = a.DeletionTime }),
        }
        : Results.Json(new { success = false, errorCode = "CustomerNotFound", message = $"{identifier} kimlikli e-Belge kaydı yok." }, statusCode: 404);

    public object ProductAliases(FirmSettings firm, string? identifier)
    {
        Own(firm, identifier);
        return new
        {
            identifier,
            products = firm.Products.Select(p => new
            {
                product = p,
                customerAliases = (p == (int)EBelgeProduct.EInvoice ? Live(firm) : [])
                    .Select(a => new { name = a.Name, aliasTypeName = a.Type, userDocumentTypeName = a.DocumentType }),
            }),
        };
    }

    public object SendEInvoice(FirmSettings firm, EInvoiceSendBody body)
    {
        Own(firm, body.SenderIdentifier);
        RequireProduct(firm, EBelgeProduct.EInvoice);
        if (!Live(firm).Any(a => a.Type == SenderUnit && a.Name == body.SenderAlias))
            throw new Refused("SenderAliasNotFound", $"'{body.SenderAlias}' bu firmanın gönderici birim etiketi değil.");
        var receiver = Find(body.ReceiverIdentifier);
        if (receiver is null || receiver.State != (int)EBelgeCustomerState.Enable
            || !Live(receiver).Any(a => a.Type == Mailbox && a.Name == body.ReceiverAlias))
            throw new Refused("ReceiverAliasNotFound",
                $"{body.ReceiverIdentifier} kimliği '{body.ReceiverAlias}' posta kutusuyla e-Fatura kullanıcısı değil.");
        if (body.Invoices is not { Length: > 0 } invoices) throw new Refused("DocumentMissing", "Gönderilecek belge yok.");

        var envelope = Guid.NewGuid().ToString();
        Enqueue(envelope, EBelgeProduct.EInvoice, firm, receiver.Identifier, invoices);
        return new { envelopeUUID = envelope };
    }

    public object SendEArchive(FirmSettings firm, EArchiveSendBody body)
    {
        Own(firm, body.SenderIdentifier);
        RequireProduct(firm, EBelgeProduct.EArchive);
        if (body.Invoices is not [{ Id: { Length: > 0 } uuid }, ..] invoices) throw new Refused("DocumentMissing", "Gönderilecek belge yok.");
        Enqueue(uuid, EBelgeProduct.EArchive, firm, body.ReceiverIdentifier ?? "", invoices);
        return new { uuid };
    }

    // The documents are read in the queue: one that isn't readable UBL fails the request there.
    private void Enqueue(string requestId, EBelgeProduct product, FirmSettings firm, string receiver, SentDocument[] invoices)
    {
        var now = clock.GetUtcNow();
        var numbers = new List<(string Number, string Uuid)>();
        string? error = null;
        try
        {
            // Every document is read before any is numbered, so a failed request uses no number.
            var documents = invoices.Select(d => XDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(d.Document ?? ""))))
                .Select(document => (document, facts: UblFacts.Read(document))).ToList();
            foreach (var (document, read) in documents)
            {
                var facts = read with { Number = Number(firm, product, document) };
                _invoices.Add(new StoredInvoice(facts.Uuid, requestId, product, firm.Identifier, receiver, Save(document), facts, now));
                numbers.Add((facts.Number, facts.Uuid));
            }
        }
        catch (Exception ex) when (ex is FormatException or XmlException or InvalidDataException)
        {
            error = "Belge UBL olarak okunamadı: " + ex.Message;
        }
        _queue[requestId] = new QueuedRequest(requestId, product, firm.Identifier, now, error, numbers);
    }

    // A placeholder ID gets the next number of the firm's series for that product, prefix and year;
    // answers the document's number.
    private string Number(FirmSettings firm, EBelgeProduct product, XDocument document)
    {
        var id = document.Root!.Element(UblFacts.Cbc + "ID")!;
        if (Placeholder.Match(id.Value) is not { Success: true } match) return id.Value;
        var key = (firm.Identifier, (int)product, match.Groups[1].Value, match.Groups[2].Value);
        _series[key] = _series.GetValueOrDefault(key) + 1;
        id.Value = DocumentNo(key.Item3, key.Item4, _series[key]);
        return id.Value;
    }

    private static string DocumentNo(string prefix, string year, long counter) => $"{prefix}{year}{counter:D9}";

    private static byte[] Save(XDocument document)
    {
        using var stream = new MemoryStream();
        using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
            document.Save(writer);
        return stream.ToArray();
    }

    public object QueueLastResponse(FirmSettings firm, EBelgeProduct product, QueueBody body) =>
        (body.RequestIds ?? []).Select(id => _queue.GetValueOrDefault(id))
            .Where(q => q is not null && q.Product == product && q.Firm == firm.Identifier)
            .Select(q =>
            {
                var (code, description, at) = Answer(q!.CreatedOn);
                var steps = q.Error is not null
                    ? [Step("Belge kontrolü", "Error", q.Error, "QueueError")]
                    : q.Numbers.Select(n => Step("Numaralandırma", "Success", $"{n.Number}#{n.Uuid}", "Numbered")).ToList();
                if (q.Error is null && at is not null) steps.Add(Step("GİB yanıtı", code, description, code));
                return new
                {
                    requestId = q.Id,
                    queueRespCode = q.Error is not null ? "QueueError" : at is null ? "LastControlProcess" : "Completed",
                    queueRespDesc = q.Error ?? (at is null ? "Belge GİB'e iletildi, son kontrolde." : "İşlem tamamlandı."),
                    lastRespCode = q.Error is not null ? "QueueError" : code,
                    lastRespDesc = q.Error ?? description,
                    createdOn = q.CreatedOn.LocalDateTime,
                    changedOn = (at ?? q.CreatedOn).LocalDateTime,
                    queueProcessSteps = steps,
                };
            }).ToList();

    private static object Step(string stepName, string status, string message, string queueResponseCode) =>
        new { stepName, status, message, queueResponseCode };

    // GİB answers a document AnswerDelaySeconds after it was taken.
    private (string Code, string Description, DateTimeOffset? At) Answer(DateTimeOffset created)
    {
        var at = created.AddSeconds(settings.AnswerDelaySeconds);
        return clock.GetUtcNow() >= at
            ? ("Success", "Belge GİB tarafından kabul edildi.", at)
            : ("Waiting", "GİB yanıtı bekleniyor.", null);
    }

    public object LastStatus(FirmSettings firm, LastStatusBody body)
    {
        Own(firm, body.SenderIdentifier);
        return Stored(EBelgeProduct.EInvoice, s => s.Sender == firm.Identifier && Listed(body.InvoiceUuids, s.Uuid)).Select(s =>
        {
            var (code, description, at) = Answer(s.CreatedOn);
            return new
            {
                envelopeId = s.EnvelopeUuid, invoiceId = s.Uuid, invoiceNo = s.Facts.Number,
                senderIdentifier = s.Sender, receiverIdentifier = s.Receiver,
                responseCode = code, responseCodeDescription = description, applicationResponseCreatedOn = at?.LocalDateTime,
            };
        }).ToList();
    }

    public object DocumentNo(FirmSettings firm, DocumentNoBody body)
    {
        RequireProduct(firm, (EBelgeProduct)body.Product);
        if (body.Prefix is not { Length: 3 } prefix || body.Year is not { } year || !Regex.IsMatch(prefix + year, @"^[A-Z0-9]{3}\d{4}$"))
            throw new Refused("SeriesInvalid", "Seri öneki üç büyük harf ya da rakam, yıl dört hane olmalı.");
        var counter = _series.GetValueOrDefault((firm.Identifier, body.Product, prefix, year));
        return new
        {
            found = counter > 0, isAutomatic = true, prefix, year, counter,
            lastDocumentNo = counter > 0 ? DocumentNo(prefix, year, counter) : null,
            nextDocumentNo = DocumentNo(prefix, year, counter + 1),
            message = counter > 0 ? null : "Bu seride henüz numara verilmedi.",
        };
    }

    public object Download(FirmSettings firm, EBelgeProduct product, DownloadBody body)
    {
        Own(firm, body.Identifier);
        if (body.DocumentType != (int)EBelgeFileType.Xml)
            throw new Refused("DocumentTypeInvalid", $"{body.DocumentType} belge tipi indirilemez; XML için {(int)EBelgeFileType.Xml}.");
        Func<StoredInvoice, string> party = product == EBelgeProduct.EArchive || body.InvoiceDownloadType == 2 ? s => s.Sender
            : body.InvoiceDownloadType == 1 ? s => s.Receiver
            : throw new Refused("DownloadTypeInvalid", "invoiceDownloadType 1 (gelen) ya da 2 (giden) olmalı.");
        return Stored(product, s => party(s) == firm.Identifier && (body.Uuids ?? []).Contains(s.Uuid, StringComparer.OrdinalIgnoreCase))
            .Select(s => new { uuid = s.Uuid, documentData = new { key = s.Uuid + ".xml", data = Convert.ToBase64String(s.Xml) } })
            .ToList();
    }

    public object InboxEnvelopes(FirmSettings firm, ListBody body)
    {
        Own(firm, body.Identifier);
        return Stored(EBelgeProduct.EInvoice, s => s.Receiver == firm.Identifier && InRange(body, s))
            .GroupBy(s => s.EnvelopeUuid).Select(g =>
            {
                var sender = Find(g.First().Sender)!;
                return new
                {
                    envUUID = g.Key, envelopeTypeCode = "SENDERENVELOPE", elementCount = g.Count(), createdOn = g.First().CreatedOn.LocalDateTime,
                    senderIdentifier = sender.Identifier, senderTitle = sender.Title,
                    receiverIdentifier = firm.Identifier, receiverTitle = firm.Title,
                    invoices = g.Select(InvoiceRow).ToList(),
                };
            }).ToList();
    }

    public object Invoices(FirmSettings firm, ListBody body, bool inbox)
    {
        Own(firm, body.Identifier);
        return Stored(EBelgeProduct.EInvoice,
                s => (inbox ? s.Receiver : s.Sender) == firm.Identifier && Listed(body.Uuids, s.Uuid) && InRange(body, s))
            .Select(InvoiceRow).ToList();
    }

    public object MarkAsRead(FirmSettings firm, MarkBody body)
    {
        var invoice = Stored(EBelgeProduct.EInvoice, s => s.Receiver == firm.Identifier && string.Equals(s.Uuid, body.Uuid, StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault() ?? throw new Refused("InvoiceNotFound", $"Gelen kutusunda {body.Uuid} belgesi yok.");
        invoice.Read = body.MarkAsRead;
        return new { uuid = invoice.Uuid, markAsRead = invoice.Read };
    }

    public object ArchiveList(FirmSettings firm, ListBody body)
    {
        Own(firm, body.SenderIdentifier);
        return Stored(EBelgeProduct.EArchive, s => s.Sender == firm.Identifier && Listed(body.Uuids, s.Uuid) && InRange(body, s)
                && (string.IsNullOrEmpty(body.ReceiverIdentifier) || s.Receiver == body.ReceiverIdentifier))
            .Select(s =>
            {
                var (code, _, at) = Answer(s.CreatedOn);
                return new
                {
                    uuid = s.Uuid, invoiceNo = s.Facts.Number, invoiceTypeCode = s.Facts.TypeCode, invoiceDate = s.Facts.IssuedAt,
                    senderIdentifier = s.Sender, receiverIdentifier = s.Receiver, receiverTitle = s.Facts.CustomerTitle,
                    payableAmount = s.Facts.Payable, invoiceStatus = code, isReportCreated = at is not null,
                    createdOn = s.CreatedOn.LocalDateTime,
                };
            }).ToList();
    }

    private object InvoiceRow(StoredInvoice s)
    {
        var (code, description, _) = Answer(s.CreatedOn);
        var f = s.Facts;
        return new
        {
            uuid = s.Uuid, envelopeUUId = s.EnvelopeUuid, invoiceNo = f.Number, invoiceTypeCode = f.TypeCode, invoiceDate = f.IssuedAt,
            senderIdentifier = f.SupplierId, senderTitle = f.SupplierTitle, receiverIdentifier = f.CustomerId, receiverTitle = f.CustomerTitle,
            taxExclusiveAmount = f.TaxExclusive, taxAmount = f.Tax, payableAmount = f.Payable, currencyType = f.Currency,
            invoiceStatus = code, responseCode = code, responseCodeDescription = description, markAsRead = s.Read,
            createdOn = s.CreatedOn.LocalDateTime,
        };
    }

    private FirmSettings? Find(string? identifier) => settings.Firms.FirstOrDefault(f => f.Identifier == identifier);

    private static IEnumerable<AliasSettings> Live(FirmSettings firm) => firm.Aliases.Where(a => string.IsNullOrEmpty(a.DeletionTime));

    private static void Own(FirmSettings firm, string? identifier)
    {
        if (identifier != firm.Identifier)
            throw new Refused("IdentifierNotAllowed", $"{identifier} kimliği bu hesabın firmasına ait değil.");
    }

    private static void RequireProduct(FirmSettings firm, EBelgeProduct product)
    {
        if (!firm.Products.Contains((int)product))
            throw new Refused("ProductNotActive", $"{product} ürünü bu firmada açık değil.");
    }

    private IEnumerable<StoredInvoice> Stored(EBelgeProduct product, Func<StoredInvoice, bool> filter) =>
        _invoices.Where(s => s.Product == product && filter(s));

    private static bool Listed(string[]? uuids, string uuid) =>
        uuids is not { Length: > 0 } || uuids.Contains(uuid, StringComparer.OrdinalIgnoreCase);

    private static bool InRange(ListBody body, StoredInvoice s) =>
        (body.StartDate is null || s.CreatedOn.LocalDateTime >= body.StartDate)
        && (body.EndDate is null || s.CreatedOn.LocalDateTime <= body.EndDate);
}
