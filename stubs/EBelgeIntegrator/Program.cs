// Replacement of the e-Belge integrator for running and testing Dravidor.Gib: the OAuth2 password
// login and every JSON API path that EBelgeClient calls, with its state in memory.
using Dravidor.Gib;
using EBelgeIntegrator;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddSingleton(services => new Integrator(
    builder.Configuration.GetSection("Integrator").Get<IntegratorSettings>() ?? new(),
    services.GetRequiredService<TimeProvider>()));
var app = builder.Build();
var integrator = app.Services.GetRequiredService<Integrator>();

app.MapPost("/oauth/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["grant_type"] != "password")
        return Results.Json(new { error = "unsupported_grant_type", error_description = "Yalnız password akışı desteklenir." }, statusCode: 400);
    lock (integrator)
    {
        return integrator.Login(form["username"], form["password"], form["customer_id"]) is { } token
            ? Results.Json(new { access_token = token, token_type = "bearer", expires_in = integrator.Settings.TokenLifeSeconds })
            : Results.Json(new { error = "invalid_grant", error_description = "Kullanıcı adı, parola ya da müşteri numarası hatalı." }, statusCode: 400);
    }
});

var api = app.MapGroup("/api/v1");

// Every path needs a valid bearer token; the answer goes under data, a refusal as success: false.
void Post<TBody>(string path, Func<FirmSettings, TBody, object> answer) =>
    api.MapPost(path, (HttpRequest request, TBody body) =>
    {
        lock (integrator)
        {
            if (integrator.FirmOf(request.Headers.Authorization) is not { } firm) return Results.Unauthorized();
            try
            {
                var data = answer(firm, body);
                return data as IResult ?? Results.Json(new { success = true, data });
            }
            catch (Refused refused)
            {
                return Results.Json(new { success = false, errorCode = refused.Code, message = refused.Message });
            }
        }
    });

Post<IdentifierBody>("/einvoice/customer-questioning", (_, body) => integrator.Customer(body.Identifier));
Post<IdentifierBody>("/customer/product-aliases", (firm, body) => integrator.ProductAliases(firm, body.Identifier));
Post<EInvoiceSendBody>("/einvoice/send", integrator.SendEInvoice);
Post<EArchiveSendBody>("/earchive/send", integrator.SendEArchive);
Post<QueueBody>("/einvoice/queue-last-response", (firm, body) => integrator.QueueLastResponse(firm, EBelgeProduct.EInvoice, body));
Post<QueueBody>("/earchive/queue-last-response", (firm, body) => integrator.QueueLastResponse(firm, EBelgeProduct.EArchive, body));
Post<LastStatusBody>("/einvoice/last-status", integrator.LastStatus);
Post<DocumentNoBody>("/einvoice/document-no", integrator.DocumentNo);
Post<DownloadBody>("/einvoice/download", (firm, body) => integrator.Download(firm, EBelgeProduct.EInvoice, body));
Post<DownloadBody>("/earchive/download", (firm, body) => integrator.Download(firm, EBelgeProduct.EArchive, body));
Post<ListBody>("/einvoice/inbox/envelopes", integrator.InboxEnvelopes);
Post<ListBody>("/einvoice/inbox/invoices", (firm, body) => integrator.Invoices(firm, body, inbox: true));
Post<MarkBody>("/einvoice/inbox/mark-as-read", integrator.MarkAsRead);
Post<ListBody>("/einvoice/sendbox/invoices", (firm, body) => integrator.Invoices(firm, body, inbox: false));
Post<ListBody>("/earchive/list", integrator.ArchiveList);

app.Run();
