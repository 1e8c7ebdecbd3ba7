/*
 * Checks that EBelgeText.Readable turns integrator replies into short plain text. It prefers a
 * trimmed JSON message or error_description and strips HTML, dropping style and script content.
 * Empty HTML becomes a fixed notice, other JSON passes through unchanged, long text is cut to 300
 * characters and null becomes an empty string.
 */
namespace Dravidor.Gib.Tests;

public class EBelgeTextTests
{
    [Fact]
    public void Readable_TakesMessageFromJson()
        => Assert.Equal("Fatura numarası kullanılmış.",
            EBelgeText.Readable("""{ "success": false, "message": " Fatura numarası kullanılmış. " }"""));

    /// <summary>
    /// The body is over 400 characters, yet message is still found, so JSON is read before the text
    /// is cut.
    /// </summary>
    [Fact]
    public void Readable_TakesMessageFromJsonLongerThanTheCut()
        => Assert.Equal("Belge reddedildi.",
            EBelgeText.Readable($$"""{ "detail": "{{new string('x', 400)}}", "message": "Belge reddedildi." }"""));

    [Fact]
    public void Readable_CutsHtmlAndOtherRepliesToText()
    {
        Assert.Equal("502 Bad Gateway nginx",
            EBelgeText.Readable("<html><head><style>h1{color:red}</style><script>var a=1;</script></head><body><h1>502 Bad Gateway</h1><hr>nginx</body></html>"));
        Assert.Equal("(entegratör HTML hata sayfası döndürdü)", EBelgeText.Readable("<html><body></body></html>"));
        Assert.Equal("Parola hatalı", EBelgeText.Readable("""{"error":"invalid_grant","error_description":"Parola hatalı"}"""));
        Assert.Equal("""{"code":1}""", EBelgeText.Readable("""{"code":1}"""));
        Assert.Equal(300, EBelgeText.Readable(new string('x', 500)).Length);
        Assert.Equal("", EBelgeText.Readable(null));
    }
}
