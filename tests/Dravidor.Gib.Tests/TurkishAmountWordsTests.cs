/*
 * Checks that TurkishAmountWords spells an amount as joined, capitalised Turkish words followed by
 * the currency name and, if nonzero, its subunit.
 */
namespace Dravidor.Gib.Tests;

public class TurkishAmountWordsTests
{
    [Fact]
    public void Of_WritesLiraAndKurus()
        => Assert.Equal("BirMilyonİkiYüzOtuzDörtBinBeşYüzAltmışYediTürkLirasıBeşKuruş",
            TurkishAmountWords.Of(1_234_567.05m));

    [Fact]
    public void Of_CentsOnlyNegativeAndUnknownCurrency()
    {
        Assert.Equal("ElliKuruş", TurkishAmountWords.Of(0.50m));
        // Here -20.095 rounds to 20.10, giving "OnCent", and the sign becomes "Eksi".
        Assert.Equal("EksiYirmiEuroOnCent", TurkishAmountWords.Of(-20.095m, "eur"));
        // An unknown code is uppercased and used as the name, and the 50-cent part is dropped.
        Assert.Equal("OnCHF", TurkishAmountWords.Of(10.50m, "chf"));
        // Zero still names the currency.
        Assert.Equal("SıfırTürkLirası", TurkishAmountWords.Of(0m));
    }

    [Fact]
    public void Words_DropsBirBeforeBinAndYuzOnly()
    {
        // "Bir" is dropped before Bin and Yüz but kept before Milyon and Milyar, as the last two
        // cases show.
        Assert.Equal("Bin", TurkishAmountWords.Words(1000));
        Assert.Equal("YüzBinYüz", TurkishAmountWords.Words(100_100));
        Assert.Equal("BirMilyonBin", TurkishAmountWords.Words(1_001_000));
        Assert.Equal("İkiMilyarBir", TurkishAmountWords.Words(2_000_000_001));
    }
}
