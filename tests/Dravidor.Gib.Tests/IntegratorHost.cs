/*
 * Hosts the integrator replacement in-process through WebApplicationFactory and swaps its
 * TimeProvider for a TestClock that tests move by hand. It exposes an EBelgeClient bound to the
 * factory's in-memory HttpClient, plus fixed seller and buyer accounts. The send helpers build
 * UBL-TR with UblTrWriter, assert success and return the request id. Dispose shuts the hosted
 * server down.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Dravidor.Gib.Tests;

/// <summary>The integrator replacement started in-process, its clock held by the test.</summary>
internal sealed class IntegratorHost : IDisposable
{
    public const string SellerId = "1234567890", BuyerId = "9876543210";
    public static readonly EBelgeCredentials Seller = new("Dravidor Enerji A.Ş.", "dravidor", "Dravidor.2026", "1001");
    public static readonly EBelgeCredentials Buyer = new("Örnek Lojistik Ltd. Şti.", "ornek", "Ornek.2026", "1002");

    private readonly WebApplicationFactory<Program> _factory;

    public IntegratorHost()
    {
        // The clock is registered as a singleton, so the server reads the very instance the test
        // advances.
        _factory = new WebApplicationFactory<Program>()
            .WithWebHostBuilder(b => b.ConfigureServices(s => s.AddSingleton<TimeProvider>(Clock)));
        // The factory's client routes to the in-memory server, so the localhost URLs never touch
        // the network.
        Client = new EBelgeClient(_factory.CreateClient(),
            new EBelgeOptions("http://localhost/oauth/token", "http://localhost"), new EBelgeTokenCache());
    }

    /// <summary>
    /// Starts at the current time, not a fixed instant. From and To use the real clock, not this
    /// one, and span a day either side of now.
    /// </summary>
    public TestClock Clock { get; } = new(DateTimeOffset.Now);

    public EBelgeClient Client { get; }

    public static DateTime From => DateTime.Now.AddDays(-1);

    public static DateTime To => DateTime.Now.AddDays(1);

    /// <summary>Sends an e-Fatura from the seller to the buyer; returns the envelope and the ETTN.</summary>
    public async Task<(string Envelope, string Ettn)> SendAsync(string? xml = null)
    {
        // A fresh ETTN per call is written into both the built XML and the dispatch, so they
        // agree.
        var ettn = Guid.NewGuid().ToString();
        // When xml is supplied it is sent unchanged, and only the dispatch carries the new ETTN.
        xml ??= UblTrWriter.Write(UblTrWriterTests.Invoice(buyer: BuyerId) with { Ettn = ettn });
        var sent = await Client.SendEInvoiceAsync(Seller, new EInvoiceDispatch(SellerId, "urn:mail:defaultgb@dravidor.example",
            BuyerId, "urn:mail:defaultpk@ornek.example", ettn, xml), default);
        // On failure the client's error text becomes the assertion message.
        Assert.True(sent.Success, sent.Error);
        return (sent.Data!.RequestId, ettn);
    }

    public async Task<string> SendArchiveAsync()
    {
        var ettn = Guid.NewGuid().ToString();
        // Uses a separate number prefix and the e-Archive profile; the default 11-digit buyer
        // matches the recipient id passed below.
        var xml = UblTrWriter.Write(UblTrWriterTests.Invoice("ARS2026000000000") with { Ettn = ettn, Profile = UblProfile.EArchive });
        var sent = await Client.SendEArchiveAsync(Seller, new EArchiveDispatch(SellerId, "12345678901", ettn, xml), default);
        Assert.True(sent.Success, sent.Error);
        return sent.Data!.RequestId;
    }

    public void Dispose() => _factory.Dispose();
}

/// <summary>
/// Only GetUtcNow is overridden; everything else comes from the base TimeProvider.
/// </summary>
internal sealed class TestClock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = now;

    public override DateTimeOffset GetUtcNow() => Now;
}
