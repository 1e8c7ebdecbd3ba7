/*
 * Wraps an e-Belge integrator's JSON API. It gets bearer tokens with the OAuth2 password grant,
 * then posts JSON requests to send e-Invoices and e-Archives, look up recipients and sender
 * aliases, query queues, statuses and document numbers, download files, and list inbox, sent and
 * archive records. Every public operation runs through PostAsync. PostAsync first calls
 * AuthenticateAsync, which reuses a cached token when one is still valid, then posts the
 * serialized body with the bearer header. It turns the HTTP status, the response's success and
 * error fields, and transport exceptions into a failed result carrying a retry flag and a reason
 * code. Each operation supplies a reader that turns the envelope's data element into its typed
 * result, and signals bad content by throwing EBelgeDataException. The static helpers at the end
 * read JSON leniently: names match regardless of case, and wrong value kinds give null, false or
 * zero.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dravidor.Gib;

/// <summary>
/// e-Belge entegratörüyle <b>resmi JSON API</b> üzerinden konuşur; kimlik
/// doğrulamada parola düz gönderilir.
/// </summary>
public class EBelgeClient
{
    // Yollar ürüne göre ayrıdır.
    private const string EInvoicePath = "/api/v1/einvoice";
    /// <summary>
    /// Joined to BaseUrl in PostAsync; ProductPath picks between these two by product.
    /// </summary>
    private const string EArchivePath = "/api/v1/earchive";
    private const string CustomerPath = "/api/v1/customer";

    // Süresi dolmadan bu kadar önce yenilenir; gönderim sırasında dolmasın.
    private static readonly TimeSpan TokenMargin = TimeSpan.FromMinutes(2);

    // Yanıtta expires_in yoksa varsayım.
    private static readonly TimeSpan DefaultTokenLife = TimeSpan.FromHours(1);

    /// <summary>
    /// Used both for the form-encoded login post and for every JSON API post.
    /// </summary>
    private readonly HttpClient _http;
    private readonly EBelgeOptions _options;
    /// <summary>
    /// Token store keyed by CacheKey(credentials). If none is injected, every client instance
    /// shares EBelgeTokenCache.Shared, so a token obtained by one instance is visible to the
    /// others.
    /// </summary>
    private readonly EBelgeTokenCache _tokens;
    /// <summary>
    /// Source of "now" for both the cache cutoff and the expiry stored after login, so a supplied
    /// TimeProvider fully controls token lifetime math.
    /// </summary>
    private readonly TimeProvider _clock;

    /// <summary>
    /// Only the token cache and the clock are optional. The HttpClient and options are stored as
    /// given and are never null-checked here.
    /// </summary>
    public EBelgeClient(HttpClient http, EBelgeOptions options,
        EBelgeTokenCache? tokens = null, TimeProvider? clock = null)
    {
        _http = http;
        _options = options;
        _tokens = tokens ?? EBelgeTokenCache.Shared;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// OAuth2 parola akışı: <c>grant_type=password</c> + kullanıcı. Jeton
    /// firmaya göre önbellekte tutulur.
    /// </summary>
    public async Task<EBelgeAccessResult> AuthenticateAsync(
        EBelgeCredentials credentials, CancellationToken ct)
    {
        // Blank credentials fail before any network call, with retry false, because repeating the
        // call cannot supply them.
        if (string.IsNullOrWhiteSpace(credentials.Username)
            || string.IsNullOrWhiteSpace(credentials.Password))
        {
            return EBelgeAccessResult.Fail(
                $"{credentials.HolderTitle} için e-Belge kullanıcı adı/parolası tanımlı değil. "
                + "Kimlik faturayı kesen firmanındır; başka bir hesabın kimliğiyle belge gönderilmez.",
                retry: false, "credentials_missing");
        }

        // Both URLs are checked here because PostAsync always authenticates first. Once this
        // passes, the later BaseUrl! dereference in PostAsync cannot see an empty BaseUrl.
        if (string.IsNullOrWhiteSpace(_options.LoginUrl)
            || string.IsNullOrWhiteSpace(_options.BaseUrl))
        {
            return EBelgeAccessResult.Fail(
                "e-Belge adresleri yapılandırmada tanımlı değil (EBelge:LoginUrl, EBelge:BaseUrl).",
                retry: false, "not_configured");
        }

        // Önbellek firmaya göre anahtarlanır; jeton süresi dolana dek yeniden kullanılır.
        string key = CacheKey(credentials);
        // Read once and reused below, so the cache cutoff and the new token's expiry come from the
        // same instant.
        var now = _clock.GetUtcNow();

        // The cache is asked with now plus TokenMargin as the cutoff. A call made at time T
        // therefore asks about T plus two minutes, which keeps a token from expiring in the middle
        // of the following request.
        if (_tokens.Get(key, now + TokenMargin) is { } cached)
        {
            // A cache hit returns with no error, no retry flag and no reason, exactly like a fresh
            // login.
            return new EBelgeAccessResult(cached, null, false, null);
        }

        // Sent as application/x-www-form-urlencoded by FormUrlEncodedContent, as the password
        // grant expects, not as JSON.
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["username"] = credentials.Username,
            ["password"] = credentials.Password,
        };

        // customer_id is optional and is added only when non-blank, so the form has either three
        // fields or four.
        if (!string.IsNullOrWhiteSpace(credentials.CustomerId))
        {
            form["customer_id"] = credentials.CustomerId;
        }

        using var content = new FormUrlEncodedContent(form);

        try
        {
            // LoginUrl is posted to as configured, not joined to BaseUrl like the API paths.
            using var response = await _http.PostAsync(_options.LoginUrl, content, ct);
            // The body is read before the status check so that rejected or failed logins can quote
            // the server's text through EBelgeText.Readable.
            var raw = await response.Content.ReadAsStringAsync(ct);

            // For example, 503 gives retry true with reason "unreachable", while 400 or 401 gives
            // retry false with "credentials_rejected". Every non-5xx failure is reported as a
            // credentials problem.
            if (!response.IsSuccessStatusCode)
            {
                // 500 ve üstü geçicidir.
                var transient = (int)response.StatusCode >= 500;
                return EBelgeAccessResult.Fail(
                    transient
                        ? $"e-Belge kimlik doğrulaması {(int)response.StatusCode} döndü. {EBelgeText.Readable(raw)}"
                        : "e-Belge servisi kullanıcı adını ya da parolayı kabul etmedi. Yanıt: " + EBelgeText.Readable(raw),
                    retry: transient, transient ? "unreachable" : "credentials_rejected");
            }

            // JSON olmayan yanıt (ör. yanlış adreste HTML) yeniden denenebilir sayılır.
            using var doc = JsonDocument.Parse(raw);
            // A root that is not a JSON object makes TryProp return false, so Str gives null and
            // the missing-token branch below handles it.
            var root = doc.RootElement;

            var jeton = Str(root, "access_token");
            // A 2xx reply with no usable access_token counts as a service-side fault, so it is
            // retryable under reason "unreachable", not a credentials rejection.
            if (string.IsNullOrWhiteSpace(jeton))
            {
                return EBelgeAccessResult.Fail(
                    "e-Belge kimlik doğrulaması jeton döndürmedi.",
                    retry: true, "unreachable");
            }

            // expires_in is taken only when it is a JSON number, in seconds: 3600 gives one hour,
            // 1.5 gives 1.5 seconds. A string or a missing value falls back to DefaultTokenLife.
            var ömür = TryProp(root, "expires_in", out var raw2)
                && raw2.ValueKind == JsonValueKind.Number
                    ? TimeSpan.FromSeconds(raw2.GetDouble())
                    : DefaultTokenLife;

            // The stored expiry is absolute (login time plus lifetime), and TokenMargin is applied
            // at read time, not here.
            _tokens.Set(key, jeton!, now + ömür);
            return new EBelgeAccessResult(jeton!, null, false, null);
        }
        catch (JsonException)
        {
            // JsonDocument.Parse throws this for a body that is not JSON, such as an HTML page.
            return EBelgeAccessResult.Fail(
                "e-Belge kimlik doğrulaması JSON olmayan yanıt döndü.",
                retry: true, "unreachable");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // TaskCanceledException covers both timeouts and cancellation through ct, so a
            // cancelled call is also reported as retryable "unreachable".
            return EBelgeAccessResult.Fail("e-Belge kimlik doğrulamasına ulaşılamadı: " + ex.Message,
                retry: true, "unreachable");
        }
    }

    /// <summary>
    /// Key construction lives in EBelgeTokenCache.KeyOf, so this client and the cache agree on
    /// which credentials share a token.
    /// </summary>
    private static string CacheKey(EBelgeCredentials c) => EBelgeTokenCache.KeyOf(c);

    /// <summary>
    /// Aranan firma e-Fatura kullanıcısı mı.
    /// </summary>
    public Task<EBelgeResult<EBelgeRecipient>> LookupRecipientAsync(
        EBelgeCredentials credentials, string identifier, CancellationToken ct)
        => PostAsync(credentials, "/api/v1/einvoice/customer-questioning",
            new { identifier, findOnGib = true }, ct,
            (data) =>
            {
                // A missing or non-numeric state is treated as Enable, so only an explicit
                // non-Enable number marks the firm as not a recipient.
                int state = TryProp(data, "state", out var s) && s.ValueKind == JsonValueKind.Number
                    ? s.GetInt32()
                    : (int)EBelgeCustomerState.Enable;

                // Holds the chosen alias. It starts null, takes the first usable name, and is
                // replaced only by a POSTA_KUTUSU name.
                string? e = null;
                if (TryProp(data, "aliases", out var aliases) && aliases.ValueKind == JsonValueKind.Array)
                {
                    // POSTA_KUTUSU etiketi tercih edilir, yoksa ilk etiket.
                    foreach (var alias in aliases.EnumerateArray())
                    {
                        // Silinmiş etiketler sayılmaz.
                        if (TryProp(alias, "deletionTime", out var silinme)
                            && silinme.ValueKind == JsonValueKind.String
                            && !string.IsNullOrWhiteSpace(silinme.GetString()))
                        {
                            // Any non-blank deletionTime string marks the alias as deleted. An
                            // empty string or a non-string value leaves it eligible.
                            continue;
                        }

                        var tip = Str(alias, "gibAliasType");
                        var isim = Str(alias, "name");
                        // Unnamed aliases are skipped before the type test, so they can neither
                        // win nor act as the fallback.
                        if (string.IsNullOrWhiteSpace(isim)) continue;

                        if (string.Equals(tip, "POSTA_KUTUSU", StringComparison.OrdinalIgnoreCase))
                        {
                            e = isim;
                            // The first POSTA_KUTUSU alias ends the scan. For aliases [a (other
                            // type), b (POSTA_KUTUSU)] the result is b; with only a, the result is
                            // a.
                            break;
                        }
                        e ??= isim;
                    }
                }

                // The firm counts as a recipient only when it is enabled and at least one live,
                // named alias was found. The alias and title are returned either way.
                var enabled = state == (int)EBelgeCustomerState.Enable;
                return new EBelgeRecipient(enabled && e is not null, e, Str(data, "title"));
            },
            // Bulunamayan VKN, alıcı olmayan sonuç olarak döner.
            notFound: () => new EBelgeRecipient(false, null, null));

    /// <summary>
    /// Firmanın e-Fatura gönderici birim (GONDERICI_BIRIM) etiketi; belge tipi
    /// Invoice olan etiket tercih edilir.
    /// </summary>
    public Task<EBelgeResult<string>> SenderAliasAsync(
        EBelgeCredentials credentials, string identifier, CancellationToken ct)
        => PostAsync(credentials, "/api/v1/customer/product-aliases",
            new { identifier }, ct,
            (data) =>
            {
                // Holds the first GONDERICI_BIRIM name of any document type, used only if no alias
                // also has document type Invoice.
                string? fallback = null;
                if (TryProp(data, "products", out var products) && products.ValueKind == JsonValueKind.Array)
                {
                    foreach (var product in products.EnumerateArray())
                    {
                        // A missing or non-numeric product code reads as 0 and is compared against
                        // EInvoice like any other code.
                        var tip = TryProp(product, "product", out var kod) && kod.ValueKind == JsonValueKind.Number
                            ? kod.GetInt32()
                            : 0;
                        // Only e-Invoice product entries are searched; aliases under other
                        // products are ignored.
                        if (tip != (int)EBelgeProduct.EInvoice) continue;

                        if (TryProp(product, "customerAliases", out var aliases) && aliases.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var alias in aliases.EnumerateArray())
                            {
                                var name = Str(alias, "name");
                                if (string.IsNullOrWhiteSpace(name)) continue;

                                var etiketTipi = Str(alias, "aliasTypeName");
                                var belgeTipi = Str(alias, "userDocumentTypeName");

                                // Gövdedeki sabit "Invoice" ile eşleşen etiket
                                // tercih edilir.
                                if (string.Equals(etiketTipi, "GONDERICI_BIRIM", StringComparison.OrdinalIgnoreCase)
                                    && string.Equals(belgeTipi, "Invoice", StringComparison.OrdinalIgnoreCase))
                                {
                                    // The first alias that is both GONDERICI_BIRIM and Invoice,
                                    // across all e-Invoice products in order, is returned at once.
                                    return name!;
                                }

                                if (string.Equals(etiketTipi, "GONDERICI_BIRIM", StringComparison.OrdinalIgnoreCase)
                                    && fallback is null)
                                {
                                    fallback = name!;
                                }
                            }
                        }
                    }
                }

                // With no GONDERICI_BIRIM alias at all, the thrown exception becomes a failed
                // result in PostAsync with reason "rejected", so it is not retried.
                return fallback
                    ?? throw new EBelgeDataException(
                        "Gönderici birim etiketi (GONDERICI_BIRIM) bulunamadı; e-Fatura ürünü bu firmada açık değil.",
                        "rejected");
            });

    /// <summary>
    /// e-Fatura gönderimi; belge XML'i base64 olarak taşınır.
    /// </summary>
    public Task<EBelgeResult<EBelgeSendReceipt>> SendEInvoiceAsync(
        EBelgeCredentials credentials, EInvoiceDispatch dispatch, CancellationToken ct)
        => PostAsync(credentials, EInvoicePath + "/send",
            new
            {
                senderIdentifier = dispatch.SenderIdentifier,
                senderAlias = dispatch.SenderAlias,
                receiverIdentifier = dispatch.ReceiverIdentifier,
                receiverAlias = dispatch.ReceiverAlias,
                // Test gönderimi değil.
                isTest = false,
                numberingType = 1,
                invoices = new[] { new { id = dispatch.Ettn, document = Base64(dispatch.Xml) } },
            }, ct,
            (data) =>
            {
                // TryProp already matches case-insensitively, so the second lookup finds only what
                // the first would have found.
                var uuid = Str(data, "envelopeUUID") ?? Str(data, "envelopeUuid");
                // A send without an envelope id fails as "rejected" (not retryable), even though
                // the HTTP call and envelope checks succeeded.
                return string.IsNullOrWhiteSpace(uuid)
                    ? throw new EBelgeDataException(
                        "Entegratör zarf kimliği (envelopeUUID) döndürmedi.", "rejected")
                    : new EBelgeSendReceipt(uuid);
            });

    /// <summary>
    /// e-Arşiv gönderimi. Yanıtta uuid yoksa belgenin ETTN'si kullanılır.
    /// </summary>
    public Task<EBelgeResult<EBelgeSendReceipt>> SendEArchiveAsync(
        EBelgeCredentials credentials, EArchiveDispatch dispatch, CancellationToken ct)
        => PostAsync(credentials, EArchivePath + "/send",
            new
            {
                senderIdentifier = dispatch.SenderIdentifier,
                receiverIdentifier = dispatch.ReceiverIdentifier,
                signingType = "SignsByWithIntegrator",
                invoices = new[] { new { id = dispatch.Ettn, document = Base64(dispatch.Xml) } },
                reportDefinition = new { type = "ELEKTRONIK" },
            }, ct,
            (data) => new EBelgeSendReceipt(Str(data, "uuid") ?? Str(data, "UUID") ?? dispatch.Ettn));

    /// <summary>
    /// Kuyruktaki isteğin son yanıtı ve işlem adımları.
    /// </summary>
    public Task<EBelgeResult<EBelgeQueueStatus>> QueueStatusAsync(
        EBelgeCredentials credentials, EBelgeProduct product, string requestId, CancellationToken ct)
        => PostAsync(credentials, ProductPath(product) + "/queue-last-response",
            new { requestIds = new[] { requestId } }, ct,
            (data) =>
            {
                // FirstRow accepts either an array (its first element) or a single object. An
                // empty array or a scalar leads to a "not_found" failure, which is not retried.
                var row = FirstRow(data)
                    ?? throw new EBelgeDataException(
                        $"Kuyrukta {requestId} kaydı yok.", "not_found");

                var steps = new List<EBelgeQueueStep>();
                // Ends up holding the capture from the last step whose message matches NumberStep,
                // because later matches overwrite earlier ones.
                string? fit = null;
                if (TryProp(row, "queueProcessSteps", out var parcalar) && parcalar.ValueKind == JsonValueKind.Array)
                {
                    foreach (var parca in parcalar.EnumerateArray())
                    {
                        var mesaj = Str(parca, "message");
                        steps.Add(new EBelgeQueueStep(
                            Str(parca, "stepName"), Str(parca, "status"), mesaj, Str(parca, "queueResponseCode")));

                        // The message must start with three uppercase letters or digits, then 13
                        // digits, then '#'. For "ABC0000000000001#..." the capture is the
                        // 16-character "ABC0000000000001".
                        if (mesaj is not null && NumberStep.Match(mesaj) is { Success: true } m)
                        {
                            fit = m.Groups[1].Value;
                        }
                    }
                }

                var kuyruk = Str(row, "queueRespCode");
                var son = Str(row, "lastRespCode");
                // Error wins if either code ends in "Error" (case-insensitive). Otherwise
                // LastControlProcess means Unanswered, and anything else, including both codes
                // missing, counts as Acknowledged.
                var durum = IsError(kuyruk) || IsError(son)
                    ? EBelgeQueueState.Error
                    : string.Equals(kuyruk, "LastControlProcess", StringComparison.OrdinalIgnoreCase)
                        ? EBelgeQueueState.Unanswered
                        : EBelgeQueueState.Acknowledged;

                // The requestId echoed by the service is preferred, falling back to the one sent.
                return new EBelgeQueueStatus(
                    Str(row, "requestId") ?? requestId,
                    durum,
                    kuyruk,
                    Str(row, "queueRespDesc"),
                    son,
                    Str(row, "lastRespDesc"),
                    Date(row, "createdOn"),
                    Date(row, "changedOn"),
                    steps,
                    fit);
            });

    /// <summary>
    /// Giden faturaların son durumu.
    /// </summary>
    public Task<EBelgeResult<IReadOnlyList<EBelgeInvoiceStatus>>> LastStatusAsync(
        EBelgeCredentials credentials, string senderIdentifier, IReadOnlyList<string> invoiceUuids, CancellationToken ct)
        => PostAsync<IReadOnlyList<EBelgeInvoiceStatus>>(credentials, EInvoicePath + "/last-status",
            new { senderIdentifier, invoiceUuids }, ct,
            (data) => Rows(data).Select(r => new EBelgeInvoiceStatus(
                Str(r, "envelopeId"), Str(r, "invoiceId"), Str(r, "invoiceNo"),
                Str(r, "senderIdentifier"), Str(r, "receiverIdentifier"),
                Str(r, "responseCode"), Str(r, "responseCodeDescription"),
                Date(r, "applicationResponseCreatedOn"))).ToList());

    /// <summary>
    /// Belge numarası sıra bilgisi.
    /// </summary>
    public Task<EBelgeResult<EBelgeDocumentNumber>> DocumentNumberAsync(
        EBelgeCredentials credentials, EBelgeProduct product, string prefix, int year, CancellationToken ct)
        => PostAsync(credentials, EInvoicePath + "/document-no",
            new { product = (int)product, prefix, year = year.ToString(System.Globalization.CultureInfo.InvariantCulture) }, ct,
            (data) => new EBelgeDocumentNumber(
                Bool(data, "found"), Bool(data, "isAutomatic"),
                Str(data, "prefix"), Str(data, "year"),
                TryProp(data, "counter", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt64() : null,
                Str(data, "nextDocumentNo"), Str(data, "lastDocumentNo"), Str(data, "message")));

    // ------------------------------------------------------------------
    // Alış / indirme / okundu
    // ------------------------------------------------------------------

    /// <summary>Bir belgenin/paketin XML'i. <paramref name="identifier"/> alıcı ya da gönderici VKN'sidir.</summary>
    public Task<EBelgeResult<EBelgeFile>> DownloadAsync(
        EBelgeCredentials credentials, EBelgeProduct product, string identifier, string uuid,
        EBelgeFileType fileType, bool inbox, CancellationToken ct)
    {
        // e-Fatura'da indirme tipi de belirtilir: 1 gelen, 2 giden.
        var body = product switch
        {
            EBelgeProduct.EInvoice => (object)new
            { identifier, uuids = new[] { uuid }, documentType = (int)fileType, invoiceDownloadType = inbox ? 1 : 2, isArchive = 2 },
            _ => new { identifier, uuids = new[] { uuid }, documentType = (int)fileType, isArchive = 2 },
        };

        // Inbox or sent direction matters only for e-Invoice. e-Archive bodies omit
        // invoiceDownloadType, and both go to the product's own /download path.
        return PostAsync(credentials, ProductPath(product) + "/download", body, ct,
            (data) =>
            {
                // Only the first row is used, even though the request is built around a list of
                // uuids.
                var row = FirstRow(data)
                    ?? throw new EBelgeDataException($"{uuid} için belge bulunamadı.", "not_found");
                // The file fields may sit inside a documentData wrapper or directly on the row;
                // both shapes are accepted.
                var doc = TryProp(row, "documentData", out var kabuk) ? kabuk : row;
                var veri = Str(doc, "data");
                // The data string is decoded as base64. A malformed value throws FormatException,
                // which none of PostAsync's catch clauses handle, so it reaches the caller.
                return string.IsNullOrWhiteSpace(veri)
                    ? throw new EBelgeDataException($"{uuid} için belge içeriği boş döndü.", "not_found")
                    : new EBelgeFile(Str(doc, "key"), Convert.FromBase64String(veri!));
            });
    }

    /// <summary>Gelen kutusu zarfları — bir zarfta birden fazla fatura taşınabilir.</summary>
    public Task<EBelgeResult<IReadOnlyList<EBelgeEnvelopeRow>>> InboxEnvelopesAsync(
        EBelgeCredentials credentials, string identifier, DateTime from, DateTime to, CancellationToken ct)
        => PostAsync<IReadOnlyList<EBelgeEnvelopeRow>>(credentials, EInvoicePath + "/inbox/envelopes",
            new
            {
                identifier,
                startDate = Wire(from),
                endDate = Wire(to),
            }, ct,
            (data) => Rows(data).Select(r => new EBelgeEnvelopeRow(
                Str(r, "envUUID"), Str(r, "envelopeTypeCode"),
                TryProp(r, "elementCount", out var n) && n.ValueKind == JsonValueKind.Number ? n.GetInt32() : 0,
                Date(r, "createdOn"),
                Str(r, "senderIdentifier"), Str(r, "senderTitle"),
                Str(r, "receiverIdentifier"), Str(r, "receiverTitle"),
                TryProp(r, "invoices", out var faturalar)
                    ? Rows(faturalar).Select(InvoiceRow).ToList()
                    : new List<EBelgeInvoiceRow>())).ToList());

    /// <summary>
    /// Gelen kutusu belgeleri.
    /// </summary>
    public Task<EBelgeResult<IReadOnlyList<EBelgeInvoiceRow>>> InboxInvoicesAsync(
        EBelgeCredentials credentials, string identifier, DateTime from, DateTime to, CancellationToken ct,
        IReadOnlyList<string>? uuids = null)
        => PostAsync<IReadOnlyList<EBelgeInvoiceRow>>(credentials, EInvoicePath + "/inbox/invoices",
            new
            { identifier, uuids, startDate = Wire(from), endDate = Wire(to) }, ct,
            (data) => Rows(data).Select(InvoiceRow).ToList());

    /// <summary>Okundu bilgisi.</summary>
    public Task<EBelgeResult<bool>> MarkAsReadAsync(
        EBelgeCredentials credentials, string uuid, bool markAsRead, CancellationToken ct)
        => PostAsync(credentials, EInvoicePath + "/inbox/mark-as-read",
            new { uuid, markAsRead }, ct,
            (_) => true);

    /// <summary>
    /// Gönderilmiş belgeler.
    /// </summary>
    public Task<EBelgeResult<IReadOnlyList<EBelgeInvoiceRow>>> SentInvoicesAsync(
        EBelgeCredentials credentials, string identifier, DateTime from, DateTime to, CancellationToken ct,
        IReadOnlyList<string>? uuids = null)
        => PostAsync<IReadOnlyList<EBelgeInvoiceRow>>(credentials, EInvoicePath + "/sendbox/invoices",
            new
            { identifier, uuids, startDate = Wire(from), endDate = Wire(to) }, ct,
            (data) => Rows(data).Select(InvoiceRow).ToList());

    // ------------------------------------------------------------------
    // e-Arşiv listesi
    // ------------------------------------------------------------------
    public Task<EBelgeResult<IReadOnlyList<EBelgeArchiveRow>>> ArchiveInvoicesAsync(
        EBelgeCredentials credentials, string senderIdentifier, DateTime from, DateTime to,
        CancellationToken ct, IReadOnlyList<string>? uuids = null, string? receiverIdentifier = null)
        => PostAsync<IReadOnlyList<EBelgeArchiveRow>>(credentials, EArchivePath + "/list",
            new
            {
                senderIdentifier,
                receiverIdentifier,
                uuids,
                startDate = Wire(from),
                endDate = Wire(to),
                searchKey = 0,
                searchKeyEqualityType = 0,
                orderByType = 0,
            }, ct,
            (data) => Rows(data).Select(r => new EBelgeArchiveRow(
                Str(r, "uuid"), Str(r, "invoiceNo"), Str(r, "invoiceTypeCode"), Date(r, "invoiceDate"),
                Str(r, "senderIdentifier"), Str(r, "receiverIdentifier"), Str(r, "receiverTitle"),
                Dec(r, "payableAmount"), Str(r, "invoiceStatus"), Bool(r, "isReportCreated"),
                Bool(r, "isMailSended") || Bool(r, "isMailSent"), Date(r, "createdOn"))).ToList());

    private async Task<EBelgeResult<T>> PostAsync<T>(
        EBelgeCredentials credentials, string path, object body, CancellationToken ct,
        Func<JsonElement, T> read, Func<T>? notFound = null)
    {
        try
        {
            var access = await AuthenticateAsync(credentials, ct);
            if (access.Error is not null)
            {
                return EBelgeResult<T>.Fail(access.Error, access.Retryable, access.Reason);
            }

            // BaseUrl is trimmed of trailing '/' and every path starts with '/', so the two join
            // with exactly one slash. The non-null assertion rests on the check in
            // AuthenticateAsync having passed just above.
            using var request = new HttpRequestMessage(HttpMethod.Post, _options.BaseUrl!.TrimEnd('/') + path)
            {
                Content = new StringContent(
                    JsonSerializer.Serialize(body, WireJson), System.Text.Encoding.UTF8, "application/json"),
            };
            // The token comes from AuthenticateAsync on every call, either from the cache or from
            // a fresh login, so callers never handle tokens themselves.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access.Token);

            using var response = await _http.SendAsync(request, ct);
            var raw = await response.Content.ReadAsStringAsync(ct);
            var status = (int)response.StatusCode;

            // 404 becomes a success only for operations that pass notFound (LookupRecipientAsync).
            // For all the others, 404 falls through to the non-retryable 4xx branch below.
            if (status == 404 && notFound is not null)
            {
                return EBelgeResult<T>.Ok(notFound(), status, raw);
            }

            // 5xx is retryable. The order matters: this test must come before the >= 400 test,
            // which would otherwise catch these codes as "rejected".
            if (status >= 500)
            {
                return EBelgeResult<T>.Fail(
                    $"e-Belge servisi {status} döndü. {EBelgeText.Readable(raw)}",
                    retry: true, "unreachable");
            }

            if (status >= 400)
            {
                return EBelgeResult<T>.Fail(
                    $"e-Belge servisi {status} döndü. {EBelgeText.Readable(raw)}",
                    retry: false, "rejected");
            }

            // Statuses below 400 reach here and must carry a JSON envelope. A non-JSON body raises
            // JsonException, which is reported as retryable "unreachable".
            using var doc = JsonDocument.Parse(raw);
            var envelope = doc.RootElement;

            // e-Belge servisi "success": false ile de HTTP 200 dönebiliyor.
            bool? basariBayrak = TryProp(envelope, "success", out var s)
                && (s.ValueKind == JsonValueKind.True || s.ValueKind == JsonValueKind.False)
                    ? s.GetBoolean()
                    : (bool?)null;

            // Either error field being present fails the call, even when success is true. The code
            // name is prefixed to the readable message.
            var adı = Str(envelope, "errorCode") ?? Str(envelope, "errorName");
            if (adı is not null || basariBayrak == false)
            {
                var mesaj = adı is not null
                    ? $"{adı} - " + EBelgeText.Readable(Str(envelope, "message"))
                    : "e-Belge servisi isteği tamamlayamadı.";
                return EBelgeResult<T>.Fail(mesaj, retry: false, "rejected");
            }

            // Reaching here means no error was signalled. A missing data field is still thrown as
            // "unreachable", which makes it retryable through the catch below.
            if (envelope.ValueKind != JsonValueKind.Object
                || !TryProp(envelope, "data", out var data))
            {
                throw new EBelgeDataException(
                    "e-Belge servisi data alanını döndürmedi.", "unreachable");
            }

            // The reader runs inside the try, so any EBelgeDataException it throws is converted
            // below rather than escaping.
            return EBelgeResult<T>.Ok(read(data), status, raw);
        }
        catch (EBelgeDataException ex)
        {
            // Only the "unreachable" reason is retryable. "rejected" and "not_found" raised by
            // readers are final.
            return EBelgeResult<T>.Fail(ex.Message, ex.Reason == "unreachable", ex.Reason);
        }
        catch (JsonException ex)
        {
            // This also covers JSON errors thrown by readers, such as GetInt32 on a number that
            // does not fit an int.
            return EBelgeResult<T>.Fail(
                "e-Belge yanıtı okunamadı: " + ex.Message, retry: true, "unreachable");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return EBelgeResult<T>.Fail(
                "e-Belge servisine ulaşılamadı: " + ex.Message, retry: true, "unreachable");
        }
    }

    // ------------------------------------------------------------------
    // Yardımcılar
    // ------------------------------------------------------------------

    private static string ProductPath(EBelgeProduct product) => product switch
    {
        EBelgeProduct.EArchive => EArchivePath,
        _ => EInvoicePath,
    };

    // XML, BOM'suz UTF-8 olarak base64'e çevrilir.
    private static string Base64(string xml) =>
        Convert.ToBase64String(new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(xml));

    /// <summary>
    /// No offset and no fractional seconds are written, and Kind is ignored. For example,
    /// 14:05:09.750 is sent as "...T14:05:09".
    /// </summary>
    private static string Wire(DateTime value) =>
        value.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Web defaults give camelCase names, which the anonymous bodies already use. Null members such
    /// as an unset uuids are still written as JSON null.
    /// </summary>
    private static readonly JsonSerializerOptions WireJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Matches any code with the suffix "Error", regardless of case. A null code is never an error.
    /// </summary>
    private static bool IsError(string? code) =>
        code is not null && code.EndsWith("Error", StringComparison.OrdinalIgnoreCase);

    private static readonly Regex NumberStep =
        new(@"^([A-Z0-9]{3}\d{13})#", RegexOptions.Compiled);

    /// <summary>
    /// markAsRead is kept only when it is a JSON boolean. Any other kind, or its absence, gives
    /// null, so "unknown" stays distinct from false.
    /// </summary>
    private static EBelgeInvoiceRow InvoiceRow(JsonElement r) => new(
        Str(r, "uuid"), Str(r, "envelopeUUId") ?? Str(r, "envelopeUuid"),
        Str(r, "invoiceNo"), Str(r, "invoiceTypeCode"), Date(r, "invoiceDate"),
        Str(r, "senderIdentifier"), Str(r, "senderTitle"), Str(r, "receiverIdentifier"), Str(r, "receiverTitle"),
        Dec(r, "taxExclusiveAmount"), Dec(r, "taxAmount"), Dec(r, "payableAmount"), Str(r, "currencyType"),
        Str(r, "invoiceStatus"), Str(r, "responseCode"), Str(r, "responseCodeDescription"),
        TryProp(r, "markAsRead", out var okunmaZamanı)
            && (okunmaZamanı.ValueKind == JsonValueKind.True || okunmaZamanı.ValueKind == JsonValueKind.False)
            ? okunmaZamanı.GetBoolean()
            : (bool?)null,
        Date(r, "createdOn"));

    /// <summary>
    /// Used by QueueStatusAsync and DownloadAsync, which care about a single record, whether the
    /// service wraps it in an array or not.
    /// </summary>
    private static JsonElement? FirstRow(JsonElement data)
    {
        if (data.ValueKind == JsonValueKind.Array)
        {
            return data.GetArrayLength() > 0 ? data[0] : (JsonElement?)null;
        }

        return data.ValueKind == JsonValueKind.Object ? data : (JsonElement?)null;
    }

    /// <summary>
    /// Lets list readers accept an array, a single object (as one row), or anything else (as no
    /// rows) without throwing.
    /// </summary>
    private static List<JsonElement> Rows(JsonElement data) => data.ValueKind switch
    {
        JsonValueKind.Array => data.EnumerateArray().ToList(),
        JsonValueKind.Object => [data],
        _ => [],
    };

    /// <summary>
    /// value is reset first, so on false it is always default. A non-object element, such as an
    /// array or null, never matches.
    /// </summary>
    internal static bool TryProp(JsonElement element, string name, out JsonElement value)
    {
        value = default;
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // An exact-case lookup is tried first as the fast path. The scan below runs only when that
        // misses.
        if (element.TryGetProperty(name, out value))
        {
            return true;
        }

        // Alan adı büyük/küçük harf farkıyla da eşleşir.
        foreach (var prop in element.EnumerateObject())
        {
            // When several names differ only by case, the first in document order wins.
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = prop.Value;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Numbers come back as their raw JSON text (12.50 stays "12.50"), and booleans as lowercase
    /// words. Objects, arrays and JSON null give null.
    /// </summary>
    internal static string? Str(JsonElement element, string name) =>
        TryProp(element, name, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),

                JsonValueKind.Number => v.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => null,
            }
            : null;

    /// <summary>
    /// True only for a JSON true or a string that bool.TryParse reads as true, such as "True". The
    /// number 1, "yes" and any missing field give false.
    /// </summary>
    private static bool Bool(JsonElement element, string name) =>
        TryProp(element, name, out var v)
        && (v.ValueKind == JsonValueKind.True
            || v.ValueKind == JsonValueKind.String
                && bool.TryParse(v.GetString(), out var b) && b);

    /// <summary>
    /// Only JSON numbers that fit decimal are returned. A numeric string such as "12.5" gives null.
    /// </summary>
    private static decimal? Dec(JsonElement element, string name) =>
        TryProp(element, name, out var v) && v.ValueKind == JsonValueKind.Number
        && v.TryGetDecimal(out var d)
            ? d
            : (decimal?)null;

    /// <summary>
    /// Only strings are parsed, with the invariant culture. A value without an offset is taken as
    /// local time, and unparsable text gives null instead of throwing.
    /// </summary>
    private static DateTime? Date(JsonElement element, string name) =>
        TryProp(element, name, out var v) && v.ValueKind == JsonValueKind.String
        && DateTime.TryParse(v.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal, out var d)
            ? d
            : (DateTime?)null;
}
