/*
 * Handles the licence proxy calls, the Pro projection upload queue, the update prompt and the
 * import of a pending licence key. Every proxy request goes through ProxyLicenzaAsync, which posts
 * a JSON body and returns the parsed root or null, so callers treat null as "change nothing".
 * ElaboraCodaProAsync is guarded by the _proOccupato flag. When the projection folder changes it
 * starts a new projection and releases the previous code, and every CorniciRecentiMax rounds it
 * refreshes the Pro state from the server before sending up to three files. The update and licence
 * flows validate their input first and only then change state or ask the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Photobooth.Services;
using Photobooth.Services.Licensing;
using MessageBox = System.Windows.MessageBox;

namespace Photobooth;

public partial class MainWindow : Window
{
    // HttpClient condiviso per le chiamate proxy (timeout per-request)
    private async Task<JsonElement?> ProxyLicenzaAsync(string azione, Dictionary<string, object?> body, int timeoutS)
    {
        try
        {
            // The timeout covers both the POST and reading the body; a cancellation throws into
            // the catch below and gives null.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutS));
            using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var resp = await _uploadHttp.PostAsync(Backend.ProxyUrl + azione, content, cts.Token);
            string json = await resp.Content.ReadAsStringAsync(cts.Token);
            using var doc = JsonDocument.Parse(json);
            // Clone is needed because the JsonDocument is disposed when the method returns. Any
            // JSON body is returned, whatever the HTTP status code.
            return doc.RootElement.Clone();
        }
        catch (Exception ex)
        {
            // A network error, a timeout or a body that is not JSON all end here as null.
            AppLogger.Warn("Proxy " + azione + ": " + ex.Message);
            return null;
        }
    }

    // Recupera il pacchetto Pro comprato per questa chiave.
    // Non distruttivo: errore di rete => nessun cambiamento.
    private async Task RecuperaProDaServerAsync()
    {
        var doc = await ProxyLicenzaAsync(Backend.ProxyRecuperoPro, new()
        {
            ["body_pro_code"] = _chiaveLicenza,
            ["body_pro_api_key"] = _proCode   // prova di possesso = codice gratuito
        }, 15);
        // A failed proxy call leaves every field unchanged.
        if (doc == null) return;
        var root = doc.Value;
        // GetInt32 throws if the value is not a number; the exception reaches the caller's catch.
        if (root.TryGetProperty("pro_schermi_illimitati", out var si))
            _proSchermi = si.GetInt32();

        // Clearing _proCartella makes the next queue round see a folder change and call
        // AvviaProiezioneAsync again.
        if (root.TryGetProperty("trovato", out var tr) && tr.GetBoolean())
        {
            _proCartella = ""; _proCode = ""; // non emessi qui
        }
    }

    // Elabora la coda Pro: al massimo 3 file per giro, i piu' recenti per primi.
    private async Task ElaboraCodaProAsync()
    {
        // A call that arrives while another round is still awaiting returns at once. The outer
        // finally resets the flag even after the early returns below.
        if (_proOccupato) return;
        _proOccupato = true;
        try
        {
            try
            {
                if (!ProiezioneAttiva || string.IsNullOrEmpty(_chiaveLicenza)) return;
                string cartella = CartellaProiezione();
                if (cartella == "") return;
                if (!_internet.IsOnline || DateTime.UtcNow < _proProssimoTentativo) return;

                // The comparison ignores case, so the same folder written with different casing
                // does not restart the projection.
                if (!string.Equals(cartella, _proCartella, StringComparison.OrdinalIgnoreCase))
                {
                    // If there is no code in memory, the code saved in the settings is used, so a
                    // code from an earlier session can still be released.
                    string codicePrecedente = _proCode != "" ? _proCode : LeggiImpostazione("ProCode");
                    await AvviaProiezioneAsync(cartella);
                    // The old code is released only if a new, different code was obtained.
                    if (_proCode != "" && codicePrecedente != "" && codicePrecedente != _proCode)
                        await RilasciaCodiceProAsync(codicePrecedente);
                    if (_proCode != "")
                        SalvaImpostazione("ProCode", _proCode);
                }

                if (_proCode == "") return;
                // This is a pre-increment: with CorniciRecentiMax = 5, the server refresh runs on
                // rounds 5, 10, 15, and so on.
                if (++_proGiri % CorniciRecentiMax == 0)
                    await RecuperaProDaServerAsync();

                // Files are left out until 3 seconds have passed since their last write.
                DateTime limite = DateTime.UtcNow.AddSeconds(-3);
                DateTime vecchio = DateTime.UtcNow.AddMinutes(-10);
                bool includiVideo = LeggiImpostazione("ProVideo") == "1" && !_videoInCorso;
                // OrderBy on a bool puts false first, so files under 10 minutes old come before
                // older ones, newest first within each group. For example, files aged 1, 9, 12 and
                // 20 minutes are ordered 1, 9, 12, 20. Ties fall back to name descending, then
                // non-.mp4 before .mp4, then non-.gif before .gif.
                List<string> coda = ElencaFileEvento(cartella, includiVideo)
                    .Where(f => File.GetLastWriteTimeUtc(f) < limite)
                    .OrderBy(f => File.GetLastWriteTimeUtc(f) < vecchio)
                    .ThenByDescending(f => File.GetLastWriteTimeUtc(f))
                    .ThenByDescending(f => Path.GetFileName(f))
                    .ThenBy(f => Path.GetExtension(f).Equals(".mp4", StringComparison.OrdinalIgnoreCase))
                    .ThenBy(f => Path.GetExtension(f).Equals(".gif", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // The count is set before the AI check, so the label shows the backlog even when
                // sending is skipped.
                _proInCoda = coda.Count;
                if (_aiInCorso) return;

                // The loop stops between sends if AI work starts or the connection drops.
                foreach (string file in coda.Take(3))
                {
                    if (_aiInCorso || !_internet.IsOnline) break;
                    await InviaFileProiezioneAsync(file);
                    // The original list is recounted with DaElaborarePro, so files that were just
                    // sent drop out of the count.
                    _proInCoda = coda.Count(DaElaborarePro);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Proxy " + ex.Message);
            }
        }
        finally
        {
            _proOccupato = false;
            AggiornaCartellinoProiezione();
        }
    }

    // Chiede se l'utente vuole aggiornare ora. Se si', scarica e avvia il setup.
    private async Task AvviaAggiornamento()
    {
        AppLogger.Warn("Aggiornamento: controllo con notifica.");
        // If the assembly has no version, it falls back to 0.0.0.
        Version current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version
            ?? new Version(0, 0, 0);
        string nuovaVersione = "", urlSetup = "", sha256 = "";
        // Any failure leaves the strings empty; the validation below then rejects them and the
        // warning is shown.
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            string json = await http.GetStringAsync(Backend.UrlVersion);
            var root = JsonDocument.Parse(json).RootElement;
            nuovaVersione = root.TryGetProperty("version", out var ev) ? (ev.GetString() ?? "") : "";
            urlSetup = root.TryGetProperty("url", out var eu) ? (eu.GetString() ?? "") : "";
            sha256 = root.TryGetProperty("sha256", out var es) ? (es.GetString() ?? "") : "";
        }
        catch (Exception ex) { AppLogger.Warn("Aggiornamento: version.json: " + ex.Message); }

        // URL attendibile (HTTPS + host ufficiale) e versione non inferiore all'attuale
        bool ok = Uri.TryCreate(urlSetup, UriKind.Absolute, out var uri)
               && uri.Scheme == Uri.UriSchemeHttps && uri.Host == Backend.UpdateHost;
        bool nuova = Version.TryParse(nuovaVersione, out var nv)
                    && new Version(nv.Major, nv.Minor, Math.Max(0, nv.Build))
                       .CompareTo(new Version(current.Major, current.Minor, Math.Max(0, current.Build))) >= 0;
        if (!ok || !nuova || string.IsNullOrWhiteSpace(sha256))
        {
            AppLogger.Warn($"Aggiornamento non valido: v={nuovaVersione} (attuale {current})");
            MessageBox.Show(Traduci("Aggiornamento non valido o versione non attendibile."),
                Traduci("Aggiornamenti"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Yes is the default button; any other result cancels.
        if (MessageBox.Show(Traduci("Installare la nuova versione scaricata e verificata (backup, log, robocopy di AppData)?"),
            Traduci("Aggiornamenti"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes) != MessageBoxResult.Yes)
        {
            return;
        }
        await EseguiAggiornamentoSilenziosoAsync(nuovaVersione, urlSetup, sha256, true);
    }

    // Applica una chiave di licenza in attesa, se diversa da quella attuale e valida.
    private async Task<bool> ImportaLicenzaPendenteAsync()
    {
        string chiave = LeggiLicenzaPendente();
        if (string.IsNullOrEmpty(chiave) || chiave == _chiaveLicenza)
            return false;

        // Only the last four characters are logged: "ABCD1234" becomes "****1234", and keys of
        // four characters or fewer become "****".
        string chiaveLog = chiave.Length > 4 ? "****" + chiave.Substring(chiave.Length - 4) : "****";
        AppLogger.Info("Licenza pendente trovata: " + chiaveLog);
        var (valida, errore) = await VerificaLicenzaAsync(chiave);
        // On a network error the pending key is kept for a later attempt; any other rejection
        // discards it.
        if (!valida && errore == "rete")
            return false;
        if (!valida)
        {
            AppLogger.Info("Licenza pendente rifiutata: " + errore + " (scartata)");
            CancellaLicenzaPendente();
            return false;
        }

        // The pending key is deleted only after the key has been stored in memory, in the file and
        // in the config. If writing the file throws, the pending key stays.
        _chiaveLicenza = chiave;
        ScriviFileDpapi(chiave, ChiaveLicenzaFile);
        AppConfig.LicenzaKey = chiave;
        CancellaLicenzaPendente();
        // Invoke runs the UI refresh synchronously on the window's dispatcher before the
        // background check starts.
        Dispatcher.Invoke(AggiornaUiLicenza);
        await ControllaLicenzaBackgroundAsync();
        return true;
    }
}
