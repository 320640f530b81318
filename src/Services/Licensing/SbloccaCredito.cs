using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Photobooth.Services;

/// <summary>Come e' finita la richiesta di sblocco di un credito dal portale.</summary>
public enum SbloccaCreditoEsito
{
    /// <summary>Credito sbloccato: il portale riporta i crediti rimasti.</summary>
    Ok,
    /// <summary>Il cliente non ha crediti da sbloccare.</summary>
    NessunCredito,
    /// <summary>Risposta di rifiuto o non riconosciuta.</summary>
    Errore,
}

/// <summary>L'esito dello sblocco con i crediti rimasti secondo il portale (0 se non riportati).</summary>
public sealed record SbloccaCreditoResult(SbloccaCreditoEsito Esito, int CrediteRestant);

/// <summary>
/// Sblocco di un credito del trial dal portale cliente, per e-mail e macchina. Gli errori di rete e
/// di lettura della risposta arrivano a chi chiama come eccezioni.
/// </summary>
public static class SbloccoCreditoPortale
{
    /// <summary>Codice d'errore del portale per un cliente senza crediti.</summary>
    public const string ErroreNessunCredito = "NESSUN_CREDITO";

    public static async Task<SbloccaCreditoResult> SbloccaAsync(HttpClient http, string portale, string email,
        string machineId, string machineName, CancellationToken token = default)
    {
        var corpo = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["email"] = email,
            ["machine_id"] = machineId,
            ["machine_name"] = machineName
        });
        using var contenuto = new StringContent(corpo, Encoding.UTF8, "application/json");
        using var risposta = await http.PostAsync(portale.TrimEnd('/') + "/sblocca_credito", contenuto, token).ConfigureAwait(false);
        var testo = await risposta.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        // Un corpo che non e' un oggetto JSON solleva qui, come un errore di rete.
        using var doc = JsonDocument.Parse(testo);
        var radice = doc.RootElement;
        int rimasti = radice.TryGetProperty("crediti", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : 0;
        if (risposta.IsSuccessStatusCode && radice.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return new SbloccaCreditoResult(SbloccaCreditoEsito.Ok, rimasti);
        bool senzaCrediti = radice.TryGetProperty("errore", out var err) && err.ValueKind == JsonValueKind.String
            && err.GetString() == ErroreNessunCredito;
        return new SbloccaCreditoResult(senzaCrediti ? SbloccaCreditoEsito.NessunCredito : SbloccaCreditoEsito.Errore, rimasti);
    }
}
