/*
 * Runs the AI background replacement for a shot, checks the licence against a cloud endpoint keyed
 * by the local IP, and sends a folder sync payload. In ApplicaSfondoAIAsync, the shot is
 * downscaled and sent base64-encoded to AIProcessor under a 90-second token, while a linked task
 * animates progress. The returned cutout is blended over the chosen background, fitted to the
 * first frame hole, framed and saved. Each failure branch handled in that method saves the
 * original photo and calls ConcludiElaborazioneFoto. The code shares state through _session,
 * _aiCts and the _aiAnnullatoDaUtente and _aiPersaRete flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using OpenCvSharp;
using Photobooth.Services;
using Photobooth.Services.Licensing;

namespace Photobooth
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Rejects a missing IP or one shorter than 6 characters, then does a GET that cancels
        /// after 10 seconds. A non-success status throws with the response body appended. The reply
        /// is read as a flat string-to-string map, so non-string JSON values make deserialization
        /// throw.
        /// </summary>
        private async Task<LicenzaInfo> VerificaLicenza()
        {
            string ip = GetLocalIP();
            if (string.IsNullOrEmpty(ip) || ip.Length < 6) throw new InvalidOperationException(string.Format(Loc("err_setup_network"), ip));

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var response = await _uploadHttp.GetAsync($"{AppCloudDefaults.LicenseApiUrl}{Uri.EscapeDataString(ip)}{AppCloudDefaults.LicenseApiSuffix}", cts.Token);
            var content = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode) throw new Exception($"{Loc("err_license_auth")}{content}");

            var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(content);

            if (parsed == null || !parsed.TryGetValue("access_token", out string? accessToken) || !parsed.TryGetValue("id", out string? codeId) || string.IsNullOrEmpty(accessToken))
            {
                throw new Exception(Loc("err_license_invalid"));
            }

            // If host_email is absent or empty, the licence id is used in its place.
            string hostEmail = parsed.TryGetValue("host_email", out string? eHost) && !string.IsNullOrEmpty(eHost) ? eHost : codeId;
            parsed.TryGetValue("code", out string? code);

            // If the code key is absent, code is null; the ! operator only silences the nullable
            // warning.
            return new LicenzaInfo(accessToken, hostEmail, code!);
        }

        private async Task ApplicaSfondoAIAsync(string timestamp, Mat rawScatto)
        {
            _session.UrlQR = "";
            // BeginInvoke only queues these UI changes and does not wait for them.
            Dispatcher.BeginInvoke(new Func<Visibility>(MostraOverlayAI));
            Dispatcher.BeginInvoke(new Func<Visibility>(NascondiQr));

            if (!_internet.IsOnline)
            {
                MostraAvviso(Loc(""), null);
                await SalvaFotoOriginaleAsync(timestamp, null);
                ConcludiElaborazioneFoto();
                return;
            }

            Dispatcher.Invoke(new Action(AvviaProgressoAI));
            // Any earlier AI run is cancelled and its source disposed before the new source
            // replaces it. The new token cancels itself after 90 seconds.
            _aiCts?.Cancel();
            _aiCts?.Dispose();
            _aiCts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            CancellationToken token = _aiCts.Token;

            var swRmbg = Stopwatch.StartNew();
            string? risultato = null;
            // The linked source stops the animation when the main token fires or when it is
            // cancelled explicitly after the call.
            using var rmbgProgressCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            Task progressTask = Task.Run(() => AnimaProgressoRimozioneSfondoAsync(swRmbg, rmbgProgressCts.Token), rmbgProgressCts.Token);

            try
            {
                Mat? ridotta = null;
                Mat sorgente = rawScatto;
                // Only shots wider than 1920 are shrunk, keeping aspect: 4000x3000 gives
                // round(1920*3000/4000) = 1440.
                if (rawScatto.Width > 1920)
                {
                    ridotta = new Mat();
                    int altezza = (int)Math.Round(1920d * rawScatto.Height / rawScatto.Width);
                    Cv2.Resize(rawScatto, ridotta, new OpenCvSharp.Size(1920, altezza), 0, 0, InterpolationFlags.Area);
                    sorgente = ridotta;
                }
                string base64 = Convert.ToBase64String(sorgente.ImEncode("", new ImageEncodingParam(ImwriteFlags.JpegQuality, 85)));
                // The reduced copy is needed only for encoding, so it is released before the long
                // await.
                ridotta?.Dispose();
                risultato = await AIProcessor.Instance.RimuoviSfondo(base64, token);
            }
            catch (OperationCanceledException)
            {
                AppLogger.Warn("");
            }
            catch (Exception ex)
            {
                AppLogger.Error("", ex);
            }

            // The animation is stopped and awaited, with its cancellation swallowed, so it cannot
            // overwrite the 95 value set next.
            await rmbgProgressCts.CancelAsync().ConfigureAwait(false);
            try
            {
                await progressTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }

            AggiornaAvanzamentoAI(95, "", Loc(""));
            RegistraTelemetriaAI("", "", !string.IsNullOrEmpty(risultato), (int)swRmbg.ElapsedMilliseconds, AIProcessor.UltimoProviderEffettivo);

            // Falls back when there is no result or the chosen background file is gone. A null
            // path becomes "", which File.Exists rejects.
            if (string.IsNullOrEmpty(risultato) || !File.Exists(_session.SfondiPercorso[_session.SfondoScelto] ?? ""))
            {
                NascondiOverlayAI();
                // A cancellation by the user is only logged; no warning is shown.
                if (_aiAnnullatoDaUtente)
                {
                    AppLogger.Info("");
                }
                else
                {
                    string codiceErrore = _aiPersaRete ? "" : AIProcessor.UltimoErrorCode;
                    string messaggio;
                    if (codiceErrore == "") messaggio = Loc("");
                    else if (codiceErrore == "") messaggio = Loc("");
                    else messaggio = Loc("");
                    MostraAvviso(messaggio, null);
                }
                await SalvaFotoOriginaleAsync(timestamp, null);
                ConcludiElaborazioneFoto();
                return;
            }

            try
            {
                using Mat ritaglio = Cv2.ImDecode(await ScaricaRisultatoAIAsync(risultato, ""), ImreadModes.Unchanged);
                if (ritaglio == null || ritaglio.Empty()) throw new Exception("");

                using var sfondo = new Mat(_session.SfondiPercorso[_session.SfondoScelto], ImreadModes.Color);
                using var tela = new Mat(_session.DimCornice, MatType.CV_8UC3, new Scalar(SECONDI_MINIMI_PER_ANNULLA, SECONDI_MINIMI_PER_ANNULLA, SECONDI_MINIMI_PER_ANNULLA));
                // The composite fills only the first hole. With no holes, it covers the whole
                // frame.
                OpenCvSharp.Rect foro = _session.Holes.Count > 0 ? _session.Holes[0] : new OpenCvSharp.Rect(0, 0, _session.DimCornice.Width, _session.DimCornice.Height);
                using Mat sfondoRitagliato = CameraService.CropToAspectRatio(sfondo, (double)foro.Width / foro.Height);
                using var composto = new Mat();

                Cv2.Resize(sfondoRitagliato, composto, foro.Size, 0, 0, InterpolationFlags.Lanczos4);
                // Alpha is dropped so the composite matches the 3-channel canvas.
                if (composto.Channels() == 4)
                {
                    Cv2.CvtColor(composto, composto, ColorConversionCodes.BGRA2BGR);
                }
                // A cutout with alpha is blended over the background. Without alpha, the cutout
                // replaces the background outright.
                if (ritaglio.Channels() == 4)
                {
                    FondiConAlpha(composto, ritaglio);
                }
                else
                {
                    Cv2.Resize(ritaglio, composto, foro.Size, 0, 0, InterpolationFlags.Lanczos4);
                }

                // zona is a view into tela, so CopyTo writes straight into the canvas.
                using var zona = new Mat(tela, foro);
                composto.CopyTo(zona);
                // The overlay is drawn after the composite so the frame sits on top of the photo.
                ApplicaCorniceOverlay(tela, null);
                DisegnaGuideFori(tela, _session.Holes);

                _session.PathFinale = Path.GetFullPath(Path.Combine(_session.CartellaOut, $"{timestamp}{DateTime.Now.ToString("")}"));
                tela.SaveImage(_session.PathFinale, new ImageEncodingParam(ImwriteFlags.JpegQuality, 92));
                // Set only on this success path; every fallback leaves it unchanged.
                _candidataUsata = true;
                AppLogger.Info("" + Path.GetFileName(_session.PathFinale));
                ConcludiElaborazioneFoto();
            }
            catch (OperationCanceledException)
            {
                AppLogger.Warn("");
                NascondiOverlayAI();
                MostraAvviso(Loc(""), null);
                await SalvaFotoOriginaleAsync(timestamp, null);
                ConcludiElaborazioneFoto();
            }
            catch (Exception ex)
            {
                AppLogger.Error("", ex);
                NascondiOverlayAI();
                MostraAvviso(Loc(""), null);
                await SalvaFotoOriginaleAsync(timestamp, null);
                ConcludiElaborazioneFoto();
            }
        }

        private async Task SincronizzaCartellaProAsync()
        {
            // Does nothing unless both the code and the folder are set.
            if (_proCode == "" || _proCartella == "") return;

            // The fields are copied before the await, so the payload uses the values present at
            // the start.
            string cartella = _proCartella;
            string codice = _proCode;
            string idDispositivo = await OttieniIdDispositivoAsync();
            await InviaCloudAsync("", CreaPayloadPro(cartella, codice, idDispositivo), 15);
        }
    }
}
