using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using Photobooth.Services;
using Photobooth.Services.Licensing;
using QRCoder;

namespace Photobooth;

// -----------------------------------------------------------------------------
// MainWindow.RisultatoProva
// Crediti consumati dall'evento, la prova online e il recupero della chiave per
// e-mail, i caricamenti per il QR e il QR della prova, i prompt AI.
// -----------------------------------------------------------------------------
public partial class MainWindow
{
    // ─── crediti ─────────────────────────────────────────────────
    private static int CreditiCostoScheda;
    private static int CreditiCostoPro;
    private int _creditiEvento;
    private int _sfondoEvento;
    private bool _creditoPendente;
    private bool _avvisoCreditiEventoMostrato;
    private int _trialAiRemaining;

    // ─── prova e caricamenti ─────────────────────────────────────
    private bool _provaMarketing;
    private bool _avvisoReteLento;

    /// <summary>La chiave di licenza in uso, o null se non ce n'e'.</summary>
    private string? LeggiChiaveLicenza() => string.IsNullOrWhiteSpace(_chiaveLicenza) ? null : _chiaveLicenza.Trim();

    /// <summary>
    /// Chiede al server la chiave della licenza registrata con l'indirizzo. La chiave ricevuta si
    /// salva; altrimenti il server la manda per e-mail.
    /// </summary>
    private async Task<KeyRecoveryEmailResult> InviaRecuperaEmailAsync(string email)
    {
        if (!_internet.IsOnline) return KeyRecoveryEmailResult.Offline;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            using var contenuto = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["email"] = email,
                ["macchina"] = CalcolaMachineID(),
            });
            using var risposta = await _uploadHttp.PostAsync(Urls.RecuperaChiave, contenuto, cts.Token);
            if ((int)risposta.StatusCode == 429) return KeyRecoveryEmailResult.TroppiTentativi;
            if (!risposta.IsSuccessStatusCode) return KeyRecoveryEmailResult.Errore;
            var json = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(await risposta.Content.ReadAsStringAsync());
            if (json == null) return KeyRecoveryEmailResult.Errore;
            if (!json.TryGetValue("ok", out JsonElement ok) || ok.ValueKind != JsonValueKind.True) return KeyRecoveryEmailResult.NonTrovata;
            string chiave = json.TryGetValue("chiave", out JsonElement ch) && ch.ValueKind == JsonValueKind.String ? ch.GetString() ?? "" : "";
            if (chiave.Length == 0) return KeyRecoveryEmailResult.EmailInviata;
            ScriviFileDpapi(chiave, ChiaveLicenzaFile);
            _chiaveLicenza = chiave;
            AppLogger.Info("Chiave di licenza recuperata per e-mail");
            return KeyRecoveryEmailResult.Recuperata;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            AppLogger.Warn("Recupero chiave: server non raggiungibile (" + ex.Message + ")");
            return KeyRecoveryEmailResult.Offline;
        }
        catch (JsonException ex)
        {
            AppLogger.Warn("Recupero chiave: risposta non valida (" + ex.Message + ")");
            return KeyRecoveryEmailResult.Errore;
        }
    }

    /// <summary>
    /// Chiede al server la prova online per l'indirizzo. Con la risposta positiva la prova si
    /// registra firmata con la scadenza e i crediti dati dal server; altrimenti l'errore del
    /// server resta in <c>_ultimoErroreProva</c> e si mostra, e la prova non c'e'. Senza il
    /// consenso al trattamento dei dati nulla va al server: e' la prova gia' attiva su questo PC,
    /// ripresa all'avvio dal suo file firmato (il primo argomento e' allora il titolo per il log);
    /// un file che non si legge riporta all'attivazione.
    /// </summary>
    private async Task AttivaProvaOnlineAsync(string email, bool gdprConsensoGiaAcquisito, bool marketingConsensoGiaAcquisito, string nome, string codice)
    {
        _ultimoErroreProva = "";
        // Una prova che il servizio non concede, o un file che non si legge, non vale: la finestra
        // resta dietro l'attivazione.
        _isTrial = false;
        if (!gdprConsensoGiaAcquisito)
        {
            if (LeggiTrialFirmato(out int? rimasti, out DateTime? fine) && fine is DateTime scadenzaFile)
            {
                _isTrial = true;
                _trialExpires = scadenzaFile;
                if (rimasti is int r) _trialAiRemaining = r;
                AppLogger.Info($"{email}: fino al {scadenzaFile:g}, {_trialAiRemaining} crediti");
                ProseguiAvviaAppDopoLicenza();
                return;
            }
            AppLogger.Warn(email + ": file della prova non leggibile");
            OverlayAttivazione.Visibility = Visibility.Visible;
            return;
        }
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var (valida, scadenza, crediti, errore) = await EsitoLicenzaEstensioni.ChiediProvaAsync(_uploadHttp, new Dictionary<string, string>
            {
                ["email"] = email,
                ["nome"] = nome,
                ["codice"] = codice,
                ["macchina"] = CalcolaMachineID(),
                ["gdpr"] = "1",
                ["marketing"] = marketingConsensoGiaAcquisito || _provaMarketing ? "1" : "0",
            }, cts.Token);
            if (valida)
            {
                ScriviTrialFirmato(email, scadenza, crediti);
                _isTrial = true;
                _trialExpires = scadenza;
                _trialAiRemaining = crediti;
                AppLogger.Info($"Prova attivata fino al {scadenza:d} con {crediti} crediti");
                // Come la prova ripresa dal file: crediti, scadenza e il controllo della scadenza
                // (una scadenza gia' passata porta alla prova scaduta).
                ProseguiAvviaAppDopoLicenza();
                return;
            }
            _ultimoErroreProva = errore;
            AppLogger.Warn("Prova online rifiutata: " + _ultimoErroreProva);
            // Il codice mancante non e' un errore: il server l'ha appena mandato per e-mail.
            if (_ultimoErroreProva != "codice_mancante") MostraErroreProva(Traduci("Attivazione della prova non riuscita"));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            _ultimoErroreProva = "rete";
            AppLogger.Warn("Prova online: " + ex.Message);
            MostraErroreProva(Traduci(UiStrings.KeyRecoveryOffline));
        }
    }

    /// <summary>Il link personale della prova per la licenza, dal server.</summary>
    private async Task<string> OttieniUrlProvaAsync(string chiave)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        using var risposta = await _uploadHttp.GetAsync($"{Urls.LinkProva}?licenza={Uri.EscapeDataString(chiave)}", cts.Token);
        risposta.EnsureSuccessStatusCode();
        var dati = JsonSerializer.Deserialize<Dictionary<string, string>>(await risposta.Content.ReadAsStringAsync());
        if (dati != null && dati.TryGetValue("url", out string? url) && Uri.IsWellFormedUriString(url, UriKind.Absolute)) return url;
        throw new InvalidOperationException("risposta senza url");
    }

    /// <summary>Il link del QR con l'origine della visita (campagna "prova" dal QR della cabina).</summary>
    private static string AggiungiParametriTracking(string url)
    {
        if (url.Contains("utm_source=", StringComparison.OrdinalIgnoreCase)) return url;
        return url + (url.Contains('?') ? "&" : "?") + "utm_source=cabina&utm_medium=qr&utm_campaign=prova";
    }

    /// <summary>Il QR di un testo come immagine congelata (si crea anche fuori dal thread della finestra).</summary>
    private static BitmapImage GeneraQrBitmap(string testo)
    {
        using var generatore = new QRCodeGenerator();
        using QRCodeData dati = generatore.CreateQrCode(testo, QRCodeGenerator.ECCLevel.M);
        return BitmapHelper.DaDati(new PngByteQRCode(dati).GetGraphic(10));
    }

    /// <summary>Un solo QR alla volta: si chiude quello della foto.</summary>
    private void ChiudiPannelliQr()
    {
        QrContainer.Visibility = Visibility.Collapsed;
    }

    /// <summary>Chiede al servizio un posto per un file da mostrare nel QR.</summary>
    private async Task<UploadTarget> RichiediPostoCaricamentoAsync()
    {
        string licenza = LeggiChiaveLicenza() ?? "";
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var risposta = await _uploadHttp.GetAsync(
            $"{Urls.SlotCaricamento}?licenza={Uri.EscapeDataString(licenza)}&macchina={Uri.EscapeDataString(CalcolaMachineID())}", cts.Token);
        string corpo = await risposta.Content.ReadAsStringAsync();
        if (!risposta.IsSuccessStatusCode) throw new Exception(string.Format(Traduci("upload_url_errore"), corpo));
        var dati = JsonSerializer.Deserialize<Dictionary<string, string>>(corpo);
        if (dati == null
            || !dati.TryGetValue("uploadUrl", out string? uploadUrl) || string.IsNullOrEmpty(uploadUrl)
            || !dati.TryGetValue("qrUrl", out string? qrUrl) || string.IsNullOrEmpty(qrUrl))
            throw new Exception(Traduci("upload_risposta_non_valida"));
        return new UploadTarget(uploadUrl, qrUrl, dati.TryGetValue("disposition", out string? disposizione) ? disposizione ?? "" : "");
    }

    /// <summary>L'avviso della rete lenta, al piu' una volta per caricamento.</summary>
    private void MostraAvvisoReteLenta()
    {
        if (_avvisoReteLento) return;
        _avvisoReteLento = true;
        Dispatcher.BeginInvoke(() => MostraAvviso(Traduci("Rete lenta: il caricamento richiede piu' tempo del solito"), 5));
    }

    /// <summary>Un caricamento per il QR ha fallito il primo tentativo: si avvisa della rete lenta.</summary>
    private void SegnalaUploadLento()
    {
        _avvisoReteLento = false;
        MostraAvvisoReteLenta();
    }

    /// <summary>Il file della cornice dello spazio n nella cartella dati.</summary>
    private static string PercorsoCornice(int n) => AppPaths.Combine($"cornice_{n}.png");

    /// <summary>
    /// La cornice dello spazio n e' cambiata (o il file indicato): cache e miniature si rileggono,
    /// e se e' la cornice in uso si ricalcolano le finestre e il live.
    /// </summary>
    private void InvalidaCacheCornice(int n, string? percorso)
    {
        string file = percorso ?? PercorsoCornice(n);
        ResetCacheGlobali();
        BitmapHelper.RimuoviDaCache(file);
        if (!string.Equals(_session.PercorsoCornice, file, StringComparison.OrdinalIgnoreCase)) return;
        CalcolaFori(file);
        ApplicaOverlayCornice();
    }

    // ─── prompt AI ───────────────────────────────────────────────

    /// <summary>L'AI non si puo' usare ora: spenta per la sessione, rete assente o prova esaurita (con l'avviso).</summary>
    private bool AiNonDisponibile()
    {
        if (_aiDisabilitatoSessione)
        {
            MostraAvviso(Traduci("Effetti AI non disponibili in questa sessione"), null);
            return true;
        }
        if (!_internet.IsOnline)
        {
            MostraAvviso(Traduci("Serve la connessione a internet per gli effetti AI"), null);
            return true;
        }
        if (_isTrial && _trialAiRemaining <= 0)
        {
            MostraTrialEsaurito();
            return true;
        }
        return false;
    }

    /// <summary>La pagina dei prompt parte senza scelta.</summary>
    private void PreparaPromptAi()
    {
        _session.IsPromptSet = false;
        _session.IsBgReplacementSelected = false;
        _session.PromptScelto = 0;
    }

    /// <summary>Prima i prompt in cache, poi quelli aggiornati dal server.</summary>
    private async Task InizializzaPromptAiAsync()
    {
        AggiornaUiPrompt();
        await RiprendiSincronizzazionePromptAsync();
    }

    /// <summary>
    /// I prompt del pack mostrato si rileggono dalla cache appena sincronizzata; i preferiti (che
    /// non hanno un pack0.json) dalla loro.
    /// </summary>
    private async Task AggiornaPromptAsync() => await Dispatcher.InvokeAsync(() =>
    {
        if (_packCorrente == 0) CaricaPreferiti();
        else CaricaCachedItemsQuiet(_packCorrente);
    });

    /// <summary>Anteprime e pulsanti dei pack ridisegnati.</summary>
    private void AggiornaUiPrompt()
    {
        AggiornaFiltroAI();
        AggiornaBottoniPack();
    }
}
