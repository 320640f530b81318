using System.Globalization;

namespace Photobooth.Services;

/// <summary>
/// Le foto degli ospiti pubblicate sul cloud attraverso il servizio online: quando i loro eventi
/// si eliminano, il servizio le toglie dallo storage.
/// </summary>
public static class SupabaseUploader
{
    /// <summary>Toglie dal cloud le foto pubbliche indicate (i loro indirizzi pubblici).</summary>
    public static async Task ApplicaPurgeAsync(IReadOnlyList<string> indirizzi)
    {
        if (indirizzi.Count == 0) return;
        if (await ServizioOnline.InviaAsync(Urls.PurgeCloud, Campi(indirizzi)) != null)
            AppLogger.Info($"Cloud: tolte {indirizzi.Count} foto pubbliche");
    }

    /// <summary>Il modulo di una richiesta sulle foto: la licenza e un campo "url" per foto.</summary>
    internal static IEnumerable<KeyValuePair<string, string>> Campi(IReadOnlyList<string> indirizzi)
        => indirizzi.Select(u => new KeyValuePair<string, string>("url", u))
            .Prepend(new KeyValuePair<string, string>("licenza", AppConfig.LicenzaKey));
}

/// <summary>
/// Gli elenchi degli ospiti (i cuori delle foto e gli elenchi delle feste) tenuti dal servizio
/// online: le foto degli eventi eliminati se ne staccano.
/// </summary>
public static class VercelSupabaseUploader
{
    /// <summary>Scadenza (UTC) del token di caricamento, dall'ultima risposta del servizio; default finche' non e' arrivata.</summary>
    public static DateTime TokenScadenzaUtc { get; private set; }

    /// <summary>Stacca le foto indicate dagli elenchi degli ospiti.</summary>
    public static async Task ElengApplicaDetachAsync(IReadOnlyList<string> indirizzi)
    {
        if (indirizzi.Count == 0) return;
        var risposta = await ServizioOnline.InviaAsync(Urls.DetachElenchi, SupabaseUploader.Campi(indirizzi));
        if (risposta == null) return;
        if (risposta.Value.TryGetProperty("scadenza", out var sc) && sc.ValueKind == System.Text.Json.JsonValueKind.String
            && DateTime.TryParse(sc.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var scadenza))
            TokenScadenzaUtc = scadenza;
        AppLogger.Info($"Cloud: {indirizzi.Count} foto staccate dagli elenchi");
    }
}
