// Örnek: bir şarj işleminin faturasını yazar ve e-Belge entegratörüne gönderir. Alıcı e-Fatura
// kullanıcısıysa e-Fatura, değilse e-Arşiv olarak gider; kuyruk yanıt verene dek beklenir.
// Kullanım: SendInvoice <login-url> <base-url> <kullanıcı> <parola> <müşteri-no> <alıcı VKN/TCKN>
using Dravidor.Gib;

// The example needs exactly six arguments. Exit code 2 marks wrong usage. Exit code 1 means a
// failed call or an Error answer from the queue.
if (args.Length != 6)
{
    Console.Error.WriteLine("Kullanım: SendInvoice <login-url> <base-url> <kullanıcı> <parola> <müşteri-no> <alıcı VKN/TCKN>");
    return 2;
}

const string SellerId = "1234567890";
var buyerId = args[5];
var credentials = new EBelgeCredentials("Dravidor Enerji A.Ş.", args[2], args[3], args[4]);
var client = new EBelgeClient(new HttpClient(), new EBelgeOptions(args[0], args[1]));

try
{
    // Ok unwraps every EBelgeResult. A failed result throws InvalidOperationException, which the
    // catch below prints and turns into exit code 1. The lookup's Registered flag picks e-Fatura
    // or e-Arşiv throughout the rest of the run.
    var recipient = Ok(await client.LookupRecipientAsync(credentials, buyerId, default));
    var now = DateTime.Now;
    var ettn = Guid.NewGuid().ToString();
    // An 11-character id is taken as a person's TCKN and any other length as a company's VKN. For
    // example, "12345678901" builds a Person party.
    var buyer = buyerId.Length == 11
        ? UblParty.Person(buyerId, recipient.Title ?? "", "Gül Sok. 2", "Kadıköy", "İstanbul", "34710")
        : UblParty.Company(buyerId, recipient.Title ?? "Alıcı", "Gül Sok. 2", "Kadıköy", "İstanbul", "34710", taxOffice: "Kadıköy");
    // The series prefix and profile follow the recipient: "DRV" with Basic when registered, "DRA"
    // with EArchive otherwise. The line holds 22.5 KWH × 8.5 = 191.25, and 20% tax on that gives
    // 38.25.
    var xml = UblTrWriter.Write(new UblInvoice(
        ettn, UblTrWriter.PlaceholderNumber(recipient.Registered ? "DRV" : "DRA", now.Year),
        recipient.Registered ? UblProfile.Basic : UblProfile.EArchive, "SATIS", now, "TRY",
        UblParty.Company(SellerId, "Dravidor Enerji A.Ş.", "Atatürk Cad. 1", "Çankaya", "Ankara", "06100", taxOffice: "Kavaklıdere"),
        buyer,
        [new UblLine("Elektrikli araç şarj hizmeti", 22.5m, "KWH", 8.5m, 191.25m, 20m, 38.25m)],
        [UblTrWriter.ChargeNote("IST-042", "Kadıköy Sahil")],
        new UblPeriod(now.AddMinutes(-40), now)));

    // The product is kept with the receipt so the queue is asked under the same product. The
    // e-Fatura branch first fetches the seller's sender alias and sends to recipient.Alias, which
    // is null-forgiven here.
    var (product, receipt) = recipient.Registered
        ? (EBelgeProduct.EInvoice, Ok(await client.SendEInvoiceAsync(credentials, new EInvoiceDispatch(
            SellerId, Ok(await client.SenderAliasAsync(credentials, SellerId, default)), buyerId, recipient.Alias!, ettn, xml), default)))
        : (EBelgeProduct.EArchive, Ok(await client.SendEArchiveAsync(credentials, new EArchiveDispatch(SellerId, buyerId, ettn, xml), default)));

    // The loop polls once a second and ends only when the state leaves Unanswered.
    var status = Ok(await client.QueueStatusAsync(credentials, product, receipt.RequestId, default));
    while (status.State == EBelgeQueueState.Unanswered)
    {
        await Task.Delay(TimeSpan.FromSeconds(1));
        status = Ok(await client.QueueStatusAsync(credentials, product, receipt.RequestId, default));
    }

    Console.WriteLine($"{(recipient.Registered ? "e-Fatura" : "e-Arşiv")} {receipt.RequestId}: numara {status.DocumentNumber}, durum {status.State}");
    // Only the Error state gives exit code 1; every other answered state gives 0.
    return status.State == EBelgeQueueState.Error ? 1 : 0;
}
catch (InvalidOperationException ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

// On Success this returns Data with the null check suppressed. Otherwise it throws with
// result.Error as the message.
static T Ok<T>(EBelgeResult<T> result) => result.Success ? result.Data! : throw new InvalidOperationException(result.Error);
