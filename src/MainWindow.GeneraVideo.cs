/*
 * Holds two button handlers and one helper of the main window. One handler, after confirmation,
 * removes the licence subscription through an HTTP form post, deletes the local key file and
 * closes the window. The other builds a video from the current photo session: a series of guards,
 * then a UI lock held by the `_videoInCorso` flag. After that comes either the AI path (upload
 * slot, cloud clip download, export, counters and credits) or a local effect path. Both paths end
 * in a size check, counters, UI restore and a background publish. The third method turns an
 * AI-generated frame file into an image matrix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Printing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Threading;
using System.Text.Encodings.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using QRCoder;
using Photobooth.Services;

namespace Photobooth
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The local state is cleared (credits and expiry) before any network call, so it is reset
        /// even when the remote removal fails.
        /// </summary>
        private async void OnLicenzaScadutaClick(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(
                    T("LicenzaScaduta.Logout.Testo"),
                    T("LicenzaScaduta.Logout.Titolo"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            SvuotaCrediti();
            ImpostaScadenzaLicenza(null);
            try
            {
                // Runs at most two posts. If the first reply contains "error" or "not_found" and
                // `TermClient` validates the key, one more post is sent; the second reply is never
                // checked, because `att > 0` always breaks.
                for (int att = 0; att < 2; att++)
                {
                    var body = new Dictionary<string, string>
                    {
                        ["key"] = _chiaveLicenza,
                        ["machineId"] = MachineId(),
                        ["action"] = "remove_subscription"
                    };
                    string marker = MarkerId();
                    if (!string.IsNullOrEmpty(marker)) body["markerId"] = marker;

                    // Each attempt gets its own 8-second limit. A timeout throws, and the outer
                    // catch logs it and skips the key file deletion below.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                    using var content = new FormUrlEncodedContent(body);
                    using var r = await _uploadHttp.PostAsync("https://licenze.example/api", content, cts.Token);
                    string resp = await r.Content.ReadAsStringAsync();
                    // The check is a plain substring match on the raw reply text, so any reply
                    // mentioning either word counts as a failure.
                    if (att > 0 || (!resp.Contains("error") && !resp.Contains("not_found")))
                        break;
                    var (subIdOk, _) = await TermClient(_chiaveLicenza);
                    AppLogger.Info("Revoca — action=remove_subscription fallito. Verifica linkage subId: " + (subIdOk ? "Validated" : "Not found/Invalid"));
                    if (!subIdOk) break;
                }

                // Reached only when no post threw. Deletion errors are swallowed so that the
                // success log and the state reload still run.
                try { if (File.Exists(ChiaveLicenzaFile)) File.Delete(ChiaveLicenzaFile); } catch { /* Ignored */ }
                AppLogger.Info("Revoca — abbonamento rimosso dal cloud, licenza eliminata localmente");
            }
            catch (Exception exRevoca) { AppLogger.Warn($"Revoca licenza fallita: {exRevoca.Message}"); }

            // Runs whatever the remote outcome was, so the window always reloads the local licence
            // state and then closes.
            CaricaStatoLicenzaLocale();
            Close();
        }

        /// <summary>
        /// Being async void, this cannot be awaited; every failure after the guards must land in
        /// the catch below, or it would escape to the dispatcher.
        /// </summary>
        private async void GeneraEInviaVideo()
        {
            // Guard anti-doppio-avvio: se c'è già un video in corso, ignora
            if (_videoInCorso)
            {
                MostraToast(T("Video.InCorso"), 6);
                return;
            }

            // Se il video corrente fa parte di un giro AI e ce n'è uno già pronto in locale,
            // va riaperto quello.
            if (VideoAiPerFotoCorrente
                && !string.IsNullOrEmpty(_ultimoVideoLocale) && File.Exists(_ultimoVideoLocale))
            {
                // The reopen check comes before the limit checks, so an already generated AI video
                // can be shown again even when a limit is reached.
                MostraVideoTrasformazioneDopoFinale();
                return;
            }

            // Tetto massimo video per foto (messaggio personalizzabile).
            if (VideoAiPerFotoCorrente && AppConfig.MaxVideoPerFoto > 0
                && ContaVideoFotoCorrente() >= AppConfig.MaxVideoPerFoto)
            {
                // A limit of 0 or less disables the check. For example, with MaxVideoPerFoto = 3
                // and three videos already counted for this photo, the fourth request stops here.
                MostraAvviso(string.IsNullOrWhiteSpace(AppConfig.MessaggioLimiteVideoFotoCustom)
                    ? T("Video.LimitePerFoto")
                    : AppConfig.MessaggioLimiteVideoFotoCustom);
                return;
            }

            // Tetto massimo video per evento/vendita (messaggio personalizzabile).
            if (VideoAiPerFotoCorrente && AppConfig.MaxVideoPerEvento > 0
                && _videoAiEvento >= AppConfig.MaxVideoPerEvento)
            {
                MostraAvviso(string.IsNullOrWhiteSpace(AppConfig.MessaggioLimiteVideoEventoCustom)
                    ? T("Video.LimiteTotaleVendita")
                    : AppConfig.MessaggioLimiteVideoEventoCustom);
                return;
            }

            // Both session images must exist and be distinct files; otherwise no video is
            // attempted and the UI is never locked.
            if (string.IsNullOrEmpty(_session.PathOriginale) || !File.Exists(_session.PathOriginale))
            { MostraErrore(T("Video.FotoNonTrovataSolo"), null); return; }

            if (string.IsNullOrEmpty(_session.PathFinale) || !File.Exists(_session.PathFinale))
            { MostraErrore(T("Video.FotoNonTrovataSolo"), null); return; }

            if (Path.GetFullPath(_session.PathOriginale) == Path.GetFullPath(_session.PathFinale))
            { MostraErrore(T("Video.FotoNonTrovataSolo"), T("Video.FotoIdenticheSolo")); return; }

            // This snapshot is later passed to `FotoAncoraCorrente`, so that UI updates happen
            // only if the same photo is still on screen when the async work ends.
            string fotoAvvio = _session.PathFinale;
            string pathQr = Path.GetFullPath(GetQrLocale());

            // The flag is set before the first await, so a second click during generation hits the
            // guard at the top.
            _videoInCorso = true;
            BtnCreaVideo.IsEnabled = false;
            StkBtnCreaVideoLabel.Visibility = Visibility.Collapsed;
            StkBtnCreaVideoProgress.Visibility = Visibility.Visible;
            TxtBtnCreaVideoProg.Text = T("Video.BtnGenerazione");
            RectBtnCreaVideoFill.Width = 0;
            if (VideoAiPerFotoCorrente) BeginVideoAiSpinner();

            // Salva il file MP4 nella sottocartella `c` di output evento
            string cDir = Path.Combine(_session.CartellaOut, "c");
            // `Replace` strips every "_U" or "_S" in the name, not only a suffix. For example,
            // "IMG_001_S.jpg" gives nomeFin "IMG_001" and outMp4 "…/c/video_IMG_001.mp4".
            string nomeOrig = Path.GetFileNameWithoutExtension(_session.PathOriginale).Replace("_U", "");
            string nomeFin = Path.GetFileNameWithoutExtension(_session.PathFinale).Replace("_S", "");
            string outMp4 = Path.Combine(cDir, $"video_{nomeFin}.mp4");

            // Looks for a sibling named "_S" + original name, e.g. "_SIMG_001.jpg" next to the
            // final photo. If it is missing, the original path is used as the starting frame.
            string pathOrigAvvio = Path.Combine(Path.GetDirectoryName(_session.PathFinale)!,
                "_S" + nomeOrig + ".jpg");
            if (!File.Exists(pathOrigAvvio))
            {
                AppLogger.Info($"Video: WhatsApp {Path.GetFileName(pathOrigAvvio)} non trovato, fallback Unmod");
                pathOrigAvvio = _session.PathOriginale;
            }
            else
                AppLogger.Info($"Video: WhatsApp {Path.GetFileName(pathOrigAvvio)} OK");

            var ctx = new { outMp4, fotoAvvio, pathQr };

            try
            {
                // `Progress<T>` captures the synchronization context when it is created, here the
                // UI thread, so `AggiornaProgressoVideo` runs on the UI thread.
                var progress = new Progress<int>(p => AggiornaProgressoVideo(p));

                // Watermark del video: handle Instagram o, in mancanza, nome dell'inserzionista.
                string? wmOverlay = null;
                // The Instagram handle wins over the advertiser name, and a leading '@' is
                // dropped. With neither, the overlay stays null. Only the local effect path uses
                // it.
                if (_qrShowWm)
                {
                    if (!string.IsNullOrWhiteSpace(_adInstagram))
                        wmOverlay = T("Video.WmIgPrefix") + _adInstagram.TrimStart('@').Trim();
                    else if (!string.IsNullOrWhiteSpace(_adNome))
                        wmOverlay = T("Video.WmUrlPrefix") + _adNome.Trim();
                }

                ProdurreVideo();

                // Stays null unless the AI path obtains an upload slot; it is handed to the
                // background publish at the end.
                UploadTarget? pronto = null;

                // === MODALITÀ AI: il video diventa il prodotto ===
                if (VideoAiPerFotoCorrente)
                {
                    // The AI effect and both photo paths are copied to locals before any await, so
                    // later changes to these fields do not affect this run.
                    var effetto = _videoEffetto;
                    string fotoAi = _videoFotoAi!;
                    string fotoVera = _videoFotoVera!;

                    // Failing to get an upload slot is only logged: the video is still generated,
                    // just without a QR link.
                    try
                    {
                        pronto = await RichiediPostoCaricamentoAsync();
                        _ultimoVideoUrlR2 = pronto.QrUrl;
                        MostraQrFinale(pronto.QrUrl, ctx.pathQr);
                        // Se si è ancora sulla stessa foto, mostra il QR col link definitivo.
                        if (FotoAncoraCorrente(ctx.fotoAvvio) && QrContainer.Visibility != Visibility.Visible)
                            BtnQR_Click(BtnQR, new RoutedEventArgs());
                        if (FotoAncoraCorrente(ctx.fotoAvvio))
                            LinkSocialMostrati();
                    }
                    catch (Exception ex) { Photobooth.Services.AppLogger.Warn($"Smart Intro/Outro: caricamento cloud fallito, regressione a nessuna \u201cpromo\u201d. ({ex.Message})"); }

                    // Not cancellable. An empty result aborts the whole run through the outer
                    // catch.
                    string? srcAi = await AIProcessor.Instance.CreaVideoAi(fotoAi, fotoVera, effetto, progress, CancellationToken.None);
                    if (string.IsNullOrEmpty(srcAi))
                        throw new Exception(T("Video.LetturaFallita"));

                    Directory.CreateDirectory(cDir);
                    // A dedicated client with a two-minute timeout for the clip download, disposed
                    // in the finally block.
                    var httpAi = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
                    try
                    {
                        string subClip = Path.Combine(cDir, "_cloud_clip_" + nomeFin + ".mp4");
                        byte[] body = await httpAi.GetByteArrayAsync(srcAi);
                        await File.WriteAllBytesAsync(subClip, body);

                        // If the export step reports failure, the downloaded clip is copied over
                        // outMp4 unchanged, so a video file still exists.
                        bool ok = await ConfezionaExportOmbra4k(subClip, outMp4);

                        if (!ok)
                            File.Copy(subClip, outMp4, true);
                        AppLogger.Info($"Video AI: effetto \u201c{effetto.Nome}\u201d ({effetto.VideoMotore})");
                        // The AI counter and the credit charge come before the size check below,
                        // so they are not undone if that check throws.
                        _videoAiEvento++;
                        try { File.WriteAllText(VideoAiEventoFile, _videoAiEvento.ToString()); } catch { /* Ignored */ }
                        AddebitaCrediti(CreditiCostoVideo);
                    }
                    finally { httpAi.Dispose(); }
                }
                else
                {
                    await ApplicaEffettoFotoVideo(pathOrigAvvio, _session.PathFinale, outMp4, progress, wmOverlay);
                }

                var outInfo = new FileInfo(ctx.outMp4);
                // A missing output, or one under 5000 bytes, is treated as a failed generation for
                // both paths.
                if (!outInfo.Exists || outInfo.Length < 5000)
                {
                    string dim = outInfo.Exists ? $"{outInfo.Length}B" : "non trovato";
                    AppLogger.Warn($"Video FFmpeg fallito - exit code o file mancante ({dim})");
                    throw new Exception(T("Video.GenerazioneFallita"));
                }
                AppLogger.Info($"Video salvato: {ctx.outMp4} ({outInfo.Length / 1024}KB)  WM={(FotoAncoraCorrente(ctx.fotoAvvio) ? "" : "off")}");

                EsponiTrasferimentoOnDevice("c", "");

                // Incrementa il contatore video dell'evento.
                _videoEvento++;
                // A failure to write the counter is ignored; the count in memory has already been
                // increased.
                try { File.WriteAllText(VideoEventoFile, _videoEvento.ToString()); } catch { /* Ignored */ }

                // Cleared before the UI branch, so a new request is accepted even if the user has
                // moved to another photo.
                _videoInCorso = false;

                if (FotoAncoraCorrente(ctx.fotoAvvio))
                {
                    _ultimoVideoLocale = ctx.outMp4;
                    TxtBtnCreaVideo.Text = TestoBtnCreaVideo();
                    TxtBtnCreaVideoSub.Text = VideoAiPerFotoCorrente
                        ? SottotitoloBtnCreaVideo()
                        : T("Video.RiapriVideoSub");
                    StkBtnCreaVideoLabel.Visibility = Visibility.Visible;
                    StkBtnCreaVideoProgress.Visibility = Visibility.Collapsed;
                    BtnCreaVideo.IsEnabled = true;
                    StopVideoAiSpinner();
                    MostraVideoTrasformazioneDopoFinale();
                }

                // Publishing is fire-and-forget on the thread pool; its exceptions are not
                // observed here, and the UI is not kept waiting.
                _ = Task.Run(() => PubblicaVideoAsync(pronto, ctx.outMp4));
            }
            catch (Exception ex)
            {
                Photobooth.Services.AppLogger.Error("Errore GeneraEInviaVideo", ex);
                // The button is restored only when its photo is still current; the error message
                // is shown and the flag is cleared in either case.
                if (FotoAncoraCorrente(ctx.fotoAvvio))
                    StopVideoAiSpinner();
                MostraErrore(T("Video.Errore"), T("Video.ErroreSub"));
                _videoInCorso = false;
                if (FotoAncoraCorrente(ctx.fotoAvvio))
                {
                    StkBtnCreaVideoLabel.Visibility = Visibility.Visible;
                    StkBtnCreaVideoProgress.Visibility = Visibility.Collapsed;
                    BtnCreaVideo.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Returns null when the AI step yields no file name. Otherwise it downloads the file,
        /// converts the bytes to a matrix shaped by `f`, and returns that matrix with a label; the
        /// middle element is always null.
        /// </summary>
        private async Task<(OpenCvSharp.Mat, string?, string)?> GeneraCornice(Dictionary<string, object> dati, FormaCornice f, CancellationToken ct)
        {
            if (await AIProcessor.Instance.GeneraCornice(dati, ct) is not string fileScaricato) return null;
            string label = EtichettaCornice();
            byte[] bytes = await ScaricaSuR2(fileScaricato, "cornice");
            return (EditorCornice.DaRisultato(bytes, f), null, label);
        }
    }
}
