/*
 * Captures one photo-strip pose from a candidate image file, connects a Canon camera, and handles
 * the licence activation button. PosaEFoto guards against overlapping captures, then calls
 * ScattaInternoAsync, which loads the shot, crops it to the aspect ratio of the target hole,
 * filters it, saves a JPEG copy, and appends or replaces a Mat in the session. After a successful
 * shot, the strip is generated if every pose is taken or a redo was active; otherwise the next
 * pose is prepared. BtnAttivaCodice_Click sends codes with the trial prefix to trial activation
 * and all other codes to online key activation, then stores the key and moves the flow on.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OpenCvSharp;
using Path = System.IO.Path;
using Photobooth.Services;

namespace Photobooth
{
    public partial class MainWindow : System.Windows.Window
    {
        private async Task PosaEFoto()
        {
            // IsCapturing blocks a second call that arrives while this one is awaiting; the
            // finally block clears it, so an exception cannot leave captures locked.
            if (_session.IsCapturing) return;
            // A candidate path is required, and ScattaInternoAsync clears it, so each candidate
            // file yields at most one capture.
            if (!_session.IsStripMode || _stripCandidataPath == null) return;
            _session.IsCapturing = true;
            try
            {
                bool ok = await ScattaInternoAsync();
                if (!ok)
                {
                    // On a failed shot, the live pose status text is shown again so the user can
                    // retry.
                    TxtStatoPosaLive.Visibility = Visibility.Visible;
                    return;
                }

                if (_stripRedoAttivo)
                {
                    // In redo mode only one pose was replaced, so the strip is rebuilt at once and
                    // the redo is closed.
                    await GeneraFotoStripAsync(chiudereRedo: true);
                    return;
                }
                // With NumPose 3, the third stored pose makes Count 3 and triggers generation;
                // after the first or second pose, the next pose is prepared.
                if (_session.PoseMats.Count >= _session.NumPose)
                    await GeneraFotoStripAsync(chiudereRedo: false);
                else
                    PreparaProssimaPosa();
            }
            catch (Exception ex)
            {
                AppLogger.Error(apa.bgt.aHt(), ex);
                MostraErrore(Traduci(apa.bgt.aFm()));
            }
            finally
            {
                _session.IsCapturing = false;
            }
        }

        // ── Scatto interno ────────────────────────────────────────────────────
        private async Task<bool> ScattaInternoAsync()
        {
            if (_stripCandidataPath == null) return false;

            // The path is taken and the field nulled before any await, so the same candidate
            // cannot be consumed twice.
            string srcPath = _stripCandidataPath;
            _stripCandidataPath = null;
            ResetSlot();
            StopCountdown();

            if (!File.Exists(srcPath))
            {
                AppLogger.Warn(apa.bgt.aHU() + srcPath + apa.bgt.DY());
                MostraErrore(Traduci(apa.bgt.aFN()));
                return false;
            }

            // The source path is stored in _scattoFisicoSonyPath before AcquisisciScattoAsync is
            // awaited.
            _scattoFisicoSonyPath = srcPath;
            Mat? original = await AcquisisciScattoAsync();
            // A null or empty Mat is treated as a failed shot; a non-null empty Mat is disposed
            // before returning.
            if (original == null || original.Empty())
            {
                original?.Dispose();
                MostraErrore(Traduci(apa.bgt.aFN()));
                return false;
            }

            using (original)
            {
                // A redo targets its stored index; otherwise the index is the next free slot,
                // equal to the current pose count.
                int poseIdx = _stripRedoAttivo ? _stripRedoPosa : _session.PoseMats.Count;
                // The index is clamped to the last hole, so with 4 holes an index of 5 uses hole
                // 3; Holes must not be empty.
                var hole = _session.Holes[Math.Min(poseIdx, _session.Holes.Count - 1)];
                // Clone gives cropped its own pixel buffer, so it stays valid after the using
                // block disposes original.
                var cropped = CameraService.CropToAspectRatio(
                                  original, (double)hole.Width / hole.Height).Clone();

                // The filter runs in place before saving, so the saved file and the stored pose
                // are both filtered.
                ColorFilter.Applica(cropped);

                var now   = DateTime.Now;
                // The same timestamp string names the saved file and is recorded in
                // PoseTimestamps.
                string ts = now.ToString(apa.bgt.ar());

                // A failed save is only logged; the pose is still kept and the capture counts as
                // successful.
                try
                {
                    string origDir  = EventStore.CartellaOriginali(_session.CartellaOut);
                    string origPath = Path.Combine(origDir, apa.bgt.tQ() + ts + apa.bgt.B());
                    cropped.SaveImage(origPath, new[]
                    {
                        new ImageEncodingParam(ImwriteFlags.JpegQuality, 97)
                    });
                }
                catch (Exception ex) { AppLogger.Silent(apa.bgt.aHu(), ex); }

                // When a redo index is out of range, the new Mat is disposed and a warning logged,
                // but the method still returns true.
                if (_stripRedoAttivo)
                {
                    // Sovrascrivi la posa in corso d'opera (0-based)
                    if (_stripRedoPosa >= 0 && _stripRedoPosa < _session.PoseMats.Count)
                    {
                        // The old Mat is disposed before being replaced, because the session list
                        // owns the Mats it holds.
                        _session.PoseMats[_stripRedoPosa].Dispose();
                        _session.PoseMats[_stripRedoPosa] = cropped;
                    }
                    else
                    {
                        cropped.Dispose();
                        AppLogger.Warn(apa.bgt.aHV() + _stripRedoPosa + apa.bgt.DY());
                    }
                }
                else
                {
                    // Svuota le timestamps al primo scatto reale
                    if (poseIdx == 0) _session.PoseTimestamps.Clear();
                    // PoseMats and PoseTimestamps are appended together, so their indices stay
                    // aligned.
                    _session.PoseMats.Add(cropped);
                    _session.PoseTimestamps.Add(ts);
                }
            }

            // The pose number is 1-based for the log: redo index 0 logs 1, and a third appended
            // pose gives Count 3, minus 1, plus 1, which is 3.
            int displayed = (_stripRedoAttivo ? _stripRedoPosa : _session.PoseMats.Count - 1) + 1;
            AppLogger.Info(apa.bgt.aHv() + displayed + apa.bgt.aL() + _session.NumPose + apa.bgt.fJ() + Path.GetFileName(srcPath));
            return true;
        }

        // ── Connessione Canon EDSDK ──────────────────────────────────────────
        private async Task<bool> CanonConnectAsync()
        {
            // Connection is tried at most twice, 800 ms apart; _canonConnecting is true only
            // during the attempts and is reset in finally.
            InizializzaCanonSdk();
            if (!_canonSdk.IsConnected)
            {
                _canonConnecting = true;
                try
                {
                    bool ok = await _canonSdk.ConnectAsync();
                    if (!ok)
                    {
                        await Task.Delay(800);
                        ok = await _canonSdk.ConnectAsync();
                    }
                    if (!ok) return false;
                }
                finally { _canonConnecting = false; }
            }
            // The temp folder is created if missing, then set as the save folder before live view
            // starts and exposure is read.
            Directory.CreateDirectory(CameraTempDir);
            _canonSdk.SetSaveFolder(CameraTempDir);
            _canonSdk.StartLiveView();
            _canonSdk.ReadExposure();
            AppLogger.Info(apa.bgt.aHx());
            return true;
        }

        // ════════════════════════════════════════════════════════════════════
        // ATTIVAZIONE LICENZA
        // ════════════════════════════════════════════════════════════════════

        private async void BtnAttivaCodice_Click(object sender, RoutedEventArgs e)
        {
            // The code is trimmed and uppercased; codes shorter than 6 characters are rejected
            // before any network call.
            string codice = TxtCodiceAttivazione.Text.Trim().ToUpperInvariant();
            if (codice.Length < 6)
            {
                TxtAttivazioneErrore.Text = Traduci(apa.bgt.aHW());
                TxtAttivazioneErrore.Visibility = Visibility.Visible;
                return;
            }

            // GDPR deve essere accettato prima di comunicare col server
            if (ChkTrialGdpr?.IsChecked != true && !(BrdCodiceGdpr.Visibility == Visibility.Visible && ChkCodiceGdpr.IsChecked == true))
            {
                // Consent passes if the trial checkbox is ticked, or if the code consent box is
                // visible and ticked.
                MostraAvviso(Traduci(apa.bgt.aHw()));
                return;
            }

            // The button stays disabled during the async work to prevent double submission.
            var btn = (Button)sender;
            btn.IsEnabled = false;
            TxtAttivazioneErrore.Text = Traduci(apa.bgt.aHX());
            TxtAttivazioneErrore.Foreground = new SolidColorBrush(Colors.Gray);
            TxtAttivazioneErrore.Visibility = Visibility.Visible;

            // Il codice della prova 24 ore (riconosciuto dal suo prefisso) si attiva come prova sul
            // server, non come licenza.
            string codiceProva = FormattaCodice(codice);
            // Only the formatted code is checked for the trial prefix; the non-trial path sends
            // the unformatted codice.
            if (codiceProva.StartsWith(VariabiliSegrete.TrialPrefissoFisso))
            {
                BtnAttivaCodice.Content = T("txt.checking");
                try
                {
                    var (okProva, msg) = await AttivaCodiceTrial(codiceProva);
                    if (okProva)
                    {
                        ChiudiOverlay(OverlayAttivazione);
                        // Flusso unico: post-attivazione → operazioni backend → navigazione unica
                        if (_trialPendingStart)
                        {
                            // The pending flag is cleared before the trial start handler is
                            // invoked directly.
                            _trialPendingStart = false;
                            BtnProva_Click(this, new RoutedEventArgs());
                        }
                        else
                        {
                            // Attivazione da gestore scadenza: prosegui nel flusso di avvio normale
                            ProseguiAvviaAppDopoLicenza();
                        }
                        return;
                    }
                    // A failed trial shows the returned message as is, without translation.
                    TxtAttivazioneErrore.Text       = msg;
                    TxtAttivazioneErrore.Foreground = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString(apa.bgt.JF()));
                    TxtAttivazioneErrore.Visibility = Visibility.Visible;
                }
                finally
                {
                    // The button and its label are restored whether the trial activation succeeded
                    // or failed.
                    btn.IsEnabled = true;
                    BtnAttivaCodice.Content   = T("txt.activateNow");
                }
                return;
            }
            var (ok, messaggio) = await AttivaChiaveOnlineAsync(codice);

            if (!ok)
            {
                // Every failure branch re-enables the button; on success it stays disabled.
                btn.IsEnabled = true;
                // Each recognised return message gets its own handling; any other message is
                // translated at the end.
                if (messaggio == apa.bgt.aFK())
                {
                    TxtAttivazioneErrore.Text = Traduci(apa.bgt.aFe());
                    TxtAttivazioneErrore.Foreground = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString(apa.bgt.JF()));
                }
                else if (messaggio == apa.bgt.kg())
                {
                    // For this message, the key is kept in memory and ScadenzaSalvata handles the
                    // rest.
                    _chiaveLicenza = codice;
                    ScadenzaSalvata();
                }
                else if (messaggio == apa.bgt.kf() && _attivazioneDa != OverlaySessioneAttiva)
                {
                    // NON dentro overlay sessione — aggiornare chiave per prossima sessione
                    _chiaveLicenza = codice;
                    // Outside the session overlay, the key is persisted to the config and the
                    // DPAPI file, trial state is cleared, and the expired overlay replaces the
                    // others.
                    AppConfig.LicenzaKey = codice;
                    ScriviFileDpapi(codice, ChiaveLicenzaFile);
                    _isTrial = false;
                    AppConfig.IsTrial = false;
                    OverlayAttivazione.Visibility = Visibility.Collapsed;
                    OverlayTrialScaduto.Visibility = Visibility.Collapsed;
                    OverlayScaduta.Visibility = Visibility.Visible;
                }
                else
                {
                    TxtAttivazioneErrore.Text = TraduciErroreAttivazione(messaggio);
                    TxtAttivazioneErrore.Foreground = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString(apa.bgt.JF()));
                }
                return;
            }

            // Attivazione riuscita
            _chiaveLicenza = codice;
            _isTrial = false;
            AppConfig.IsTrial = false;
            AppConfig.LicenzaKey = _chiaveLicenza;
            ScriviFileDpapi(_chiaveLicenza, ChiaveLicenzaFile);
            // Leftover trial and pending-key files are deleted, and any error is swallowed so
            // activation is not interrupted.
            try { if (File.Exists(TrialFile)) File.Delete(TrialFile); } catch { }
            try { if (File.Exists(PendingKeyFile)) File.Delete(PendingKeyFile); } catch { }
            // Advertising settings are downloaded before the overlay hides, and the background
            // licence check finishes before the ad data popup is considered.
            await ScaricaImpostazioniPubblicitaAsync();
            OverlayAttivazione.Visibility = Visibility.Collapsed;
            await ControllaLicenzaBackgroundAsync();
            // Mostra popup dati pubblicitari solo se non già compilati
            if (!File.Exists(AdNomeFile) && !File.Exists(AdWhatsAppFile))
                PageDatiPubblicitari.Visibility = Visibility.Visible;
        }
    }
}
