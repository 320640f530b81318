using System.Net.Http;
using System.Text.Json;

namespace Photobooth.Services;

/// <summary>
/// Le richieste al servizio online della cabina (<see cref="AppConfig.ServizioUrl"/>) dai servizi
/// senza finestra, nella forma delle altre: un modulo in POST, la risposta in JSON con "ok".
/// </summary>
internal static class ServizioOnline
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Manda il modulo all'indirizzo; la risposta se il servizio l'ha accettato ("ok": true), null
    /// se l'ha rifiutato o non risponde (il motivo va nel log).
    /// </summary>
    public static async Task<JsonElement?> InviaAsync(string url, IEnumerable<KeyValuePair<string, string>> campi)
    {
        try
        {
            using var contenuto = new FormUrlEncodedContent(campi);
            using var risposta = await _http.PostAsync(url, contenuto).ConfigureAwait(false);
            using var json = JsonDocument.Parse(await risposta.Content.ReadAsStringAsync().ConfigureAwait(false));
            var radice = json.RootElement;
            bool oggetto = radice.ValueKind == JsonValueKind.Object;
            if (risposta.IsSuccessStatusCode && oggetto
                && radice.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                return radice.Clone();
            string errore = oggetto && radice.TryGetProperty("errore", out var er) ? er.ToString() : "HTTP " + (int)risposta.StatusCode;
            AppLogger.Warn($"Servizio online {url}: rifiutato ({errore})");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            AppLogger.Warn($"Servizio online {url}: {ex.Message}");
        }
        return null;
    }
}
