using System.Globalization;
using System.Web;

namespace Photobooth.Services;

/// <summary>
/// Legge la scadenza impressa dal sito dentro il link di pagamento.
/// La pagina porta nella query il link interno, che a sua volta contiene il
/// momento in cui è stato firmato e per quanti secondi è valido. Qui ci
/// interessa solo la data di scadenza.
/// </summary>
public static class LinkFirmato
{
    /// <summary>Data di scadenza del link, o null se il link non è firmato o non è riconoscibile.</summary>
    public static DateTime? Scadenza(string urlPagina)
    {
        try
        {
            // The signed link is nested inside the page query, so there are two parsing levels.
            var link = HttpUtility.ParseQueryString(new Uri(urlPagina).Query)[apa.bgt.aBA()];
            if (string.IsNullOrEmpty(link)) return null;
            var dentro = HttpUtility.ParseQueryString(new Uri(link).Query);
            // The signing moment is read as UTC, so the expiry returned is in UTC.
            if (!DateTime.TryParseExact(dentro[apa.bgt.aBa()], apa.bgt.aBB(),
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var momento)) return null;
            // The expiry is the signing moment plus the validity in seconds; if the seconds are
            // missing or not an integer, the result is null.
            return int.TryParse(dentro[apa.bgt.aBb()], out var secondi) ? momento.AddSeconds(secondi) : null;
        }
        catch { return null; }
    }
}
