/*
 * These tests drive EBelgeClient against the integrator replacement held by IntegratorHost.
 * Seller, Buyer, their ids, and From/To come from that host through the static import. xUnit
 * builds a new instance for each test, so each test gets a fresh host and its series start at 1.
 * Sends go through the host's helpers. Time moves only when a test adds to _host.Clock.Now. The
 * tests show the answer arrives after some delay that 3 seconds always covers.
 */
using System.Text;
using static Dravidor.Gib.Tests.IntegratorHost;

namespace Dravidor.Gib.Tests;

/// <summary>Each job of EBelgeClient against the integrator replacement.</summary>
public sealed class EBelgeClientJobTests : IDisposable
{
    private readonly IntegratorHost _host = new();
    private EBelgeClient Client => _host.Client;

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Authenticate_LogsInAndKeepsTheToken()
    {
        // Both calls return the same token, so the second call reuses the stored token instead of
        // logging in again.
        var first = await Client.AuthenticateAsync(Seller, default);
        var again = await Client.AuthenticateAsync(Seller, default);

        Assert.Null(first.Error);
        Assert.Equal(first.Token, again.Token);
    }

    [Fact]
    public async Task LookupRecipient_FindsLiveMailboxAlias()
    {
        var found = await Client.LookupRecipientAsync(Seller, BuyerId, default);
        Assert.Equal(new EBelgeRecipient(true, "urn:mail:defaultpk@ornek.example", "Örnek Lojistik Ltd. Şti."), found.Data);
    }

    [Fact]
    public async Task LookupRecipient_NonUserAndUnknownAreNotRecipients()
    {
        // A firm that is known but not a recipient still gives its title, while an id the
        // integrator lacks gives no title. Both cases are not registered and have no alias.
        Assert.Equal(new EBelgeRecipient(false, null, "Kağıt Kırtasiye Ltd. Şti."), (await Client.LookupRecipientAsync(Seller, "5555555555", default)).Data);
        Assert.Equal(new EBelgeRecipient(false, null, null), (await Client.LookupRecipientAsync(Seller, "1111111111", default)).Data);
    }

    [Fact]
    public async Task SenderAlias_IsTheFirmsSenderUnit()
    {
        // The Buyer credentials with BuyerId are used, so the answer is the buyer firm's own
        // sender-unit alias.
        Assert.Equal("urn:mail:defaultgb@ornek.example", (await Client.SenderAliasAsync(Buyer, BuyerId, default)).Data);
    }

    [Fact]
    public async Task SendEInvoice_AnswersTheEnvelope()
    {
        var (envelope, _) = await _host.SendAsync();
        Assert.True(Guid.TryParse(envelope, out _));
    }

    [Fact]
    public async Task SendEArchive_AnswersTheEttn()
    {
        // For e-Arşiv the request id is the ETTN itself. ARS2026000000001 is the first number of
        // its series in this fresh host.
        var uuid = await _host.SendArchiveAsync();
        var queued = await Client.QueueStatusAsync(Seller, EBelgeProduct.EArchive, uuid, default);
        Assert.Equal((uuid, "ARS2026000000001"), (queued.Data!.RequestId, queued.Data.DocumentNumber));
    }

    [Fact]
    public async Task QueueStatus_GivesTheNumberAndAnswersLater()
    {
        var (envelope, _) = await _host.SendAsync();
        // The number is already assigned while the state is still Unanswered. Only advancing the
        // clock by 3 s turns the same request into Acknowledged with the same number.
        var waiting = (await Client.QueueStatusAsync(Seller, EBelgeProduct.EInvoice, envelope, default)).Data!;
        _host.Clock.Now += TimeSpan.FromSeconds(3);
        var answered = (await Client.QueueStatusAsync(Seller, EBelgeProduct.EInvoice, envelope, default)).Data!;

        Assert.Equal((EBelgeQueueState.Unanswered, "DRV2026000000001"), (waiting.State, waiting.DocumentNumber));
        Assert.Equal((EBelgeQueueState.Acknowledged, "DRV2026000000001"), (answered.State, answered.DocumentNumber));
    }

    [Fact]
    public async Task QueueStatus_UnreadableDocumentFailsAndUnknownRequestIsNotFound()
    {
        // The broken XML is still accepted as a request, but the queue answers Error. Asking for
        // the same id under EArchive gives not_found, which is not retryable, because queue
        // entries are matched by product.
        var (envelope, _) = await _host.SendAsync("<Invoice>yarım");
        var failed = (await Client.QueueStatusAsync(Seller, EBelgeProduct.EInvoice, envelope, default)).Data!;
        Assert.Equal(EBelgeQueueState.Error, failed.State);
        Assert.StartsWith("Belge UBL olarak okunamadı", failed.QueueDescription);

        var unknown = await Client.QueueStatusAsync(Seller, EBelgeProduct.EArchive, envelope, default);
        Assert.Equal(("not_found", false), (unknown.Reason, unknown.Retryable));
    }

    [Fact]
    public async Task LastStatus_ReportsTheAnswer()
    {
        var (envelope, ettn) = await _host.SendAsync();
        // The clock is advanced first so the status carries an answer and a response time.
        _host.Clock.Now += TimeSpan.FromSeconds(3);

        var status = Assert.Single((await Client.LastStatusAsync(Seller, SellerId, [ettn], default)).Data!);
        Assert.Equal((envelope, "DRV2026000000001", BuyerId, "Success"), (status.EnvelopeId, status.InvoiceNo, status.ReceiverIdentifier, status.ResponseCode));
        Assert.NotNull(status.ApplicationResponseCreatedOn);
    }

    [Fact]
    public async Task DocumentNumber_FollowsTheSeries()
    {
        // The series is traced here. Before any send, Found is false and the next number is
        // ...001. After two sends the counter is 2, the last number is ...002 and the next is
        // ...003.
        var empty = (await Client.DocumentNumberAsync(Seller, EBelgeProduct.EInvoice, "DRV", 2026, default)).Data!;
        await _host.SendAsync();
        await _host.SendAsync();
        var used = (await Client.DocumentNumberAsync(Seller, EBelgeProduct.EInvoice, "DRV", 2026, default)).Data!;

        Assert.Equal((false, "DRV2026000000001"), (empty.Found, empty.NextDocumentNo));
        Assert.Equal((true, 2L, "DRV2026000000002", "DRV2026000000003"), (used.Found, used.Counter, used.LastDocumentNo, used.NextDocumentNo));
    }

    [Fact]
    public async Task Download_GivesTheStoredXml()
    {
        var (_, ettn) = await _host.SendAsync();
        var inbox = await Client.DownloadAsync(Buyer, EBelgeProduct.EInvoice, BuyerId, ettn, EBelgeFileType.Xml, inbox: true, default);
        var archive = await _host.SendArchiveAsync();
        var sent = await Client.DownloadAsync(Seller, EBelgeProduct.EArchive, SellerId, archive, EBelgeFileType.Xml, inbox: false, default);

        Assert.Contains("<cbc:ID>DRV2026000000001</cbc:ID>", Encoding.UTF8.GetString(inbox.Data!.Content));
        Assert.Contains("<cbc:ID>ARS2026000000001</cbc:ID>", Encoding.UTF8.GetString(sent.Data!.Content));
        // Asking for the same ETTN with the seller's identity and inbox: true gives not_found,
        // since the seller is not the receiver.
        Assert.Equal("not_found", (await Client.DownloadAsync(Seller, EBelgeProduct.EInvoice, SellerId, ettn, EBelgeFileType.Xml, inbox: true, default)).Reason);
    }

    [Fact]
    public async Task InboxEnvelopes_HoldTheirInvoices()
    {
        var (envelope, ettn) = await _host.SendAsync();
        var row = Assert.Single((await Client.InboxEnvelopesAsync(Buyer, BuyerId, From, To, default)).Data!);

        Assert.Equal((envelope, 1, "Dravidor Enerji A.Ş."), (row.EnvelopeUuid, row.ElementCount, row.SenderTitle));
        Assert.Equal(ettn, Assert.Single(row.Invoices).Uuid);
    }

    [Fact]
    public async Task InboxInvoices_ReadFromTheUbl()
    {
        var (envelope, ettn) = await _host.SendAsync();
        var row = Assert.Single((await Client.InboxInvoicesAsync(Buyer, BuyerId, From, To, default)).Data!);

        // The row fields and amounts (90 + 18 = 108 TRY) come from the UBL that SendAsync writes,
        // not from any request field. MarkAsRead starts false.
        Assert.Equal((ettn, envelope, "DRV2026000000001", "SATIS", SellerId, "Alıcı Ltd."),
            (row.Uuid, row.EnvelopeUuid, row.InvoiceNo, row.InvoiceTypeCode, row.SenderIdentifier, row.ReceiverTitle));
        Assert.Equal((90m, 18m, 108m, "TRY", false), (row.TaxExclusiveAmount, row.TaxAmount, row.PayableAmount, row.CurrencyType, row.MarkAsRead));
        // A window from To to one day later excludes the invoice just sent, so the list is empty.
        Assert.Empty((await Client.InboxInvoicesAsync(Buyer, BuyerId, To, To.AddDays(1), default)).Data!);
    }

    [Fact]
    public async Task MarkAsRead_SetsTheFlag()
    {
        var (_, ettn) = await _host.SendAsync();
        // The [ettn] filter below narrows the inbox list to this invoice, to check that the flag
        // was stored.
        Assert.True((await Client.MarkAsReadAsync(Buyer, ettn, true, default)).Data);

        Assert.True(Assert.Single((await Client.InboxInvoicesAsync(Buyer, BuyerId, From, To, default, [ettn])).Data!).MarkAsRead);
    }

    [Fact]
    public async Task SentInvoices_ListTheSendersInvoices()
    {
        var (_, ettn) = await _host.SendAsync();
        var row = Assert.Single((await Client.SentInvoicesAsync(Seller, SellerId, From, To, default)).Data!);

        // Status is still Waiting because the clock was not advanced after the send.
        Assert.Equal((ettn, BuyerId, "Waiting"), (row.Uuid, row.ReceiverIdentifier, row.InvoiceStatus));
    }

    [Fact]
    public async Task ArchiveInvoices_FilterByReceiver()
    {
        var uuid = await _host.SendArchiveAsync();
        _host.Clock.Now += TimeSpan.FromSeconds(3);
        // Advancing the clock makes IsReportCreated true. The receiver filter keeps the row for
        // "12345678901", whose title is a person's name, and drops it for BuyerId.
        var row = Assert.Single((await Client.ArchiveInvoicesAsync(Seller, SellerId, From, To, default, receiverIdentifier: "12345678901")).Data!);

        Assert.Equal((uuid, "ARS2026000000001", "Ayşe Nur Yılmaz", 108m, true), (row.Uuid, row.InvoiceNo, row.ReceiverTitle, row.PayableAmount, row.IsReportCreated));
        Assert.Empty((await Client.ArchiveInvoicesAsync(Seller, SellerId, From, To, default, receiverIdentifier: BuyerId)).Data!);
    }
}
