namespace Photobooth.Services;

/// <summary>Il riepilogo online degli eventi del cliente, tenuto dal servizio online.</summary>
public static class MenuWebSync
{
    /// <summary>Aggiorna online il riepilogo dell'evento; vero se il servizio l'ha accettato.</summary>
    public static async Task<bool> AggiornaEventoAsync(string chiaveLicenza, string idEvento, string nome, string dataInizio,
        int foto, int stampe, int ai, int durataSecondi, int video)
        => await ServizioOnline.InviaAsync(Urls.RiepilogoEvento, new Dictionary<string, string>
        {
            ["licenza"] = chiaveLicenza,
            ["id"] = idEvento,
            ["nome"] = nome,
            ["data_inizio"] = dataInizio,
            ["foto"] = foto.ToString(),
            ["stampe"] = stampe.ToString(),
            ["ai"] = ai.ToString(),
            ["durata"] = durataSecondi.ToString(),
            ["video"] = video.ToString(),
        }).ConfigureAwait(false) != null;
}
