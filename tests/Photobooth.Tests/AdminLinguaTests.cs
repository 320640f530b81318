/*
 * Checks that every language table has exactly the keys of Lingua.Codici, uses the Italian text
 * itself as the key, and keeps the same placeholders and bullet as that key.
 */
using System.Text.RegularExpressions;

namespace Photobooth.Tests;

public class AdminLinguaTests
{
    [Fact]
    public void OgniLinguaTraduceOgniChiaveTenendoISegnaposto()
    {
        var tabelle = Lingua.Tabelle();
        Assert.Equal(Lingua.Codici, tabelle.Keys);
        Assert.Equal("Cancel", tabelle["en"][Lingua.Annulla]);
        // Una traduzione che perde "{0}" o il "•" della durata darebbe testi sbagliati o
        // un'eccezione in string.Format.
        static string Segnaposto(string testo) =>
            string.Join(",", Regex.Matches(testo, @"\{\d+(:[^}]*)?\}|•").Select(m => m.Value).Order());
        foreach (var (chiave, italiano) in tabelle["it"])
        {
            // The Italian table maps each key to itself. Placeholders are compared after sorting,
            // so a translation may put them in another order.
            Assert.Equal(chiave, italiano);
            foreach (var codice in Lingua.Codici)
                Assert.Equal(Segnaposto(chiave), Segnaposto(tabelle[codice][chiave]));
        }
    }
}
