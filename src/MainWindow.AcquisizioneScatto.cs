/*
 * Handles three tasks of the main window: removing a board proposal after confirmation, acquiring
 * the frame for a shot, and preparing the guest web preview. Shot acquisition picks one source in
 * order: a configured Sony camera, then a configured Canon camera, then a pending physical-shot
 * path, then the webcam with optional burst selection. The Sony and Canon branches share the
 * `_scattoFisicoSonyPath` field as a one-shot handoff: it is consumed and set to null before use,
 * so each pending file is decoded at most once. The returned `Mat` is owned by the caller and is
 * null when nothing usable was obtained.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using OpenCvSharp;
using Photobooth.Services;
using Rect = OpenCvSharp.Rect;
using Window = System.Windows.Window;

namespace Photobooth
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Async void handler, so exceptions after the awaits are not observed by a caller. Returns
        /// without effect while `_ecLavoro` is set or if the user declines the confirmation dialog.
        /// </summary>
        private async void EliminaPropostaBacheca(PropostaCornice p)
        {
            if (this._ecLavoro)
            {
                return;
            }
            if (!await this.ChiediConfermaAsync(this.Traduci("bacheca_elimina_titolo"), this.Traduci("eliminazione_personalizzata_proposta"), this.Traduci("bacheca_elimina_conferma"), this.Traduci("bacheca_elimina_annulla")))
            {
                return;
            }
            // Moves both the proposal image and its sidecar JSON, named after the proposal id,
            // into the trash in one call. The error text comes back through the out parameter and
            // is only logged on failure.
            if (EventStore.FileNelCestino(new string[2]
            {
                p.Immagine,
                Path.Combine(PropostaCornice.Cartella, p.Id + ".json")
            }, out string errore, PropostaCornice.Cartella))
            {
                AppLogger.Info("[BACHECA] Proposta '" + p.Id + "' eliminata (file spostati nel cestino).");
                // Non-certificate proposals return early here. Certificate proposals fall through
                // to the certificate-specific refresh below.
                if (p.Tipo != "certificato")
                {
                    // If the deleted proposal is the one currently loaded, its raw image is
                    // disposed and the id and status texts are reset. This happens before the
                    // gallery and buttons are refreshed, so they do not reference the removed
                    // entry.
                    if (p.Id == this._ecPropostaId)
                    {
                        this._ecGrezza?.Dispose();
                        this._ecGrezza = null;
                        this._ecPropostaId = "";
                        this.TxtEcStato.Text = this.Traduci("ec_stato_nessuna_proposta");
                        this.TxtEcCosto.Text = "";
                    }
                    this.EcMostraGalleria(false);
                    this.AggiornaBottoniProposte();
                    this.EcAggVisibilita();
                    return;
                }
                // For a certificate proposal, AI graphics are discarded only when they belong to
                // the deleted proposal. The gallery is then shown in certificate mode and the
                // frames are redrawn.
                if (p.Id == this._ecCertPropostaId)
                {
                    this.ScartaGraficaAi();
                }
                this.EcMostraGalleria(true);
                this.CertDisegnaRiquadri();
            }
            else
            {
                AppLogger.Warn("[BACHECA] Proposta '" + p.Id + "': errore eliminazione: " + errore);
                this.MostraAvviso(this.Traduci("bacheca_errore_eliminazione"), null);
            }
        }

        /// <summary>
        /// Returns null after showing a notice when a configured camera yields no readable file. In
        /// the webcam path it returns null when every burst frame was empty.
        /// </summary>
        private async Task<Mat> AcquisisciScattoAsync()
        {
            if (this._session.UsaSonyComeFonte)
            {
                // A pending physical shot takes priority over triggering a new one. Clearing the
                // field first ensures the same file is not reused on the next shot.
                string percorsoSony = this._scattoFisicoSonyPath;
                if (percorsoSony != null)
                {
                    this._scattoFisicoSonyPath = null;
                    AppLogger.Info("[CATTURA] Paired reale Sony: uso scatto fisico " + Path.GetFileName(percorsoSony) + " al posto del mirino webcam (burst protetto).");
                }
                else
                {
                    // Triggers the camera with a 25000 ms timeout. A null, empty or missing path
                    // is handled by the check below.
                    percorsoSony = await this.ScattaConSonyAsync(25000);
                }
                if (string.IsNullOrEmpty(percorsoSony) || !File.Exists(percorsoSony))
                {
                    AppLogger.Warn("[CATTURA] Sony configurata come fonte ma nessun JPG disponibile (" + percorsoSony + ") entro il timeout.");
                    this.MostraAvviso(this.Traduci("cattura_sony_nessuno_scatto"), null);
                    return null;
                }
                try
                {
                    Mat immagine = Cv2.ImDecode(File.ReadAllBytes(percorsoSony), ImreadModes.Color);
                    if (immagine == null || immagine.Empty())
                    {
                        AppLogger.Warn("[CATTURA] Decode JPG paired-reale Sony KO (decoder fisso a 3 canali BGR): " + percorsoSony + ".");
                        this.MostraAvviso(this.Traduci("cattura_sony_errore_decodifica"), null);
                        return null;
                    }
                    // Applies the on-screen digital zoom to the still by cropping its centre, so
                    // the saved image matches what the preview showed. The 1.001 threshold skips
                    // scales that are effectively 1. Example: a 4000x3000 image at zoom 2 gives a
                    // 2000x1500 crop at x=1000, y=750.
                    if (this.SchermoVideoZoom != null && this.SchermoVideoZoom.ScaleX > 1.001)
                    {
                        double zoom = this.SchermoVideoZoom.ScaleX;
                        int larghezza = (int)(immagine.Width / zoom);
                        int altezza = (int)(immagine.Height / zoom);
                        int x = (immagine.Width - larghezza) / 2;
                        int y = (immagine.Height - altezza) / 2;
                        using Mat ritaglio = new Mat(immagine, new Rect(x, y, larghezza, altezza));
                        Mat copia = ritaglio.Clone();
                        immagine.Dispose();
                        immagine = copia;
                    }
                    return immagine;
                }
                catch (Exception ex)
                {
                    AppLogger.Error("[CATTURA] Eccezione decode JPG (paired-reale o IMG_paired Sony).", ex);
                    this.MostraAvviso(this.Traduci("cattura_sony_errore_lettura"), null);
                    return null;
                }
            }
            if (this._session.UsaCanonComeFonte)
            {
                // The Canon branch reads the same pending-path field as the Sony branch and
                // consumes it the same way.
                string percorsoCanon = this._scattoFisicoSonyPath;
                if (percorsoCanon != null)
                {
                    this._scattoFisicoSonyPath = null;
                    AppLogger.Info("[CATTURA] RC-6: uso scatto fisico remoto " + Path.GetFileName(percorsoCanon) + " al posto del mirino webcam (burst protetto).");
                }
                else
                {
                    percorsoCanon = await this.ScattaConCanonAsync(25000);
                }
                if (string.IsNullOrEmpty(percorsoCanon) || !File.Exists(percorsoCanon))
                {
                    AppLogger.Warn("[CATTURA] RC-6: Canon configurata come fonte ma nessun JPG disponibile (" + percorsoCanon + ") entro il timeout.");
                    this.MostraAvviso(this.Traduci("cattura_canon_nessuno_scatto"), null);
                    return null;
                }
                try
                {
                    // `IgnoreOrientation` makes the decoder skip the EXIF orientation tag. The
                    // only rotation applied is the configured `RotazioneScattoGradi` below.
                    Mat immagine = Cv2.ImDecode(File.ReadAllBytes(percorsoCanon), ImreadModes.Color | ImreadModes.IgnoreOrientation);
                    if (immagine == null || immagine.Empty())
                    {
                        AppLogger.Warn("[CATTURA] RC-6: decode JPG KO: " + percorsoCanon + ".");
                        this.MostraAvviso(this.Traduci("cattura_canon_errore_decodifica"), null);
                        return null;
                    }
                    if (this.SchermoVideoZoom != null && this.SchermoVideoZoom.ScaleX > 1.001)
                    {
                        double zoom = this.SchermoVideoZoom.ScaleX;
                        int larghezza = (int)(immagine.Width / zoom);
                        int altezza = (int)(immagine.Height / zoom);
                        int x = (immagine.Width - larghezza) / 2;
                        int y = (immagine.Height - altezza) / 2;
                        using Mat ritaglio = new Mat(immagine, new Rect(x, y, larghezza, altezza));
                        Mat copia = ritaglio.Clone();
                        immagine.Dispose();
                        immagine = copia;
                    }
                    // Only 90, 180 and 270 rotate; any other value leaves the image as decoded. 90
                    // maps to clockwise and 270 to counterclockwise. The rotated image replaces
                    // the original, which is disposed.
                    switch (this._session.RotazioneScattoGradi)
                    {
                        case 90:
                        case 180:
                        case 270:
                            {
                                RotateFlags rotazione = ((this._session.RotazioneScattoGradi == 180) ? RotateFlags.Rotate180 : ((this._session.RotazioneScattoGradi == 90) ? RotateFlags.Rotate90Clockwise : RotateFlags.Rotate90Counterclockwise));
                                Mat ruotata = new Mat();
                                Cv2.Rotate(immagine, ruotata, rotazione);
                                immagine.Dispose();
                                immagine = ruotata;
                                break;
                            }
                    }
                    return immagine;
                }
                catch (Exception ex)
                {
                    AppLogger.Error("[CATTURA] RC-6: eccezione decode JPG (paired-reale o IMG_paired Sony).", ex);
                    this.MostraAvviso(this.Traduci("cattura_canon_errore_lettura"), null);
                    return null;
                }
            }
            // With no camera configured as a source, a pending physical shot is still used if it
            // decodes. On an empty decode or an exception it only logs and falls through to the
            // webcam, unlike the branches above, which return null.
            if (this._scattoFisicoSonyPath != null)
            {
                string percorsoFisico = this._scattoFisicoSonyPath;
                this._scattoFisicoSonyPath = null;
                try
                {
                    Mat fisica = Cv2.ImDecode(File.ReadAllBytes(percorsoFisico), ImreadModes.Color);
                    if (fisica != null && !fisica.Empty())
                    {
                        return fisica;
                    }
                    AppLogger.Warn("[CATTURA] Decode JPG fisico Sony KO: " + percorsoFisico + ".");
                }
                catch (Exception ex)
                {
                    AppLogger.Warn("[CATTURA] Eccezione decode JPG fisico Sony: " + ex.Message);
                }
            }
            // With `BurstFrames` at 1 or less, a single raw frame is taken from whichever backend
            // `_useWinRtCamera` selects.
            int numeroFrame = AppConfig.BurstFrames;
            Mat risultato;
            if (numeroFrame <= 1)
            {
                risultato = ((!this._useWinRtCamera) ? (await this._cam.AcquisisciFrameGrezzoAsync()) : (await this._camWinRt.AcquisisciFrameGrezzoAsync()));
            }
            else
            {
                // Burst mode keeps only the sharpest frame, disposing every other one as soon as
                // it loses the comparison, so at most two frames are held at once. Starting the
                // best score at -1.0 lets the first valid frame with a higher score become the
                // candidate. Empty frames are disposed and skipped.
                Mat migliore = null;
                double nitidezzaMigliore = -1.0;
                for (int i = 0; i < numeroFrame; i++)
                {
                    Mat frame = ((!this._useWinRtCamera) ? (await this._cam.AcquisisciFrameGrezzoAsync()) : (await this._camWinRt.AcquisisciFrameGrezzoAsync()));
                    if (frame == null || frame.Empty())
                    {
                        frame?.Dispose();
                    }
                    else
                    {
                        double nitidezza = CalcolaNitidezza(frame);
                        if (nitidezza > nitidezzaMigliore)
                        {
                            migliore?.Dispose();
                            migliore = frame;
                            nitidezzaMigliore = nitidezza;
                        }
                        else
                        {
                            frame.Dispose();
                        }
                    }
                    // Waits 40 ms between captures but not after the last one. Five frames
                    // therefore add four delays, or 160 ms.
                    if (i < numeroFrame - 1)
                    {
                        await Task.Delay(40);
                    }
                }
                AppLogger.Info($"[CATTURA] Burst attivo: {numeroFrame} frame, selezionato il piu' nitido, nitidezza={nitidezzaMigliore:F1}");
                // Stays null if every burst frame was empty.
                risultato = migliore;
            }
            return risultato;
        }

        /// <summary>
        /// The WebView setup and event subscriptions run only while `_ospiteWebPronta` is false, so
        /// repeated calls do not stack handlers. The navigation to the preview page runs on every
        /// call.
        /// </summary>
        private async Task InizializzaAnteprimaOspiteAsync()
        {
            try
            {
                if (!this._ospiteWebPronta)
                {
                    await this.WvAnteprimaOspite.EnsureCoreWebView2Async();
                    CoreWebView2 core = this.WvAnteprimaOspite.CoreWebView2;
                    // Turns off the context menu, developer tools, status bar and browser
                    // accelerator keys in the guest preview.
                    core.Settings.AreDefaultContextMenusEnabled = false;
                    core.Settings.AreDevToolsEnabled = false;
                    core.Settings.IsStatusBarEnabled = false;
                    core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                    // Injected into every document: a capture-phase click listener walks up to
                    // five ancestors from the click target. It cancels the click when it finds a
                    // link whose href names one of the listed PHP pages. Errors inside the script
                    // are swallowed so the page keeps working.
                    await core.AddScriptToExecuteOnDocumentCreatedAsync(@"(() => {try{document.addEventListener('click',function(e){try{var t=e.target;for(var i=0;i<5&&t;i++){var tag=(t.tagName||'').toLowerCase();if(tag==='a'){var href=(t.getAttribute('href')||'').toLowerCase();if(/(^|\/)(paga_online|paga_sumup|paga_revolut|pago_webqr|prenota)\.php/.test(href)){e.preventDefault();e.stopPropagation();return;}}t=t.parentNode;}}catch(_){}},true);}catch(_){}})();");
                    // New windows are marked handled without opening anything, and downloads are
                    // cancelled.
                    core.NewWindowRequested += (object _, CoreWebView2NewWindowRequestedEventArgs e) => e.Handled = true;
                    core.DownloadStarting += (object _, CoreWebView2DownloadStartingEventArgs e) => e.Cancel = true;
                    // Only user-initiated navigations are cancelled. The programmatic `Navigate`
                    // call below and page-driven navigations still proceed.
                    core.NavigationStarting += (object _, CoreWebView2NavigationStartingEventArgs e) =>
                    {
                        if (e.IsUserInitiated)
                        {
                            e.Cancel = true;
                        }
                    };
                    core.NavigationCompleted += this.WvAnteprimaOspite_NavigationCompleted;
                    // Set only after all handlers are attached. If setup throws partway, the next
                    // call runs the whole setup again.
                    this._ospiteWebPronta = true;
                }
                this.WvAnteprimaOspite.CoreWebView2.Navigate(this.CostruisciUrlOspite("anteprima.php"));
            }
            catch (Exception ex)
            {
                // Failure is logged silently and the empty-preview placeholder is shown instead of
                // an error dialog.
                AppLogger.Silent("[OSPITE] Inizializzazione anteprima web fallita.", ex);
                this.TxtAnteprimaOspiteVuota.Visibility = Visibility.Visible;
            }
        }
    }
}
