using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net;

namespace Dravidor.Gib;

public static class EBelgeText
{
    /// <summary>
    /// GİB / entegratör hata cevabından insanca okunur kısa metin üretir.
    /// JSON ise varsa message/error alanını alır; HTML ise etiketleri temizler.
    /// Böylece UI'da ham HTML veya bozuk JSON gösterilmez.
    /// </summary>
    public static string Readable(string? text)
    {
        // Shorten never returns null, and it returns an empty string for null or blank input, so
        // the null-forgiving operator holds here.
        string raw = Shorten(text)!;
        if (!raw.StartsWith('{')) return raw;

        try
        {
            // The whole reply is parsed, so a JSON reply longer than 300 characters still gives its
            // message; only the raw fallback is cut.
            using var doc = JsonDocument.Parse(text!);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return raw;
            foreach (string key in new[] { "message", "error_description", "error", "title" })
            {
                if (doc.RootElement.TryGetProperty(key, out var value)
                    && value.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(value.GetString()))
                    return value.GetString()!.Trim();
            }
            return raw;
        }
        catch (JsonException)
        {
            return raw;
        }
    }

    public static string? Shorten(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var t = text.TrimStart();
        if (t.StartsWith('<'))
        {
            // Script and style blocks are removed first so their code does not survive as text
            // once the tags are stripped.
            t = Regex.Replace(t, "<(script|style)[^>]*>.*?</\\1>", " ",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            t = Regex.Replace(t, "<[^>]+>", " ");
            t = WebUtility.HtmlDecode(Regex.Replace(t, "\\s+", " ")).Trim();
            // A page made only of markup would otherwise yield an empty message.
            if (t.Length == 0) return "(entegratör HTML hata sayfası döndürdü)";
        }
        return t.Length <= 300 ? t : t[..300];
    }
}
