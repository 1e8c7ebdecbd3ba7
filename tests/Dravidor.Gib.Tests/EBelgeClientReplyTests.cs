/*
 * Drives EBelgeClient against a scripted HTTP handler that answers each request with the next
 * queued status and body, and checks how each kind of reply maps onto Error, Retryable and Reason.
 * Most cases go through SenderAlias, which puts a successful login ahead of the alias reply so the
 * token step passes first. The handler records every request path, so tests can count calls or
 * prove none were made. A request beyond the script empties the queue and Dequeue throws, failing
 * the test.
 */
using System.Net;

namespace Dravidor.Gib.Tests;

/// <summary>The client's handling of replies that the integrator replacement never gives.</summary>
public class EBelgeClientReplyTests
{
    /// <summary>
    /// The login reply lives 600 seconds; the token renewal test relies on this figure.
    /// </summary>
    private const string Login = """{"access_token":"t1","expires_in":600}""";
    private static readonly EBelgeCredentials Account = new("Firma", "kullanici", "parola", "7");

    /// <summary>
    /// The replies are consumed strictly in order, one per request, whatever the request asks for.
    /// </summary>
    private sealed class ScriptedHandler(params (int Status, string Body)[] replies) : HttpMessageHandler
    {
        private readonly Queue<(int Status, string Body)> _replies = new(replies);

        public List<string> Paths { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The path is recorded before a reply is taken, so Paths.Count equals the number of
            // requests the client attempted.
            Paths.Add(request.RequestUri!.AbsolutePath);
            var (status, body) = _replies.Dequeue();
            return Task.FromResult(new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) });
        }
    }

    /// <summary>
    /// Each client gets a fresh EBelgeTokenCache, so no token carries over from another test. No
    /// request leaves the process, because the handler answers everything.
    /// </summary>
    private static EBelgeClient Client(ScriptedHandler handler, TimeProvider? clock = null) =>
        new(new HttpClient(handler), new EBelgeOptions("http://entegrator.test/token", "http://entegrator.test/"), new EBelgeTokenCache(), clock);

    /// <summary>
    /// Login is always the first reply, so the given replies answer the alias request itself.
    /// </summary>
    private static Task<EBelgeResult<string>> SenderAlias(params (int, string)[] replies) =>
        Client(new ScriptedHandler([(200, Login), .. replies])).SenderAliasAsync(Account, "1234567890", default);

    [Fact]
    public async Task Post_ServerErrorAndNonJsonAreRetried()
    {
        // A 503 with an HTML page is retryable. Its message joins the status with the page text
        // cut out of the markup.
        var outage = await SenderAlias((503, "<html><body><h1>Service Unavailable</h1></body></html>"));
        Assert.Equal(("e-Belge servisi 503 döndü. Service Unavailable", true, "unreachable"), (outage.Error, outage.Retryable, outage.Reason));

        // A 200 whose body is not JSON is still treated as unreachable and retried.
        var html = await SenderAlias((200, "<html>hata</html>"));
        Assert.Equal((true, "unreachable"), (html.Retryable, html.Reason));
        Assert.StartsWith("e-Belge yanıtı okunamadı", html.Error);
    }

    [Fact]
    public async Task Post_RefusalsAreFinal()
    {
        // An explicit success false is final, not retried.
        var refused = await SenderAlias((200, """{"success":false}"""));
        Assert.Equal(("e-Belge servisi isteği tamamlayamadı.", false, "rejected"), (refused.Error, refused.Retryable, refused.Reason));

        // An errorCode counts as a refusal even with success true and data present; the code and
        // message are joined with " - ".
        var coded = await SenderAlias((200, """{"success":true,"errorCode":"E42","message":"Seri kapalı","data":{}}"""));
        Assert.Equal(("E42 - Seri kapalı", false), (coded.Error, coded.Retryable));

        // A 404 is final, unlike the 503 above, and takes its text from the JSON message field.
        var notFound = await SenderAlias((404, """{"message":"Bulunamadı"}"""));
        Assert.Equal(("e-Belge servisi 404 döndü. Bulunamadı", false, "rejected"), (notFound.Error, notFound.Retryable, notFound.Reason));
    }

    [Fact]
    public async Task Post_NoDataIsRetriedAndEmptyAliasListIsRefused()
    {
        // Success with no data field is retried rather than refused.
        var noData = await SenderAlias((200, """{"success":true}"""));
        Assert.Equal(("e-Belge servisi data alanını döndürmedi.", true, "unreachable"), (noData.Error, noData.Retryable, noData.Reason));

        // This alias entry lacks the product and userDocumentTypeName fields that the accepted
        // reply below carries, and the reply is refused as final.
        var noAlias = await SenderAlias((200, """{"data":{"products":[{"customerAliases":[{"name":"a","aliasTypeName":"GONDERICI_BIRIM"}]}]}}"""));
        Assert.Equal((false, "rejected"), (noAlias.Retryable, noAlias.Reason));
    }

    [Fact]
    public async Task Post_OkCarriesStatusAndRaw()
    {
        const string reply = """{"data":{"products":[{"product":1,"customerAliases":[{"name":"gb","aliasTypeName":"GONDERICI_BIRIM","userDocumentTypeName":"Invoice"}]}]}}""";
        var ok = await SenderAlias((200, reply));
        // Raw keeps the exact reply body and HttpStatus its status code alongside the picked
        // alias.
        Assert.Equal(("gb", 200, reply), (ok.Data, ok.HttpStatus, ok.Raw));
    }

    [Fact]
    public async Task Authenticate_KeepsTokenUntilTwoMinutesBeforeExpiry()
    {
        var clock = new TestClock(new DateTimeOffset(2026, 1, 1, 9, 0, 0, TimeSpan.Zero));
        var handler = new ScriptedHandler((200, Login), (200, """{"access_token":"t2"}"""));
        var client = Client(handler, clock);

        var first = await client.AuthenticateAsync(Account, default);
        // With expires_in 600 and renewal two minutes early, the token is due at 480 seconds, so
        // at 479 the cached t1 is returned without a request.
        clock.Now += TimeSpan.FromSeconds(479);
        var cached = await client.AuthenticateAsync(Account, default);
        // At 480 seconds the token is due, so a second login runs and returns t2.
        clock.Now += TimeSpan.FromSeconds(1);
        var renewed = await client.AuthenticateAsync(Account, default);

        Assert.Equal(("t1", "t1", "t2"), (first.Token, cached.Token, renewed.Token));
        // Only the two logins reached the handler; the cached call made no request.
        Assert.Equal(2, handler.Paths.Count);
    }

    [Fact]
    public async Task Authenticate_FailuresTellWhetherToRetry()
    {
        // A 401 is final with credentials_rejected, and error_description is appended after
        // "Yanıt: ".
        var rejected = await Client(new ScriptedHandler((401, """{"error_description":"Parola yanlış"}"""))).AuthenticateAsync(Account, default);
        Assert.Equal(("e-Belge servisi kullanıcı adını ya da parolayı kabul etmedi. Yanıt: Parola yanlış", false, "credentials_rejected"),
            (rejected.Error, rejected.Retryable, rejected.Reason));

        var down = await Client(new ScriptedHandler((502, "Bad Gateway"))).AuthenticateAsync(Account, default);
        var noToken = await Client(new ScriptedHandler((200, "{}"))).AuthenticateAsync(Account, default);
        var notJson = await Client(new ScriptedHandler((200, "<html/>"))).AuthenticateAsync(Account, default);
        // A gateway error, a reply without access_token and a non-JSON body are all retryable and
        // give no token.
        Assert.All([down, noToken, notJson], r => Assert.Equal((null, true, "unreachable"), (r.Token, r.Retryable, r.Reason)));

        // This handler has no replies, so any request would throw. The empty Paths check shows
        // that a blank password and empty options are refused before any HTTP call.
        var handler = new ScriptedHandler();
        var missing = await Client(handler).AuthenticateAsync(Account with { Password = " " }, default);
        var unset = await new EBelgeClient(new HttpClient(handler), new EBelgeOptions("", ""), new EBelgeTokenCache()).AuthenticateAsync(Account, default);
        Assert.Equal(("credentials_missing", "not_configured"), (missing.Reason, unset.Reason));
        Assert.Empty(handler.Paths);
    }
}
