/*
 * Handles the activation overlay's email actions, the traced upload with retries, the trial QR
 * panel and the resumption of prompt sync. Both click handlers check the email with IsValidEmail,
 * call InviaRecuperaEmailAsync and branch on the KeyRecoveryEmailResult it returns. The trial
 * handler also requires the GDPR checkbox, and for any other outcome it starts an online trial.
 * CaricaConRetryAsync sends every attempt through PutTracciatoAsync, which opens and closes a
 * transfer on _internet around the request. MostraQrProva and RiprendiSincronizzazionePromptAsync
 * log their failures instead of throwing them.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Photobooth.Services;

namespace Photobooth;

public partial class MainWindow : Window
{
    private async void BtnMandaEmail_Click(object sender, RoutedEventArgs e)
    {
        // Resets the email field's border and hides the message line, so a highlight or message
        // from an earlier click does not stay on screen.
        if (TxtTrialEmail != null)
            TxtTrialEmail.BorderBrush = new SolidColorBrush(Color.FromRgb(0x35, 0x31, 0x3F));
        if (TxtAttivazioneErrore != null)
            TxtAttivazioneErrore.Visibility = Visibility.Collapsed;
        var email = TxtTrialEmail?.Text?.Trim() ?? "";
        if (!IsValidEmail(email)) { MostraErroreProva(Traduci(UiStrings.EmailNonValida), TxtTrialEmail); return; }
        // The property pattern is false when ChkTrialGdpr is null, so a missing checkbox counts as
        // unchecked.
        bool gdprChecked = ChkTrialGdpr is { IsChecked: true };
        if (!gdprChecked)
        {
            MostraErroreProva(Traduci(UiStrings.GdprNonChecked), null);
            return;
        }
        if (TxtAttivazioneErrore is { } err)
            err.Visibility = Visibility.Collapsed;
        // The button stays disabled while the request runs, so a second click cannot send a second
        // request; the finally block enables it again.
        if (sender is Button bEm) bEm.IsEnabled = false;
        if (TxtAttivazioneErrore is { } errStato)
        {
            // Reuses the error line as a grey status line while the request is in progress.
            errStato.Text = Traduci(UiStrings.InvioCodiceCorsoStato);
            errStato.Foreground = new SolidColorBrush(Colors.Gray);
            errStato.Visibility = Visibility.Visible;
        }
        try
        {
            var registrazione = await InviaRecuperaEmailAsync(email);
            if (registrazione == KeyRecoveryEmailResult.Recuperata)
            {
                OverlayAttivazione.Visibility = Visibility.Collapsed;
                await ControllaLicenzaBackgroundAsync();
            }
            else if (registrazione == KeyRecoveryEmailResult.EmailInviata)
            {
                MostraAvviso(Traduci(UiStrings.ProvaEmailInviata), UiStrings.ProvaEmailInviataTitolo);
            }
            else
            {
                var nome = TxtTrialNome?.Text?.Trim() ?? "";
                _provaEmail = email;
                _provaNome = nome;
                _provaMarketing = ChkTrialMarketing.IsChecked == true;
                _ultimoErroreProva = "";
                await AttivaProvaOnlineAsync(email, gdprConsensoGiaAcquisito: gdprChecked, marketingConsensoGiaAcquisito: false, nome, "");
                RegistraEsitoAttivazione();
            }
        }
        finally
        {
            if (sender is Button btn) btn.IsEnabled = true;
            if (TxtAttivazioneErrore is { } errFinale)
            {
                // Hides the line only if it still shows the in-progress status, so a message
                // written during the request stays visible.
                if (errFinale.Text == Traduci(UiStrings.InvioCodiceCorsoStato))
                    errFinale.Visibility = Visibility.Collapsed;
            }
        }
    }

    // ─── Recupera chiave da email (modal Attivazione) ─────────────────────
    private async void BtnMandaCodice_Click(object sender, RoutedEventArgs e)
    {
        var email = TxtRecuperaEmail.Text.Trim();
        if (!IsValidEmail(email))
        {
            MostraEsitoRecupero(Traduci(UiStrings.KeyRecoveryEmailNonValida), errore: true);
            return;
        }

        BtnMandaCodice.IsEnabled = false;
        MostraEsitoRecupero(Traduci(UiStrings.InvioCodiceCorsoStato), errore: false);

        try
        {
            var r = await InviaRecuperaEmailAsync(email);
            // Each known outcome gets its own message, and any other value gets the generic error;
            // only Recuperata closes the overlay.
            switch (r)
            {
                case KeyRecoveryEmailResult.Recuperata:
                    OverlayAttivazione.Visibility = Visibility.Collapsed;
                    await ControllaLicenzaBackgroundAsync();
                    break;
                case KeyRecoveryEmailResult.EmailInviata:
                    MostraEsitoRecupero(Traduci(UiStrings.KeyRecoveryEmailSent), errore: false);
                    break;
                case KeyRecoveryEmailResult.Offline:
                    MostraEsitoRecupero(Traduci(UiStrings.KeyRecoveryOffline), errore: true);
                    break;
                case KeyRecoveryEmailResult.TroppiTentativi:
                    MostraEsitoRecupero(Traduci(UiStrings.KeyRecoveryRateLimit), errore: true);
                    break;
                default:
                    MostraEsitoRecupero(Traduci(UiStrings.KeyRecoveryErroreGenerico), errore: true);
                    break;
            }
        }
        finally
        {
            BtnMandaCodice.IsEnabled = true;
        }
    }

    // ─── Upload con tracciamento del traffico ─────────────────────────────
    private async Task<HttpResponseMessage> PutTracciatoAsync(string url, HttpContent contenuto, CancellationToken ct)
    {
        // FineTrasferimento runs in finally, so every InizioTrasferimento is paired with an end
        // even when PutAsync throws or is cancelled.
        _internet.InizioTrasferimento();
        try
        {
            var risposta = await _uploadHttp.PutAsync(url, contenuto, ct);
            // Traffic counts as successful only for a 2xx status, yet the response is returned
            // either way so the caller can read its body.
            if (risposta.IsSuccessStatusCode)
                _internet.SegnalaTrafficoRiuscito();
            return risposta;
        }
        finally
        {
            _internet.FineTrasferimento();
        }
    }

    /// <summary>Carica il file con fino a 3 tentativi; restituisce l'URL per il QR.</summary>
    private async Task<string> CaricaConRetryAsync(byte[] fileBytes, string contentDisposition, string uploadUrl, string qrUrl)
    {
        var sw = Stopwatch.StartNew();
        Exception? ultimoErrore = null;
        for (int tentativo = 1; tentativo <= 3; tentativo++)
        {
            try
            {
                // Each attempt builds its own content object, and `using` disposes it at the end
                // of that iteration.
                using var contenuto = new ByteArrayContent(fileBytes);
                contenuto.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                if (!string.IsNullOrEmpty(contentDisposition))
                    contenuto.Headers.TryAddWithoutValidation("Content-Disposition", contentDisposition);
                // The first attempt gets 60 seconds; the retries use ChiusuraCameraDifferitaSec
                // instead.
                int timeoutSec = tentativo == 1 ? 60 : ChiusuraCameraDifferitaSec;
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec));
                var risposta = await PutTracciatoAsync(uploadUrl, contenuto, cts.Token);
                if (risposta.IsSuccessStatusCode)
                {
                    // Integer division truncates the size, so 1,500,000 bytes is logged as 1464
                    // KB.
                    AppLogger.Info($"Upload completato ({fileBytes.Length / 1024} KB in {sw.ElapsedMilliseconds} ms, tentativo {tentativo})");
                    return qrUrl;
                }
                // A non-success status is turned into an exception that holds the status code and
                // body, so it is logged and rethrown like a network error.
                var corpo = await risposta.Content.ReadAsStringAsync();
                ultimoErrore = new Exception($"HTTP {(int)risposta.StatusCode}: {corpo}");
            }
            catch (Exception ex)
            {
                ultimoErrore = ex;
            }
            AppLogger.Warn($"Upload tentativo {tentativo} fallito dopo {sw.ElapsedMilliseconds} ms: {ultimoErrore?.Message} — {(tentativo < 3 ? "nuovo tentativo" : "rinuncio")}");
            // The slow-upload notice is raised once, after the first failure only.
            if (tentativo == 1)
                SegnalaUploadLento();
            // The wait grows with each attempt: 1 s after attempt 1 and 2 s after attempt 2, with
            // no wait after the last one.
            if (tentativo < 3)
                await Task.Delay(1000 * tentativo);
        }
        // After three failures the last recorded error is thrown to the caller.
        throw ultimoErrore ?? new Exception("Upload non riuscito");
    }

    // ─── QR della prova ───────────────────────────────────────────────────
    private async void MostraQrProva()
    {
        // The panel opens at once with a loading title, before any network work starts.
        ChiudiPannelliQr();
        ImgQrProva.Source = null;
        TxtQrProvaTitolo.Text = Traduci(UiStrings.QrProvaCaricamento);
        PnlQrProva.Visibility = Visibility.Visible;
        try
        {
            string url = "https://photobooth.example/prova";
            // The default URL is kept if there is no licence key, or if reading the key or
            // fetching the custom URL throws.
            try
            {
                var chiave = LeggiChiaveLicenza();
                if (chiave != null)
                    url = await OttieniUrlProvaAsync(chiave);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("QR prova: URL personalizzato non disponibile (" + ex.Message + ")");
            }
            var urlFinale = await QRLungo(AggiungiParametriTracking(url));
            var img = ImgQrProva;
            // The bitmap is built on a pool thread, and the result is assigned to the image back
            // on the caller's context after the await.
            img.Source = await Task.Run(() => GeneraQrBitmap(urlFinale));
            TxtQrProvaTitolo.Text = Traduci(UiStrings.QrProvaTitolo);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("QR prova non generato: " + ex.Message);
            // On failure the panel is hidden, not left on its loading title.
            PnlQrProva.Visibility = Visibility.Collapsed;
        }
    }

    // ─── Ripresa sincronizzazione prompt ──────────────────────────────────
    private async Task RiprendiSincronizzazionePromptAsync()
    {
        PromptSyncService.AzzeraPausa();
        try
        {
            await SincronizzaPromptAsync();
            await AggiornaPromptAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Silent("Ripresa sincronizzazione prompt non riuscita", ex);
        }
        // Runs whether the sync succeeded or not, and Dispatcher.Invoke makes sure the UI update
        // happens on the dispatcher thread.
        Dispatcher.Invoke(new Action(AggiornaUiPrompt));
    }
}
