/*
 * Checks that LinkFirmato reads an expiry from a page URL that wraps, URL-encoded, an inner URL
 * carrying the signing time and validity in seconds.
 */
using System.Web;
using Photobooth.Services;

namespace Photobooth.Tests;

public class LinkFirmatoTests
{
    private static string Pagina(int secondi)
    {
        // The inner query names and the time format passed to ToString come from apa.bgt.
        var interno = "https://pagamenti.example/paga?" + apa.bgt.aBa() + "="
            + HttpUtility.UrlEncode(new DateTime(2026, 12, 1, 10, 0, 0).ToString(apa.bgt.aBB()))
            + "&" + apa.bgt.aBb() + "=" + secondi;
        return "https://negozio.example/?" + apa.bgt.aBA() + "=" + HttpUtility.UrlEncode(interno);
    }

    [Fact]
    public void LaScadenzaEIlMomentoDellaFirmaPiuLaValidita()
    {
        var scadenza = LinkFirmato.Scadenza(Pagina(600));
        Assert.NotNull(scadenza);
        // Links differing only by 600 seconds of validity must give expiries 600 seconds apart; a
        // link without the wrapped value gives null.
        Assert.Equal(TimeSpan.FromSeconds(600), scadenza - LinkFirmato.Scadenza(Pagina(0)));
        Assert.Null(LinkFirmato.Scadenza("https://negozio.example/?altro=1"));
    }
}
