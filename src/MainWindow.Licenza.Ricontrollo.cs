/*
 * Handles several asynchronous window tasks that share the window's fields. It pre-downloads
 * server prompt packs and then applies the theme pack. It opens a camera through `_camWinRt` and
 * falls back to `_cam` if that path is skipped or fails. It confirms a trial code, and it
 * periodically rechecks the license while the license screen is open, throttling retries to one
 * per 30 minutes and always updating the connection status at the end. It also renders a
 * certificate preview over a base bitmap that is cached by graphic path, file write time and
 * photo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Photobooth.Services;
using Photobooth.Services.Licensing;
using PbColor = System.Windows.Media.Color;

namespace Photobooth;

public partial class MainWindow : Window
{
    private async Task PrecaricaPromptServerAsync()
    {
        // Without a license key nothing is synced and the theme pack is not reapplied.
        if (string.IsNullOrWhiteSpace(_chiaveLicenza))
            return;

        // Range(2, 9) yields 2 through 10, and Append adds 11, so packs 2 to 11 are synced in
        // order.
        foreach (int pack in Enumerable.Range(2, 9).Append(11))
        {
            // Existence is read before syncing so that only a pack that appears during this sync
            // gets the "downloaded" log line.
            bool mancava = !PromptSyncService.PackEsisteSulServer(pack);
            // A failing pack is logged silently and the loop moves on, so one bad pack does not
            // stop the others.
            try
            {
                await PromptSyncService.SincronizzaAsync(pack, _chiaveLicenza);
            }
            catch (Exception ex)
            {
                AppLogger.Silent($"ANTEPRIMA: precarica prompt pack{pack}", ex);
            }
            if (mancava && PromptSyncService.PackEsisteSulServer(pack))
                AppLogger.Info($"ANTEPRIMA: pack{pack} scaricato dal server");
        }
        try
        {
            // Runs once after all packs, through the Dispatcher, so the theme is applied on the UI
            // thread with every pack present.
            await Dispatcher.InvokeAsync(ApplicaThemePack);
        }
        catch (Exception ex)
        {
            AppLogger.Silent("ANTEPRIMA: precarica prompt server DOPO", ex);
        }
    }

    private async Task ApriCameraAsync(int cameraIdx, FormatoCamera? formato = null)
    {
        // Chiudi sorgente attiva prima di aprirne una nuova
        if (_useWinRtCamera)
        {
            // The active source is closed first so that only one of `_camWinRt` or `_cam` is open
            // at a time.
            await _camWinRt.CloseAsync();
            _useWinRtCamera = false;
        }
        else if (_cam.IsOpen)
        {
            _cam.Close();
        }

        // The hole index is clamped to the last hole: PosaCorrente 5 with 3 holes gives 2. With no
        // holes it gives -1 and the crop stays default.
        int holeIdx = _session.Holes.Count > 0 ? Math.Min(_session.PosaCorrente, _session.Holes.Count - 1) : -1;
        OpenCvSharp.Rect cropForeground = holeIdx >= 0 ? _session.Holes[holeIdx] : default;

        bool opened = false;
        // The `_camWinRt` path is used only when the path preference isn't manual, the index is
        // inside `_camereWinRt` and the Pocket3 flag is off.
        bool useDeviceInfoCamera = AppConfig.LiveCameraPathPref != AppConfig.LiveCameraPathManual &&
                                   cameraIdx >= 0 &&
                                   cameraIdx < _camereWinRt.Count &&
                                   !_usePocket3Camera;
        if (useDeviceInfoCamera)
        {
            // Detaching before attaching keeps exactly one frame handler when the camera is reopened.
            _camWinRt.FrameReady -= HandleWinRtFrame;
            _camWinRt.FrameReady += HandleWinRtFrame;
            _camWinRt.SetCropHint(cropForeground);
            opened = await _camWinRt.OpenAsync(_camereWinRt[cameraIdx], formato);
            if (opened)
                _useWinRtCamera = true;
        }

        // This branch is reached both when the `_camWinRt` path was skipped and when its OpenAsync
        // returned false.
        if (!opened)
        {
            _useWinRtCamera = false;
            // The requested format is cast to an integer width/height pair, or null when no format
            // was given.
            var fmtReq = formato is not null
                ? ((int)formato.Larghezza, (int)formato.Altezza)
                : ((int, int)?)null;
            // An index outside `_camereWinRt` passes an empty target name.
            string targetName = cameraIdx >= 0 && cameraIdx < _camereWinRt.Count
                ? _camereWinRt[cameraIdx].Nome
                : string.Empty;
            if (_cam.Open(cameraIdx, _useBrioCamera, _usePocket3Camera, _useInsta360Camera, fmtReq, targetName))
            {
                // Streaming starts only if Open succeeded, using the same crop as the other path.
                _cam.StartStreaming(cropForeground, false);
            }
        }

        // Runs whether or not any camera opened.
        DopoAperturaWebcam();
    }

    private async Task ConfermaCodiceProvaAsync(string codice)
    {
        // The button stays disabled during activation and is re-enabled in finally, even if
        // activation throws.
        BtnConfermaCodiceProva.IsEnabled = false;
        TxtEmailCodiceErrore.Text = Traduci("Prova_VerificaCodice");
        TxtEmailCodiceErrore.Foreground = new SolidColorBrush(PbColor.FromRgb(189, 183, 200));
        TxtEmailCodiceErrore.Visibility = Visibility.Visible;
        try
        {
            // Cleared first so a result left from an earlier attempt can't trigger the notice
            // below.
            _ultimoErroreProva = string.Empty;
            await AttivaProvaOnlineAsync(_provaEmail, true, false, _provaNome, codice);
            RegistraEsitoAttivazione();
            // An empty code whose attempt ended with "codice_mancante" shows the
            // Prova_CodiceInviato notice.
            if (codice.Length == 0 && _ultimoErroreProva == "codice_mancante")
                DaiAvvisoAccesso(Traduci("Prova_CodiceInviato"));
            // If the text still reads "verifying", nothing replaced it, so it is hidden. Any
            // message set during activation stays visible.
            if (TxtEmailCodiceErrore.Text == Traduci("Prova_VerificaCodice"))
                TxtEmailCodiceErrore.Visibility = Visibility.Collapsed;
        }
        finally
        {
            BtnConfermaCodiceProva.IsEnabled = true;
        }
    }

    /// <summary>
    /// Keeps only the last four characters: "ABCD1234" becomes "****1234". Null, empty or up to
    /// four characters give "****".
    /// </summary>
    private static string MascheraChiave(string? chiave) =>
        string.IsNullOrEmpty(chiave) || chiave.Length <= 4 ? "****" : "****" + chiave[^4..];

    #region Licensing — V2

    private async Task RicontrollaLicenzaAsync()
    {
        // Skips if a check is already running or the screen is closed, which prevents overlapping
        // checks.
        if (_ricontrolloInCorso || !SchermataLicenzaAperta)
            return;
        // Without a key there is nothing to query, so the whole run is throttled to once every 30
        // minutes.
        if (string.IsNullOrEmpty(_chiaveLicenza) && (DateTime.UtcNow - _ultimoTentativoPcUtc).TotalMinutes < 30)
            return;

        _ricontrolloInCorso = true;
        DateTime inizioControlloLicenze = DateTime.UtcNow;
        _statoCollegamentoBlocco = StatoCollegamentoBlocco.Controllo;
        AggiornaSchermataCollegamento();
        try
        {
            string? nomeUtente = SchermataLicenzaNome;
            // Computed once. It is reset after a reactivation attempt so the recovery step below
            // doesn't make a second network attempt in the same run.
            bool tentativoDovuto = (DateTime.UtcNow - _ultimoTentativoPcUtc).TotalMinutes >= 30;
            if (!string.IsNullOrEmpty(_chiaveLicenza))
            {
                Dictionary<string, JsonElement>? risp = await ChiediStatoLicenzaAsync();
                if (risp is not null)
                {
                    // Valid only if the field exists and is JSON true. A missing field or any
                    // other value counts as invalid.
                    bool valida = risp.TryGetValue(OnTime.LicenseValid, out JsonElement vv) && vv.ValueKind == JsonValueKind.True;
                    string msgServer = (valida || !risp.TryGetValue(OnTime.Messaggio, out JsonElement mv))
                        ? string.Empty
                        : (mv.GetString() ?? string.Empty);
                    if (valida)
                    {
                        AppLogger.Info(OnTime.Log_LicenzaControlloScudoRisposta + MascheraChiave(_chiaveLicenza) + OnTime.LogUtenteNomeUno + nomeUtente);
                        await ControllaLicenzaBackgroundAsync();
                        return;
                    }
                    // Only these two server messages lead to reactivating the stored key. The
                    // timestamp is set before the call so a failed attempt still counts toward the
                    // 30-minute throttle.
                    bool daRiattivare = msgServer == OnTime.Msg_DeviceInactive || msgServer == OnTime.Msg_IndirizzoNonCoincide;
                    if (daRiattivare && tentativoDovuto)
                    {
                        _ultimoTentativoPcUtc = DateTime.UtcNow;
                        tentativoDovuto = false;
                        var (okRec, erroreRec) = await AttivaChiaveOnlineAsync(_chiaveLicenza);
                        AppLogger.Info(OnTime.Log_LicenzaControlloAttivazione + msgServer
                                      + OnTime.LogSeguita + (okRec ? OnTime.LicenseValid : erroreRec));
                        if (okRec)
                        {
                            await ControllaLicenzaBackgroundAsync();
                            return;
                        }
                    }
                    else
                    {
                        // Any other invalid result, or one whose retry isn't due yet, is only
                        // logged.
                        AppLogger.Info($"LICENZA[ESITO-CONTROLLO] esito={msgServer} scudo={MascheraChiave(_chiaveLicenza)} utente={nomeUtente}");
                    }
                }
            }

            // Reached with no key, no server response, or an invalid key that wasn't recovered.
            if (SchermataLicenzaAperta && tentativoDovuto)
            {
                EsitoLicenza esito = await VerificaLicenzaAsync(string.Empty);
                if (esito == EsitoLicenza.Recuperata)
                {
                    AppLogger.Info("LICENZA[RECUPERO] scudo=" + MascheraChiave(_chiaveLicenza) + " utente=" + nomeUtente);
                    await ControllaLicenzaBackgroundAsync();
                    return;
                }
                // The "code sent" view is shown only if the activation overlay is visible.
                if (esito == EsitoLicenza.EmailInviata && OverlayAttivazione.Visibility == Visibility.Visible)
                    MostraAttivazioneCodiceInviato();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Silent("LICENZA-CONTROLLO-PERIODICO: eccezione", ex);
        }
        finally
        {
            // Reset in finally so an exception can't block every later recheck.
            _ricontrolloInCorso = false;

            // A server response time at or after the start shows the server answered during this
            // run.
            if (_ultimaRispostaServerLicenzeUtc >= inizioControlloLicenze)
                CrashReporter.InviaRichiestaSupportoInAttesaAsync(OnTime.Labcc);

            // The status becomes Ok if the screen has closed or the server answered. Otherwise it
            // depends on the internet state: online means the check failed, offline means it was
            // delayed.
            _statoCollegamentoBlocco = !SchermataLicenzaAperta || _ultimaRispostaServerLicenzeUtc >= inizioControlloLicenze
                ? StatoCollegamentoBlocco.Ok
                : (_internet.IsOnline ? StatoCollegamentoBlocco.OnLineControlloFallito : StatoCollegamentoBlocco.OnLineRitardato);

            AggiornaSchermataCollegamento();
        }
    }
    #endregion

    #region Grafica Render + Apertura (Parte 3/3)

    /// <summary>
    /// Disegna il certificato sul bitmap di sfondo usando i dati di posizionamento.
    /// </summary>
    private async Task AggiornaAnteprimaCertificatoAsync()
    {
        Photobooth.Services.Certificato? cert = _certWiz;
        if (cert == null)
            return;
        // A missing graphic clears both the image and the overlay boxes.
        if (!File.Exists(Photobooth.Services.Certificato.PercorsoGrafica))
        {
            ImgCertAnteprima.Source = null;
            CanvasCertCaselle.Children.Clear();
            return;
        }

        try
        {
            string? foto = CertUltimoOriginale();
            // Write-time ticks and the photo path are part of the key, so editing the graphic or
            // changing the photo rebuilds the cached base.
            string arg = File.GetLastWriteTimeUtc(Photobooth.Services.Certificato.PercorsoGrafica).Ticks.ToString();
            string cacheKey = $"{Photobooth.Services.Certificato.PercorsoGrafica}|{arg}|{foto}";
            if (_certBase == null || _certBaseKey != cacheKey)
            {
                // Image bytes are produced off the UI thread.
                byte[] imageBytes = await Task.Run(() => ImmagineCertificato(foto));
                OpenCvSharp.Size size = MisureGraficaCertificato().Item1;
                GridCertAnteprima.Width = CertAnteprimaW;
                // Height follows the graphic's aspect ratio. For example, width 760 with a
                // 2000×1414 graphic gives 537.
                GridCertAnteprima.Height = Math.Round(CertAnteprimaW * size.Height / size.Width);
                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                // With OnLoad the stream is read fully at EndInit, and Freeze makes the bitmap
                // immutable so it can be cached and reused.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.DecodePixelWidth = 1520;
                bmp.StreamSource = new MemoryStream(imageBytes);
                bmp.EndInit();
                bmp.Freeze();
                _certBase = bmp;
                _certBaseKey = cacheKey;
            }
            // The list is passed to Disegna and then stored in `_certPosti` before
            // CertDisegnaRiquadri draws the boxes.
            List<CertificatoRenderer.Posto> list = new List<CertificatoRenderer.Posto>();
            ImgCertAnteprima.Source = CertificatoRenderer.Disegna(_certBase, cert, CertDatiEsempio(cert), _certDim.Width, forAnteprima: true, list, LogoCertificato(cert));
            _certPosti = list;
            CertDisegnaRiquadri();
        }
        catch (Exception ex)
        {
            // On error the failure is logged and the previous preview is not replaced.
            AppLogger.Error("Cert.: errore rendering anteprima", ex);
        }
    }
    #endregion
}
