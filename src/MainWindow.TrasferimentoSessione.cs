/*
 * Handles several main-window actions: purchase toasts that fade out after a delay, choosing a
 * shot from the thumbnails, a one-off WinRT webcam restart in MJPG, option buttons that save and
 * resync settings, and moving the licence session to this PC. The transfer posts this machine's
 * identity, plus the stored token and any confirmation text, as a form to the licence API. On
 * success it applies the returned credits, expiry and token. If the server asks for confirmation
 * it shows a panel instead. On a token error it renews the token once and calls itself again with
 * riprovato set. Both toasts write into the same TxtToastAcquisto and ToastAcquisto elements, so a
 * later toast replaces the text of an earlier one.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Photobooth.Services;

namespace Photobooth;

/// <summary>
/// Finestra principale del Photobooth
/// </summary>
public partial class MainWindow : Window
{
    // ── Toast acquisto crediti ──
    private async void MostraToastAcquisto(int crediti, string scadenza)
    {
        // The method is async void, so this catch-all keeps exceptions from escaping to the
        // dispatcher; a failure is only logged under the given tag.
        try
        {
            if (TxtToastAcquisto == null || ToastAcquisto == null) return;

            string testo = Traduci("toast_acquisto_completato");
            // A positive count replaces the generic text; for example, 10 gives "10 " followed by
            // the translated suffix. Zero or a negative count keeps the generic completion text.
            if (crediti > 0)
                testo = $"{crediti} {Traduci("toast_crediti_aggiunti")}";
            // An empty or unparseable expiry adds no second line; a parsed date is appended as
            // day/month/year using the translated format string.
            if (!string.IsNullOrEmpty(scadenza) && DateTime.TryParse(scadenza, out var data))
                testo = testo + "\n" + string.Format(Traduci("toast_valida_fino_al"), data.ToString("dd/MM/yyyy"));

            TxtToastAcquisto.Text = testo;
            ToastAcquisto.Visibility = Visibility.Visible;
            ToastAcquisto.Opacity = 1;

            // The toast stays fully visible for 4.5 seconds, then fades over 700 ms, and the
            // completion handler runs after the fade.
            await Task.Delay(4500);
            if (ToastAcquisto == null) return;

            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(700));
            fade.Completed += ToastAcquisto_FadeCompletato;
            ToastAcquisto.BeginAnimation(UIElement.OpacityProperty, fade);
        }
        catch (Exception ex) { AppLogger.Silent("toast.acquisto", ex); }
    }

    // ── Toast acquisto in attesa di conferma ──
    private async void MostraToastAcquistoInAttesa()
    {
        try
        {
            if (TxtToastAcquisto == null || ToastAcquisto == null) return;

            TxtToastAcquisto.Text = Traduci("toast_acquisto_in_attesa");
            ToastAcquisto.Visibility = Visibility.Visible;
            ToastAcquisto.Opacity = 1;

            // This pending-confirmation toast stays on screen longer than the completion toast: 8
            // seconds before the same 700 ms fade.
            await Task.Delay(8000);
            if (ToastAcquisto == null) return;

            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(700));
            fade.Completed += ToastAcquistoInAttesa_FadeCompletato;
            ToastAcquisto.BeginAnimation(UIElement.OpacityProperty, fade);
        }
        catch (Exception ex) { AppLogger.Silent("toast.acquisto.attesa", ex); }
    }

    private async void Page_Click(object sender, RoutedEventArgs e)
    {
        // The button's string Tag carries the shot's file path; clicks are ignored while a capture
        // is running.
        if (sender is not Button { Tag: string p } || _session.IsCapturing) return;

        // Strip: selezione singolo scatto per la strip
        if (_session.IsStripMode)
        {
             // In strip mode the click only records and shows the candidate, and only when
             // PageScatto is visible; buttons are not disabled and no scroll happens.
             if (PageScatto is not { Visibility: Visibility.Visible }) return;
             _stripCandidataPath = p;
             MostraStripCandidata(p);
             AppLogger.Info($"Strip: scatto candidato selezionato: {System.IO.Path.GetFileName(p)}");
             return;
        }
        Button_Disable();
        // Marca la sessione come BestShot SOLO se lo scatto appartiene alla thumbnail
        // bar (cartella di appoggio BestShot). Scatto normale → _sessioneDaBestShot = false.
        _sessioneDaBestShot = p.StartsWith(BestShotTempDir, StringComparison.OrdinalIgnoreCase);
        // The chosen path is stored whatever its origin, BestShot folder or normal shot.
        _scattoFisicoSonyPath = p;

        // Anteprima dello scatto scelto nel rettangolo Fotocamera.
        AggiornaAnteprimaCrop(p);

        AppLogger.Info($"Scatto utente mostrato: {System.IO.Path.GetFileName(p)}");
        // After the preview is updated, the best-shots strip scrolls back to offset 0.
        await ScrollBestScatti(0);
    }

    // ── Webcam WinRT: fallback automatico in MJPG quando arrivano pochi frame ──
    private async void ProvaMjpgAutomatico(int ricevuti, int attesi)
    {
        // The restart happens at most once while _mjpgAutoProvato stays set, and never while
        // capturing or while AI processing runs.
        if (_mjpgAutoProvato || !_useWinRtCamera || _session.IsCapturing || _aiInCorso) return;

        // The flag is set before any await, so calls that arrive during the restart return at the
        // guard.
        _mjpgAutoProvato = true;
        AppLogger.Info($"WinRT: ricevuti {ricevuti} frame su {attesi} attesi, riavvio automatico della webcam in MJPG");
        // The forced subtype is set before restarting so ApriCameraAsync opens the device in
        // MJPG; a failed restart is only logged and the flag stays set.
        _camWinRt.SottotipoForzato = "MJPG";
        try
        {
            // The camera reopens with the current device index and the selected resolution; an
            // item without a FormatoCamera tag gives a null format.
            int indice = IndiceCameraSelezionata();
            var formato = (CmbRisoluzione?.SelectedItem as ComboBoxItem)?.Tag as FormatoCamera;
            await ApriCameraAsync(indice, formato);
        }
        catch (Exception ex) { AppLogger.Warn("WinRT: riavvio MJPG fallito: " + ex.Message); }
    }

    // ── Pulsanti opzione: il Tag del pannello è il gruppo, il Tag del pulsante il valore ──
    private async void Opzione_Click(object s, RoutedEventArgs e)
    {
        // The pattern matches only a button whose parent is a Panel with a string Tag (the group)
        // and that has a string Tag itself (the value).
        if (s is not Button { Parent: Panel { Tag: string gruppo }, Tag: string valore }) return;

        // Print group: "no" sets copie to 0 and leaves stampa unchanged; any other value stores it
        // as stampa and sets copie to 1.
        if (gruppo == "stampa")
        {
            if (valore == "no")
            {
                ImpostaOpzione("copie", "0");
            }
            else
            {
                ImpostaOpzione("stampa", valore);
                ImpostaOpzione("copie", "1");
            }
        }
        else
        {
            ImpostaOpzione(gruppo, valore);
        }
        // Options are saved and the UI resynced for every group; only a language change skips the
        // preview refresh.
        SalvaOpzioni();
        Sync_Opzioni();
        if (gruppo != "lingua")
            await AggiornaAnteprimaOpzioniAsync();
    }

    // ── Trasferimento della sessione di licenza su questo PC ──
    private async Task TrasferisciSessioneAsync(string conferma, bool riprovato = false)
    {
        // Both buttons stay disabled for the whole request; the finally block re-enables them on
        // every exit, including success and the confirmation panel.
        BtnConfermaTransfer.IsEnabled = BtnSessioneTransfer.IsEnabled = false;
        TxtSessioneChiaveFeedback.Text = "";
        // errore stays null when the request throws or the reply has no "errore" field, and null
        // later maps to the connection message.
        string? errore = null;

        try
        {
            try
            {
                var dati = new Dictionary<string, string>
                {
                    ["azione"] = "transfer_sessione",
                    ["chiave"] = _chiaveLicenza,
                    ["hwid"] = CalcolaMachineID(),
                    ["pc"] = Environment.MachineName,
                    ["versione"] = AppVersion,
                    ["fingerprint"] = CalcolaFingerprint(false)
                };
                // The token is sent only if one is stored, and conferma only if it is non-empty;
                // conferma must not be null because Length is read.
                var token = LeggiTokenSessione();
                if (!string.IsNullOrEmpty(token))
                    dati["token"] = token;
                if (conferma.Length > 0)
                    dati["conferma"] = conferma;

                // The 15-second limit applies to the POST call; the body read that follows is not
                // given the token.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var contenuto = new FormUrlEncodedContent(dati);
                using var risposta = await _uploadHttp.PostAsync(API_URL + "/sessione/transfer", contenuto, cts.Token);
                var json = await risposta.Content.ReadAsStringAsync();
                // A body that is not a JSON object throws here; the outer catch logs it and errore
                // stays null.
                var res = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);

                string Campo(string chiave) =>
                    res != null && res.TryGetValue(chiave, out var v) ? v.ToString() : "";

                // GetBoolean throws if "ok" is not a JSON boolean; that case is also caught and
                // logged.
                if (res != null && res.TryGetValue("ok", out var ok) && ok.GetBoolean())
                {
                    if (res.TryGetValue("crediti", out var crediti))
                    {
                        _creditiTotali = crediti.GetInt32();
                        AggiornaCreditiUi();
                    }
                    if (res.TryGetValue("scadenza", out var scadenza))
                    {
                        _licenzaScadenza = scadenza.GetString() ?? "";
                        AggiornaBadgeScadenza();
                    }
                    if (res.TryGetValue("token", out var nuovoToken) && !string.IsNullOrEmpty(nuovoToken.GetString()))
                        SalvaTokenSessione(nuovoToken.GetString());

                    // If the reply had no expiry, the licence status is shown from the previously
                    // stored _licenzaScadenza.
                    MostraStatoLicenza(_licenzaScadenza);
                    OverlaySessioneAttiva.Visibility = Visibility.Collapsed;
                    OnSessioneTrasferita();
                    return;
                }

                if (res != null && res.TryGetValue("errore", out var err))
                    errore = err.GetString();

                AppLogger.Warn($"Transfer sessione rifiutato: errore={errore}, HTTP {(int)risposta.StatusCode}");

                // Returning here leaves the feedback text empty, so the confirmation panel
                // replaces the error message.
                if (errore == "CONFERMA_RICHIESTA")
                {
                    TxtConfermaTransferSpiega.Text = string.Format(Traduci("transfer_conferma_spiega"), Campo("pc_attivo"), Campo("ultimo_uso"));
                    TxtConfermaTransferBtn.Text = Traduci("transfer_conferma_btn");
                    TxtConfermaTransfer.Text = "";
                    PnlConfermaTransfer.Visibility = Visibility.Visible;
                    BtnSessioneTransfer.Visibility = Visibility.Collapsed;
                    return;
                }
            }
            catch (Exception ex) { AppLogger.Warn("Transfer sessione: " + ex.Message); }
        }
        finally
        {
            BtnConfermaTransfer.IsEnabled = BtnSessioneTransfer.IsEnabled = true;
        }

        // Token scaduto o non valido: un solo rinnovo e nuovo tentativo
        if (!riprovato && (errore == "TOKEN_NON_VALIDO" || errore == "TOKEN_SCADUTO"))
        {
            bool rinnovato = (await RinnovaTokenAsync(_chiaveLicenza)).Item1;
            AppLogger.Info("Transfer sessione: rinnovo token dopo " + errore + " → " + (rinnovato ? "ok" : "no"));
            if (rinnovato)
            {
                await TrasferisciSessioneAsync(conferma, true);
                return;
            }
        }

        // Known codes map to translated messages; null gives the connection message, and any other
        // code is passed into the generic format, e.g. "XYZ" is shown inside
        // transfer_err_generico.
        TxtSessioneChiaveFeedback.Text = errore switch
        {
            "CHIAVE_INVALIDA" => Traduci("transfer_err_chiave_invalida"),
            "SESSIONE_NON_ATTIVA" => Traduci("transfer_err_sessione_non_attiva"),
            "LIMITE_TRASFERIMENTI" => Traduci("transfer_err_limite"),
            "LICENZA_REVOCATA" => Traduci("transfer_err_revocata"),
            "DISPOSITIVO_NON_AUTORIZZATO" => Traduci("transfer_err_dispositivo"),
            "TOKEN_NON_VALIDO" => Traduci("transfer_err_token_non_valido"),
            "TOKEN_SCADUTO" => Traduci("transfer_err_token_scaduto"),
            "LICENZA_SCADUTA" => Traduci("transfer_err_licenza_scaduta"),
            "TROPPI_TENTATIVI" => Traduci("transfer_err_troppi_tentativi"),
            null => Traduci("transfer_err_connessione"),
            _ => string.Format(Traduci("transfer_err_generico"), errore)
        };
    }
}
