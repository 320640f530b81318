/*
 * Confirms license purchases and holds some unrelated helpers. When the payment window closes,
 * VerificaAllaChiusuraPagamentoAsync checks a volatile flag that
 * OnPostPaymentExternalCloseCallback sets, and starts purchase polling only if the callback has
 * not already applied the purchase. VerificaPagamentoInBackgroundAsync posts the key and machine
 * ID to the server once a minute and hands the first detected change to ApplicaAcquisto on the UI
 * thread. The callback applies a new key, leaves trial mode when due, updates the UI, and then
 * refreshes the license and packages in the background. The other helpers send support requests,
 * react to connectivity changes and encode photos as base64 JPEG.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OpenCvSharp;
using Photobooth.Services;
using Size = OpenCvSharp.Size;
using Window = System.Windows.Window;
namespace Photobooth
{
    public partial class MainWindow
    {
        /// <summary>
        /// The external callback writes this flag and the post-close check reads it. It is volatile
        /// so the write is seen whichever thread each of them runs on.
        /// </summary>
        private volatile bool _acquistoConfermatoCorrente;

        /// <summary>
        /// Makes up to 120 attempts, each after a 60-second wait, so it runs for about two hours at
        /// most. The baselines are the credits and expiry from before the shop opened, and any
        /// change from them counts as the purchase.
        /// </summary>
        private async Task VerificaPagamentoInBackgroundAsync(int creditiBaseline, string scadenzaBaseline, string pendingKey, CancellationToken token)
        {
            try
            {
                for (int tentativo = 0; tentativo < 120 && !token.IsCancellationRequested; tentativo++)
                {
                    try
                    {
                        // The wait comes first, so the first request goes out a minute after
                        // start. Cancellation during the wait throws and ends the method quietly.
                        await Task.Delay(TimeSpan.FromSeconds(60), token);
                        if (token.IsCancellationRequested)
                            break;

                        // A new activation means no key is stored yet but a pending key exists. In
                        // that case the pending key is sent and the first form field carries a
                        // different value.
                        bool isNuovaAtt = string.IsNullOrEmpty(_chiaveLicenza) && !string.IsNullOrEmpty(pendingKey);
                        string chiave = isNuovaAtt ? pendingKey : _chiaveLicenza;
                        // With no key at all, this attempt is skipped but polling continues.
                        if (string.IsNullOrEmpty(chiave))
                            continue;

                        var dati = new Dictionary<string, string>
                        {
                            [apa.bgt.LX()] = isNuovaAtt ? apa.bgt.aFg() : apa.bgt.Lx(),
                            [apa.bgt.LY()] = chiave,
                            [apa.bgt.Ly()] = CalcolaMachineID()
                        };
                        // Each request has its own 10-second limit, linked to the outer token. A
                        // timeout raises OperationCanceledException, which the handler below
                        // treats like cancellation, so polling ends.
                        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
                        cts.CancelAfter(TimeSpan.FromSeconds(10));
                        using var content = new FormUrlEncodedContent(dati);
                        using var risposta = await _uploadHttp.PostAsync(apa.bgt.ks(), content, cts.Token);
                        var json = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(await risposta.Content.ReadAsStringAsync());
                        // Polling moves on to the next attempt if the response lacks the success
                        // field or it is false. If the field is not a boolean, GetBoolean throws,
                        // and the general handler logs the error and continues.
                        if (json == null || !json.TryGetValue(apa.bgt.Jb(), out var ok) || !ok.GetBoolean())
                            continue;

                        // Missing credits read as 0. A missing or null expiry falls back to a
                        // fixed default string.
                        int crediti = json.TryGetValue(apa.bgt.hP(), out var c) ? c.GetInt32() : 0;
                        string scad = json.TryGetValue(apa.bgt.aFh(), out var s) ? s.GetString() ?? apa.bgt.J() : apa.bgt.J();

                        // A new pack is any pack flag that is true while the matching local flag
                        // is still false, or any array element for which PackNonAcquistato returns
                        // true.
                        bool nuovoPack =
                            (json.TryGetValue(apa.bgt.KG(), out var p2) && p2.GetBoolean() && !_packEffetti2Acquistato)
                            || (json.TryGetValue(apa.bgt.Kg(), out var p3) && p3.GetBoolean() && !_packEffetti3Acquistato)
                            || (json.TryGetValue(apa.bgt.KH(), out var p4) && p4.GetBoolean() && !_packEffetti4Acquistato)
                            || (json.TryGetValue(apa.bgt.Kh(), out var p5) && p5.GetBoolean() && !_packEffetti5Acquistato)
                            || (json.TryGetValue(apa.bgt.KI(), out var p6) && p6.GetBoolean() && !_packEffetti6Acquistato)
                            || (json.TryGetValue(apa.bgt.KJ(), out var packs) && packs.ValueKind == JsonValueKind.Array
                                && packs.EnumerateArray().Any(PackNonAcquistato));

                        // For example, a baseline of 10 and a server value of 25 count as new
                        // info. A new activation also counts once a particular field is present,
                        // as does a non-empty expiry that differs from the baseline.
                        bool hoNuoveInfo = crediti > creditiBaseline
                            || (isNuovaAtt && json.TryGetValue(apa.bgt.la(), out _))
                            || (!string.IsNullOrEmpty(scad) && scad != scadenzaBaseline);

                        if (hoNuoveInfo | nuovoPack)
                        {
                            AppLogger.Info($"{apa.bgt.aoh()}{creditiBaseline}{apa.bgt.vU()}{crediti}{apa.bgt.DY()}");
                            // The key is passed only for a new activation, otherwise the default
                            // string. The return stops polling after the first change.
                            Dispatcher.Invoke(() => ApplicaAcquisto(crediti, scad, isNuovaAtt ? chiave : apa.bgt.J()));
                            return;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Network failures and malformed JSON are logged, and the next attempt
                        // follows.
                        AppLogger.Silent(apa.bgt.aoI(), ex);
                    }
                }
                // This point is reached when every attempt passes without a change, or when
                // cancellation is seen right after a wait. Failures while showing the notice are
                // ignored.
                AppLogger.Info(apa.bgt.aoi());
                try { Dispatcher.Invoke(MostraVerificaPagamentoNonConclusa); } catch { }
            }
            catch (Exception ex)
            {
                AppLogger.Silent(apa.bgt.aoJ(), ex);
            }
        }

        private void OnPostPaymentExternalCloseCallback(int crediti, string scadenza, string pendingKey)
        {
            // The flag is set before any UI work, so a post-close check that runs afterwards skips
            // polling.
            _acquistoConfermatoCorrente = true;
            Dispatcher.Invoke(() =>
            {
                if (!string.IsNullOrEmpty(pendingKey))
                {
                    // When a different key is being replaced, the old key and its expiry are saved
                    // first.
                    if (!string.IsNullOrEmpty(_chiaveLicenza) && _chiaveLicenza != pendingKey)
                        SalvaChiavePrecedente(_chiaveLicenza, _licenzaScadenza);
                    _chiaveLicenza = pendingKey;
                    // The key is stored in the protected file and in the config. The pending-key
                    // file is then deleted so it is not applied again.
                    ScriviFileDpapi(pendingKey, ChiaveLicenzaFile);
                    AppConfig.LicenzaKey = pendingKey;
                    try { if (File.Exists(PendingKeyFile)) File.Delete(PendingKeyFile); } catch { }
                    if (OverlayAttivazione.Visibility == Visibility.Visible) OverlayAttivazione.Visibility = Visibility.Collapsed;
                    if (OverlaySessioneAttiva.Visibility == Visibility.Visible) OverlaySessioneAttiva.Visibility = Visibility.Collapsed;
                }
                // Uscita dal trial: con una nuova chiave, oppure senza chiave quando il server
                // riporta una scadenza diversa da quella attuale.
                bool haNuovaChiave = !string.IsNullOrEmpty(pendingKey) && _isTrial;
                bool haNuovaScadenza = _isTrial && string.IsNullOrEmpty(pendingKey) && !string.IsNullOrEmpty(scadenza) && scadenza != _licenzaScadenza;
                if (haNuovaChiave | haNuovaScadenza)
                {
                    _isTrial = false;
                    AppConfig.IsTrial = false;
                    _trialAiRemaining = 0;
                    // Errors deleting the trial file are ignored, and the trial state in memory is
                    // still cleared.
                    try { if (File.Exists(TrialFile)) File.Delete(TrialFile); } catch { }
                    OverlayTrialScaduto.Visibility = Visibility.Collapsed;
                }
                if (OverlayScaduta.Visibility == Visibility.Visible) OverlayScaduta.Visibility = Visibility.Collapsed;
                _creditiTotali = crediti;
                _licenzaScadenza = scadenza;
                AggiornaCreditiUi();
                AggiornaBadgeScadenza();
                MostraToastAcquisto(crediti, scadenza);
                // After 1.5 seconds, the license is checked and then the packages are loaded, in
                // that order and off the UI thread. Errors are only logged.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(1500);
                        await ControllaLicenzaBackgroundAsync();
                        await CaricaPacchettiDaServerAsync();
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Silent(apa.bgt.adZ(), ex);
                    }
                });
            });
        }

        private async Task VerificaAllaChiusuraPagamentoAsync(int creditiPreShop, string scadenzaPreShop, string pendingKey)
        {
            // The flag is not reset here, so once it has been set it stays true for later checks.
            await AttendiFinePagamentoAsync();
            if (!_acquistoConfermatoCorrente)
            {
                AppLogger.Info($"{apa.bgt.aoj()}{creditiPreShop}{apa.bgt.DY()}");
                AvviaPollingAcquisto(creditiPreShop, scadenzaPreShop, pendingKey);
            }
        }

        /// <summary>
        /// Builds a predicate that tests whether an element contains s. The cast throws if s is not
        /// a DependencyObject.
        /// </summary>
        private static Func<FrameworkElement, bool> ContieneSorgente(object s) =>
            fe => fe.IsAncestorOf((DependencyObject)s);

        private void OnStatoInternetCambiato(bool online)
        {
            Dispatcher.Invoke(() =>
            {
                // Connectivity changes matter only while the license screen is open. Coming online
                // triggers a recheck. Going offline changes a failed online check to delayed and
                // redraws the screen.
                if (!SchermataLicenzaAperta)
                    return;
                if (online)
                {
                    _ = RicontrollaLicenzaAsync();
                    return;
                }
                if (_statoCollegamentoBlocco == StatoCollegamentoBlocco.OnLineControlloFallito)
                {
                    _statoCollegamentoBlocco = StatoCollegamentoBlocco.OnLineRitardato;
                    AggiornaSchermataCollegamento();
                }
            });
        }

        private async Task InviaRichiestaSupportoAsync(string schermata, TextBox box, Button btnInvia, TextBlock esito)
        {
            btnInvia.IsEnabled = false;
            esito.Visibility = Visibility.Visible;
            esito.Foreground = (Brush)RisorsaApp(apa.bgt.dd());
            esito.Text = Traduci(apa.bgt.aoK());
            // The details hold the screen name, the connection state, the online flag and the last
            // server reply time, or a placeholder if there was none. The user's trimmed text comes
            // last.
            string dettagli = $"{apa.bgt.aok()}{schermata}{apa.bgt.aoL()}{_statoCollegamentoBlocco}{apa.bgt.aol()}{(_internet.IsOnline ? apa.bgt.eG() : apa.bgt.eH())}{apa.bgt.fc()}{apa.bgt.aoM()}{(_ultimaRispostaServerLicenzeUtc == DateTime.MinValue ? apa.bgt.aom() : _ultimaRispostaServerLicenzeUtc.ToString(apa.bgt.Kd()))}{apa.bgt.aO()}"
                + box.Text.Trim();
            AppLogger.Info(apa.bgt.aoN() + schermata);
            string richiesta = await CrashReporter.CreaRichiestaSupportoAsync(dettagli);
            var esitoInvio = await CrashReporter.InviaRichiestaSupportoAsync(apa.bgt.aKz(), richiesta);
            // On success the pending request is cleared and the button stays disabled.
            if (esitoInvio.Ok)
            {
                CrashReporter.TogliRichiestaSupportoInAttesa();
                esito.Foreground = (Brush)RisorsaApp(apa.bgt.lE());
                esito.Text = Traduci(apa.bgt.aon());
                return;
            }
            // On failure the request is saved locally, its path is shown, and the button is
            // enabled again for a retry.
            string percorso = CrashReporter.SalvaRichiestaSupportoNonInviata(richiesta);
            esito.Foreground = (Brush)RisorsaApp(apa.bgt.lb());
            esito.Text = string.Format(Traduci(apa.bgt.aoO()), percorso);
            btnInvia.IsEnabled = true;
        }

        private void ChiudiERiprova(Window win)
        {
            win.Close();
            // Closes the window, then retries the connection as if the retry button had been
            // clicked.
            RiprovaCollegamento_Click(this, new RoutedEventArgs());
        }

        private static string CodificaFotoBase64(Mat foto)
        {
            Mat? ridotta = null;
            Mat daCodificare = foto;
            // The longer side is capped at 2048. For example, 4000×3000 gives a scale of 0.512 and
            // a size of 2048×1536. Smaller photos are encoded as they are.
            int lato = Math.Max(foto.Width, foto.Height);
            if (lato > 2048)
            {
                double scala = 2048d / lato;
                int w = (int)Math.Round(foto.Width * scala);
                int h = (int)Math.Round(foto.Height * scala);
                ridotta = new Mat();
                Cv2.Resize(foto, ridotta, new Size(w, h), 0, 0, InterpolationFlags.Area);
                daCodificare = ridotta;
            }
            try
            {
                return Convert.ToBase64String(daCodificare.ImEncode(apa.bgt.B(),
                    new[] { new ImageEncodingParam(ImwriteFlags.JpegQuality, ChiusuraCameraDifferitaSec) }));
            }
            finally
            {
                // Only the resized copy is disposed. The caller's photo stays the caller's to
                // dispose.
                ridotta?.Dispose();
            }
        }

        private void ChiudiOverlayElaborazione()
        {
            OverlyAiProcessing.Visibility = Visibility.Collapsed;
            // Hides the processing overlay and restarts the camera preview.
            AvviaAnteprima();
        }

        /// <summary>
        /// Passes four translated texts to ChiediConfermaAsync and returns its result.
        /// </summary>
        private Task<bool> ConfermaElaborazioneAsync() =>
            ChiediConfermaAsync(Traduci(apa.bgt.aEi()), Traduci(apa.bgt.aEJ()), Traduci(apa.bgt.aEj()), Traduci(apa.bgt.aEK()));
    }
}
