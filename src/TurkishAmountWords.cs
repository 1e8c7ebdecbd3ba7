namespace Dravidor.Gib;

/// <summary>
/// Tutarı Türkçe sözcüklerle yazar (ör. 12859,95 → "OnikiBinSekizYüzElliDokuzTürkLirası
/// DoksanBeşKuruş", boşluksuz).
/// Sözcükler bitişik yazılır; "BirYüz" yerine "Yüz", "BirBin" yerine "Bin" yazılır.
/// </summary>
public static class TurkishAmountWords
{
    private static readonly string[] Ones = { "", "Bir", "İki", "Üç", "Dört", "Beş", "Altı", "Yedi", "Sekiz", "Dokuz" };
    private static readonly string[] Tens = { "", "On", "Yirmi", "Otuz", "Kırk", "Elli", "Altmış", "Yetmiş", "Seksen", "Doksan" };
    private static readonly string[] Scales = { "", "Bin", "Milyon", "Milyar", "Trilyon" };

    private static readonly Dictionary<string, (string Whole, string Minor)> Currencies = new(StringComparer.OrdinalIgnoreCase)
    {
        ["TRY"] = ("TürkLirası", "Kuruş"),
        ["TL"] = ("TürkLirası", "Kuruş"),
        ["EUR"] = ("Euro", "Cent"),
        ["USD"] = ("AmerikanDoları", "Cent"),
        ["GBP"] = ("İngilizSterlini", "Peni"),
    };

    /// <summary>
    /// Para birimi kodu bilinenlerdense (<see cref="Currencies"/>) tam kısım birim adıyla, varsa
    /// kuruş kısmı alt birim adıyla boşluksuz eklenir; bilinmeyenlerde birim olarak büyük harfli
    /// kod yazılır ve kuruş kısmı yazılmaz.
    /// </summary>
    public static string Of(decimal amount, string currency = "TRY")
    {
        string unit, minor;
        if (Currencies.TryGetValue(currency, out var known)) (unit, minor) = known;
        else { minor = ""; unit = currency.ToUpperInvariant(); }
        bool negative = amount < 0;
        // Rounding happens before the split so that cents can never reach 100. For example,
        // 12859.955 becomes 12859.96, giving whole 12859 and cents 96.
        decimal v = decimal.Round(Math.Abs(amount), 2, MidpointRounding.AwayFromZero);
        long whole = (long)Math.Floor(v);
        int cents = (int)Math.Round((v - whole) * 100, MidpointRounding.AwayFromZero);

        var sb = new System.Text.StringBuilder();
        if (negative) sb.Append("Eksi");
        // When only cents are present and written, the zero whole part and its unit are left out.
        // For example, 0.50 TRY gives "ElliKuruş" rather than a "SıfırTürkLirası" prefix.
        bool centsOnly = whole == 0 && cents > 0 && minor.Length > 0;
        sb.Append(centsOnly ? "" : Words(whole)).Append(centsOnly ? "" : unit);
        if (cents > 0 && minor.Length > 0) sb.Append(Words(cents)).Append(minor);
        return sb.ToString();
    }

    public static string Words(long number)
    {
        if (number == 0) return "Sıfır";
        if (number < 0) return "Eksi" + Words(-number);

        var sb = new System.Text.StringBuilder();
        int groupIndex = 0;
        // Groups of three digits are stored least significant first, so 12859 becomes [859, 12].
        // The index of each group selects its entry in Scales.
        var groups = new List<int>();
        while (number > 0)
        {
            groups.Add((int)(number % 1000));
            number /= 1000;
        }
        for (int i = groups.Count - 1; i >= 0; i--)
        {
            int group = groups[i];
            groupIndex = i;
            if (group == 0) continue;
            // A lone 1 in the thousands group is written as "Bin", not "BirBin". In higher groups,
            // such as millions, "Bir" is kept.
            if (group == 1 && groupIndex == 1) { }
            else sb.Append(Hundreds(group));
            sb.Append(Scales[groupIndex]);
        }
        return sb.ToString();
    }

    private static string Hundreds(int number)
    {
        var sb = new System.Text.StringBuilder();
        int h = number / 100, rest = number % 100;
        if (h > 0)
        {
            // A hundreds digit of 1 gives "Yüz" alone, so 100 is written without "Bir".
            if (h > 1) sb.Append(Ones[h]);
            sb.Append("Yüz");
        }
        sb.Append(Tens[rest / 10]).Append(Ones[rest % 10]);
        return sb.ToString();
    }
}
