using System.Net.Http;
using System.Text.Json;

namespace Photobooth.Services.Licensing;

/// <summary>Come e' finita la richiesta della licenza di questo PC al server.</summary>
public enum EsitoLicenza
{
    /// <summary>Il server non ha una licenza per questo PC (o la risposta non era valida).</summary>
    NonTrovata,
    /// <summary>Il server ha dato la chiave, salvata in locale.</summary>
    Recuperata,
    /// <summary>Il server ha mandato il codice per e-mail invece della chiave: nulla e' salvato.</summary>
    EmailInviata,
    /// <summary>Il server non conosce questo PC.</summary>
    DevImeiSconosciuto,
    /// <summary>Il server non ha risposto (rete assente o errore della richiesta).</summary>
    Offline,
}

public static class EsitoLicenzaEstensioni
{
    /// <summary>L'esito come (valida, errore): valida solo se la chiave e' stata recuperata;
    /// l'errore e' "rete" quando il server non ha risposto, cosi' chi chiama puo' riprovare piu'
    /// tardi invece di scartare la chiave.</summary>
    public static void Deconstruct(this EsitoLicenza esito, out bool valida, out string errore)
    {
        valida = esito == EsitoLicenza.Recuperata;
        errore = esito switch
        {
            EsitoLicenza.Recuperata => "",
            EsitoLicenza.Offline => "rete",
            EsitoLicenza.EmailInviata => "email inviata",
            EsitoLicenza.DevImeiSconosciuto => "pc sconosciuto",
            _ => "non trovata",
        };
    }

    /// <summary>
    /// Chiede la prova online al servizio (<see cref="Urls.ProvaOnline"/>) e ne legge la risposta:
    /// la prova vale solo con "ok" vero, la scadenza e i crediti; altrimenti l'errore del servizio,
    /// o "HTTP n" se non lo dice. Rete e risposta non JSON arrivano a chi chiama come eccezioni.
    /// </summary>
    public static async Task<(bool valida, DateTime scadenza, int crediti, string errore)> ChiediProvaAsync(
        HttpClient http, Dictionary<string, string> campi, CancellationToken token)
    {
        using var contenuto = new FormUrlEncodedContent(campi);
        using var risposta = await http.PostAsync(Urls.ProvaOnline, contenuto, token);
        var json = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(await risposta.Content.ReadAsStringAsync());
        bool ok = json != null && json.TryGetValue("ok", out JsonElement okEl) && okEl.ValueKind == JsonValueKind.True;
        if (ok
            && json!.TryGetValue("scadenza", out JsonElement sc) && DateTime.TryParse(sc.GetString(), out DateTime scadenza)
            && json.TryGetValue("crediti", out JsonElement cr) && cr.TryGetInt32(out int crediti))
            return (true, scadenza, crediti, "");
        string errore = json != null && json.TryGetValue("errore", out JsonElement er) ? er.GetString() ?? "" : "";
        return (false, default, 0, errore.Length == 0 ? "HTTP " + (int)risposta.StatusCode : errore);
    }
}
