using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using Photobooth.Services;
using Photobooth.Services.Licensing;

namespace Photobooth;

// L'attivazione della licenza col codice e i controlli col server licenze.
public partial class MainWindow
{
    /// <summary>La prova in corso; AppConfig.IsTrial la segue per i servizi fuori dalla finestra.</summary>
    private bool _isTrial { get => AppConfig.IsTrial; set => AppConfig.IsTrial = value; }
    /// <summary>La schermata da cui e' stata aperta l'attivazione col codice (null se non in modalita' codice).</summary>
    private FrameworkElement? _attivazioneDa;
    private bool _ricontrolloInCorso;
    private StatoCollegamentoBlocco _statoCollegamentoBlocco = StatoCollegamentoBlocco.Ok;

    /// <summary>Una delle schermate di licenza (attivazione, scaduta, prova finita, sessione altrove) e' aperta.</summary>
    private bool SchermataLicenzaAperta => SchermateLicenza().Any(s => s.Visibility == Visibility.Visible);

    /// <summary>Il nome della schermata di licenza aperta, per il log; null se nessuna.</summary>
    private string? SchermataLicenzaNome => SchermateLicenza().FirstOrDefault(s => s.Visibility == Visibility.Visible)?.Name;

    private FrameworkElement[] SchermateLicenza() => new FrameworkElement[] { OverlayAttivazione, OverlayScaduta, OverlayTrialScaduto, OverlaySessioneAttiva };

    /// <summary>
    /// Il collegamento col server licenze si vede dai due avvisi della licenza: il controllo in
    /// corso e il server che non risponde (anche per mancanza di rete).
    /// </summary>
    private void AggiornaSchermataCollegamento()
    {
        StatoLicenza.Visibility = _statoCollegamentoBlocco == StatoCollegamentoBlocco.Controllo ? Visibility.Visible : Visibility.Collapsed;
        ImpostaServerIrraggiungibile(_statoCollegamentoBlocco is not (StatoCollegamentoBlocco.Ok or StatoCollegamentoBlocco.Controllo));
    }

    /// <summary>
    /// Attiva sul server il codice di licenza per questo PC. Restituisce l'esito e, se non e'
    /// riuscita, il codice d'errore del server ("rete" se il server non risponde).
    /// </summary>
    private async Task<(bool Ok, string Messaggio)> AttivaChiaveOnlineAsync(string codice)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var contenuto = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["chiave"] = codice,
                ["machine_id"] = CalcolaMachineID(),
                ["nome_pc"] = NomePc(),
                ["impronta"] = CalcolaFingerprint(false),
            });
            using var risposta = await _uploadHttp.PostAsync(Backend.Url("attiva"), contenuto, cts.Token);
            var dati = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(await risposta.Content.ReadAsStringAsync(cts.Token));
            if (dati == null) return (false, "risposta");
            _ultimaRispostaServerLicenzeUtc = DateTime.UtcNow;
            bool ok = dati.TryGetValue("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            string errore = !ok && dati.TryGetValue("errore", out var errEl) && errEl.ValueKind == JsonValueKind.String ? errEl.GetString() ?? "" : "";
            AppLogger.Info($"Attivazione {MascheraChiave(codice)}: {(ok ? "riuscita" : "rifiutata " + errore)}");
            return (ok, errore);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Attivazione: server non raggiunto: " + ex.Message);
            return (false, "rete");
        }
    }

    /// <summary>La licenza del codice e' scaduta: la chiave resta salvata e si apre la schermata di rinnovo.</summary>
    private void ScadenzaSalvata()
    {
        AppConfig.LicenzaKey = _chiaveLicenza;
        ScriviFileDpapi(_chiaveLicenza, ChiaveLicenzaFile);
        OverlayAttivazione.Visibility = Visibility.Collapsed;
        OverlayScaduta.Visibility = Visibility.Visible;
    }

    /// <summary>Lo stato della licenza secondo il server (null se non risponde).</summary>
    private async Task<Dictionary<string, JsonElement>?> ChiediStatoLicenzaAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            using var contenuto = new FormUrlEncodedContent(ParametriRichiestaLicenza());
            using var risposta = await _uploadHttp.PostAsync(Backend.Url("controllo"), contenuto, cts.Token);
            var dati = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(await risposta.Content.ReadAsStringAsync(cts.Token));
            if (dati != null) _ultimaRispostaServerLicenzeUtc = DateTime.UtcNow;
            return dati;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Controllo licenza: server non raggiunto: " + ex.Message);
            return null;
        }
    }

    /// <summary>Il nome di questo PC.</summary>
    private static string NomePc() => Environment.MachineName;

    /// <summary>Chiede al server l'evento attivo della licenza e lo ricorda come l'evento in corso.</summary>
    private async Task _SelezionaEventoAttivoDaServerAsync(string chiave)
    {
        var risposta = await ProxyLicenzaAsync("evento_attivo", new Dictionary<string, object?> { ["chiave"] = chiave }, 15);
        if (risposta is not { } r || !r.TryGetProperty("evento", out var ev) || ev.ValueKind != JsonValueKind.String) return;
        string evento = ev.GetString() ?? "";
        if (evento.Length == 0) return;
        using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(apa.bgt.jA());
        k?.SetValue(apa.bgt.jK(), evento);
    }

    /// <summary>Proiezione chiusa: l'evento non la ricorda piu'.</summary>
    private static void _ChiudiMetaProiezione(EventStore.EventoMeta meta)
    {
        meta.ProiezioneCode = null;
        meta.ProiezionePin = null;
        meta.ProiezioneInviate = null;
        meta.ProiezioneChiavi = null;
    }

    /// <summary>Lo stato della proiezione: il passo per il log e l'errore da mostrare (vuoto: nessuno).</summary>
    private void ImpostaStato(string stato, string errore)
    {
        _proErrore = errore;
        AppLogger.Info("Proiezione: " + stato + (errore.Length > 0 ? " — " + errore : ""));
    }
}

// Il profilo pubblicitario scaricato dal server.
public partial class MainWindow
{
    /// <summary>Il profilo letto dalla risposta del server.</summary>
    private struct ProfiloPubblicitario
    {
        public JsonElement p;
    }

    /// <summary>Il campo di testo del profilo; vuoto se manca o non e' un testo.</summary>
    private static string CampoProfilo(string campo, ref ProfiloPubblicitario profilo)
        => profilo.p.ValueKind == JsonValueKind.Object && profilo.p.TryGetProperty(campo, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
}
