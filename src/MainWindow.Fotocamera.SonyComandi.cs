/*
 * Drives the event-readiness bar and the Sony/Canon shooting controls of the main window.
 * AggiornaBarraPronto builds a prioritised list of status indicators and redraws the icons and the
 * big ready signal only when their colours or tooltips change; a 3-second timer re-runs it. Sony
 * SDK callbacks feed exposure text, mode/size/white-balance pills, live frames and new-image
 * events. New images become thumbnails in a strip and are highlighted through
 * AggiornaSelezioneScattiSony. Mode and size buttons only send commands to _sonySdk. Rotation and
 * the live-frame flag are written to files that CaricaImpostazioniTastiera reads back, and
 * CalcolaSchermoVideoRect fits the live video into the first hole of the frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Photobooth.Services;

namespace Photobooth
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The first call creates a 3-second DispatcherTimer whose tick calls this method again, so
        /// the bar keeps refreshing by itself. It returns before creating the timer while
        /// PnlProntoEvento is still null.
        /// </summary>
        private void AggiornaBarraPronto()
        {
            if (PnlProntoEvento is null) return;
            AggiornaPrompterAiKaraoke();

            // Aggiornamento periodico ogni 3 s.
            if (_prontoTimer is null)
            {
                _prontoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                _prontoTimer.Tick += (_, _) => AggiornaBarraPronto();
                _prontoTimer.Start();
            }

            // A null session counts as false, so only a detected camera can make the source green
            // in that case.
            bool fonteOk = _cameraDisponibile || (_session?.UsaSonyComeFonte ?? false) || (_session?.UsaCanonComeFonte ?? false);
            string nomeStampante = _printer?.StampantePrimaria ?? "";
            // A null or empty primary printer name means no printer is configured.
            bool stampanteOk = nomeStampante != "";
            // This flag reads the print-button setting. When it is false the ChromaKey/print
            // indicator is grey whatever the printer state.
            bool chromaOk = AppConfig.MostraTastoStampa;
            bool stampanteAttiva = stampanteOk && !_stampanteGiu;
            // The checkbox alone, without a frame path, gives the yellow frame indicator. Each
            // tuple holds the icon key, the colour, the tag shown as the title when that indicator
            // is the first fault, and the tooltip. Credits are red at 0, green above 0 and grey
            // below 0.
            bool corniceOk = ChkCorniceAttiva?.IsChecked == true && !string.IsNullOrEmpty(_session?.PercorsoCornice);
            // Ordine di PRIORITÀ: fotocamera → ChromaKey/stampa → internet → crediti
            // → cornice → proiettore (stato, in fondo).
            var indicatori = new List<(string? Pittogramma, System.Windows.Media.Color Colore, string Tag, string Tip)>
            {
                (UiTokens.BarraCamera,     fonteOk ? ProntoVerde : ProntoRosso,                           UiTokens.BarraCameraNo,
                    fonteOk ? string.Format(Traduci(UiTokens.BarraCameraOk), CmbFotocamere.SelectedItem) : Traduci(UiTokens.BarraCameraNo)),
                (UiTokens.BarraChromaKey,  !chromaOk ? ProntoGrigio : stampanteAttiva ? ProntoVerde : ProntoGiallo,
                                                                                                          stampanteOk ? UiTokens.QrChromaKey : UiTokens.BarraChromaKeyNo,
                    !chromaOk ? Traduci(UiTokens.BarraChromaKeyOff) : !stampanteOk ? Traduci(UiTokens.BarraChromaKeyNo) : string.Format(Traduci(_stampanteGiu ? UiTokens.BarraStampanteGiu : UiTokens.BarraChromaKeyOk), nomeStampante)),
                (UiTokens.BarraStampante,  _internet.IsOnline ? ProntoVerde : ProntoRosso,                UiTokens.BarraInternetGiu,
                    Traduci(_internet.IsOnline ? UiTokens.BarraInternetOk : UiTokens.BarraInternetGiu)),
                (UiTokens.BarraQr,      _creditiTotali == 0 ? ProntoRosso : _creditiTotali > 0 ? ProntoVerde : ProntoGrigio, UiTokens.BarraCreditiOff,
                    _creditiTotali > 0 ? string.Format(Traduci(UiTokens.BarraCreditiOk), _creditiTotali) : Traduci(UiTokens.BarraCreditiOff)),
                (UiTokens.BarraCornice,    corniceOk ? ProntoVerde : (ChkCorniceAttiva?.IsChecked == true) ? ProntoGiallo : ProntoGrigio, UiTokens.BarraCorniceOff,
                    Traduci(corniceOk ? UiTokens.BarraCorniceOk : UiTokens.BarraCorniceOff)),
                (UiTokens.BarraProiettore, ProiezioneAttiva ? ProntoVerde : ProntoGrigio,                 "",
                    Traduci(ProiezioneAttiva ? UiTokens.BarraProiettoreOk : UiTokens.BarraProiettoreOff)),
            };

            // The signature joins each indicator's colour and tooltip. An unchanged signature
            // stops here, so most timer ticks cost only this comparison and never rebuild the
            // panel.
            string firma = string.Join(UiTokens.Sep, indicatori.Select(i => $"{i.Colore}{i.Tip}"));
            if (firma == _prontoFirma) return;
            _prontoFirma = firma;

            // The panel is rebuilt from scratch, one Border per indicator, in the same priority
            // order as the list.
            PnlProntoEvento.Children.Clear();
            foreach (var (pittogramma, colore, tag, tip) in indicatori)
            {
                var bordo = new Border
                {
                    Background = Brushes.Transparent,
                    Padding = new Thickness(7, 6, 7, 6),
                    ToolTip = tip,
                    Child = new Control
                    {
                        Style = (Style)FindResource(UiTokens.StileIcona),
                        Tag = FindResource(pittogramma),
                        Width = 22, Height = 22,
                        Foreground = new SolidColorBrush(colore),
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                // The tooltip opens after 150 ms instead of the default delay.
                ToolTipService.SetInitialShowDelay(bordo, 150);
                PnlProntoEvento.Children.Add(bordo);
            }

            // Testo e tinta del segnale di pronto: il primo indicatore rosso secondo la
            // priorità, altrimenti il primo giallo; se non ce ne sono, tutto pronto.
            var guasto = indicatori.Where(i => i.Colore == ProntoRosso)
                .Concat(indicatori.Where(i => i.Colore == ProntoGiallo))
                .FirstOrDefault();
            // With no red or yellow indicator, FirstOrDefault returns the default tuple, whose
            // null icon marks the all-ready state. This relies on every listed icon key being
            // non-null. Example: a red camera and a yellow frame pick the camera, because red
            // entries come first.
            bool tuttoOk = guasto.Pittogramma is null;
            Color tinta = tuttoOk ? ProntoVerde : guasto.Colore;
            // The title is the failing indicator's tag, translated and uppercased. The projector's
            // empty tag is never used because that indicator is only green or grey.
            TxtProntoTitolo.Text = (tuttoOk ? Traduci(UiTokens.ProntoTitolo) : Traduci(guasto.Tag)).ToUpperInvariant();
            TxtProntoSegno.Text = tuttoOk ? UiTokens.SegnoOk : UiTokens.SegnoErrore;
            // Il giallo è troppo chiaro per fare da sfondo (lettere invisibili) → cerchio
            // VUOTO col bordo giallo; verde/rosso restano pieni.
            bool vuoto = !tuttoOk && tinta == ProntoGiallo;
            // A yellow fault gets a transparent fill with a 2-pixel yellow ring and yellow text.
            // Red and green get a filled circle with dark text and no border.
            BrdProntoSegno.Background = vuoto ? Brushes.Transparent : new SolidColorBrush(tinta);
            BrdProntoSegno.BorderBrush = new SolidColorBrush(tinta);
            BrdProntoSegno.BorderThickness = new Thickness(vuoto ? 2 : 0);
            TxtProntoSegno.Foreground = vuoto ? new SolidColorBrush(tinta) : new SolidColorBrush(Color.FromRgb(20, 17, 24));
            // The outer bar uses the same tint passed through ConOpacita at 0.45 for the border
            // and 0.13 for the background.
            BrdPronto.BorderBrush = new SolidColorBrush(ConOpacita(tinta, 0.45));
            BrdPronto.Background = new SolidColorBrush(ConOpacita(tinta, 0.13));
            TxtProntoTitolo.Foreground = new SolidColorBrush(tinta);
        }

        /// <summary>
        /// Riscrive le frasi di supporto e i costi dei tasti fotocamera nella lingua corrente.
        /// </summary>
        private void AggiornaPrompterAiKaraoke()
        {
            // Only the first text block is null-checked, so all these controls are treated as
            // created together.
            if (TxtBtnAvviaAISub is null) return;
            TxtBtnAvviaAISub.Text = Traduci(UiTokens.BtnAvviaAISub);
            TxtBtnAvviaTradSub.Text = Traduci(UiTokens.BtnAvviaTradSub);
            TxtBtnAvviaSfondoSub.Text = Traduci(UiTokens.BtnAvviaSfondoSub);
            // Costi dei bottoni Fotocamera: con il pack video visibile il Prompter AI mostra
            // effetto AI e video insieme; il tasto Trad è gratis.
            TxtBtnAvviaAICosto.Text = PackVideoVisibile ? string.Format(Traduci(UiTokens.BtnAvviaAICredits), CreditiCostoEffettoAi, CreditiCostoVideo)
                                                        : CostoCrediti(CreditiCostoEffettoAi);
            // The Trad button always passes 0, so it always shows the free label.
            TxtBtnAvviaTradCosto.Text = CostoCrediti(0);
            TxtBtnAvviaSfondoCosto.Text = CostoCrediti(CreditiCostoSfondo);
        }

        /// <summary>Costo AI in crediti per i bottoni Fotocamera: gratis, un credito o N crediti.</summary>
        private string CostoCrediti(int n)
        {
            // Zero or negative costs show the free label, 1 uses the singular text, and for
            // example 3 formats the plural text with 3.
            if (n <= 0) return Traduci(UiTokens.AvviaAiEfxFree);
            return n == 1 ? Traduci(UiTokens.AvviaAiCostoUno) : string.Format(Traduci(UiTokens.AvviaAiCosto), n);
        }

        /// <summary>
        /// Restores the saved shot rotation and live-frame flag. Any read or parse error is only
        /// logged, so startup continues with the current values.
        /// </summary>
        private void CaricaImpostazioniTastiera()
        {
            try
            {
                if (File.Exists(LastRotazioneFile) &&
                    int.TryParse(File.ReadAllText(LastRotazioneFile).Trim(), out int rot))
                {
                    // The value is normalised into 0..359, so -90 becomes 270 and 450 becomes 90.
                    // Values that are not a multiple of 90, such as 45, are ignored.
                    rot = ((rot % 360) + 360) % 360;
                    if (rot == 0 || rot == 90 || rot == 180 || rot == 270)
                        _session.RotazioneScattoGradi = rot;
                }
                // Any trimmed content other than the MarcaOk token turns the live frame off.
                if (File.Exists(LastCorniceLiveFile))
                    _cornicLiveAttiva = File.ReadAllText(LastCorniceLiveFile).Trim() == UiTokens.MarcaOk;
            }
            catch (Exception ex) { AppLogger.Silent(UiTokens.CaricaImpostazioniTastiera, ex); }
        }

        private void MostraEsposizioneSeCanon(bool canonSimulato)
        {
            // Il pannello appare anche con i dati simulati, non solo con una Canon reale collegata.
            bool mostraCanon = canonSimulato || _session.UsaCanonComeFonte;
            // The exposure popup may stay open only while the Canon panel is shown and the shot
            // page is visible.
            bool inSchermoScatto = PageScatto != null && PageScatto.Visibility == Visibility.Visible;
            PnlSdkScatto.Visibility = mostraCanon ? Visibility.Visible : Visibility.Collapsed;
            // When the panel is shown only for simulated data, the brand label falls back to the
            // generic SDK token.
            string marca = _session.UsaCanonComeFonte ? UiTokens.MarcaCanon : UiTokens.FallbackSdk;
            TxtSdkMarca.Text = marca;
            TxtSdkTitolo.Text = string.Format(Traduci(UiTokens.SdkTitolo), marca.ToUpperInvariant());
            // Otherwise the popup keeps whatever visibility it already had.
            if (BdrEsposizione != null && (!mostraCanon || !inSchermoScatto))
                BdrEsposizione.Visibility = Visibility.Collapsed;
            // Le righe di dettaglio (post-scatto + colore) restano nascoste quando il pannello è mostrato.
            Visibility canonVis = mostraCanon ? Visibility.Collapsed : Visibility.Visible;
            if (PnlEspoPostScatto != null) PnlEspoPostScatto.Visibility = canonVis;
            if (PnlColoreScatto != null) PnlColoreScatto.Visibility = canonVis;
            AggiornaVisibilitaPanoramica();
            if (BtnBestShot != null)
                BtnBestShot.Visibility = Visibility.Visible;
            // The Sony-only rows are hidden just for a Canon source. With no SDK source they stay
            // visible.
            Visibility sonyVis = _session.UsaCanonComeFonte ? Visibility.Collapsed : Visibility.Visible;
            if (PnlModeRow != null) PnlModeRow.Visibility = sonyVis;
            if (PnlSizeRow != null) PnlSizeRow.Visibility = sonyVis;
            if (BtnWbAuto != null) BtnWbAuto.Visibility = sonyVis;
        }

        private void AggiornaVisibilitaPanoramica()
        {
            // More than one hole in the frame is treated as a panorama layout.
            bool isPanorama = _session.Holes.Count > 1;
            bool sonySdkOCanon = _session.UsaSonyComeFonte || _session.UsaCanonComeFonte;
            // The exposure panel refresh gets true for a panorama or for either SDK source.
            RefreshPannelloEsposizione(isPanorama || sonySdkOCanon);

            if (PnlCorniceTglScatto != null)
                PnlCorniceTglScatto.Visibility = isPanorama ? Visibility.Collapsed : Visibility.Visible;

            AggiornaBottonePannelloCornice();

            // In a panorama on the visible shot page, the overlay is closed. The video rectangle
            // is then recomputed, and because the overlay is no longer visible it stretches over
            // the whole area.
            if (isPanorama && CorniceOverlay != null
                && PageScatto != null && PageScatto.Visibility == Visibility.Visible)
            {
                CorniceOverlay.Visibility = Visibility.Collapsed;
                CalcolaSchermoVideoRect();
            }
        }

        /// <summary>
        /// Closes any running process with one of the listed names. It first asks the main window
        /// to close, then kills the process if there is no main window or it has not exited within
        /// 2 s.
        /// </summary>
        private static void ChiudiAppFotocameraConcorrenti()
        {
            try
            {
                foreach (string nome in new[] { UiTokens.ProcessoFotocamera1, UiTokens.ProcessoFotocamera2, UiTokens.ProcessoFotocamera3, UiTokens.ProcessoFotocamera4 })
                {
                    foreach (Process processo in Process.GetProcessesByName(nome))
                    {
                        try
                        {
                            // CloseMainWindow returns false when the process has no main window,
                            // and then WaitForExit is skipped and Kill runs directly. A failed
                            // Kill is swallowed, and the line after it is still logged.
                            if (!processo.CloseMainWindow() || !processo.WaitForExit(2000))
                            {
                                try { processo.Kill(); }
                                catch { }
                            }
                            AppLogger.Info(UiTokens.OpProcessoChiuso + nome + UiTokens.OpProcessoChiusoFine);
                        }
                        catch (Exception ex) { AppLogger.Silent(UiTokens.OpErrChiusuraProcesso + nome, ex); }
                    }
                }
            }
            catch (Exception ex) { AppLogger.Silent(UiTokens.OpErrProcessi, ex); }
        }

        /// <summary>
        /// Polling and live view are stopped before disconnecting. Everything is in one try, so an
        /// exception in any step skips the remaining steps and is only logged.
        /// </summary>
        private void DisconnettiSonySdk()
        {
            if (_sonySdk == null) return;
            try
            {
                _sonySdk.StopPhotoPolling();
                _sonySdk.StopExposurePolling();
                _sonySdk.StopLiveView();
                _sonySdk.Disconnect();
            }
            catch (Exception ex) { AppLogger.Silent(UiTokens.OpErrDisconnessioneSony, ex); }
        }

        private void AggiornaFrameLiveSony(WriteableBitmap frame)
        {
            // Frames are ignored unless the shot page is visible and the Sony SDK is the source,
            // so _ultimoFrameLive is not updated otherwise.
            if (PageScatto.Visibility != Visibility.Visible) return;
            if (!_session.UsaSonyComeFonte) return;

            _ultimoFrameLive = frame;
            // Source is reassigned only for a different bitmap instance. Frames written into the
            // same WriteableBitmap do not reset it.
            if (SchermoVideo.Source != frame)
                SchermoVideo.Source = frame;
        }
        /// <summary>
        /// Each exposure field is null-checked on its own. The mode and size pills follow the codes
        /// reported by the camera.
        /// </summary>
        private void ExpoInfoCallback(Photobooth.Services.ExposureInfo ef)
        {
            if (TxtExpoIso != null) TxtExpoIso.Text = ef.FormatIso();
            if (TxtExpoShutter != null) TxtExpoShutter.Text = ef.FormatShutter();
            if (TxtExpoAperture != null) TxtExpoAperture.Text = ef.FormatAperture();
            if (TxtExpoEv != null) TxtExpoEv.Text = ef.FormatEvBias();
            AggiornaModePill(ef.Mode);
            AggiornaDimensionePill(ef.ImageSizeCode);
        }
        private void WbInfoCallback(Photobooth.Services.SonySdkService.WhiteBalanceInfo wb)
        {
            if (TxtExpoWb != null) TxtExpoWb.Text = wb.FormatMode();
            if (BtnWbAuto != null)
            {
                bool attivo = wb.WbMode == 0; // WBMode_Auto
                AggiornaToggle(BtnWbAuto, attivo);
            }
        }
        /// <summary>
        /// A new Sony image becomes a thumbnail only while the shot page is visible and no capture
        /// is in progress.
        /// </summary>
        private void lastImageReady(string ei)
{
    AppLogger.Info(UiTokens.OpEventoArrivato + ei);
    if (_session.UsaSonyComeFonte)
    {
        var pageScatto = PageScatto;
        if (pageScatto != null && pageScatto.Visibility == Visibility.Visible && !_session.IsCapturing)
            AggiungiScattoFisicoSony(ei);
    }
}
        /// <summary>
        /// The file wait and thumbnail decoding run on a worker task, and the UI elements are built
        /// through the Dispatcher. The method returns at once, before the thumbnail exists.
        /// </summary>
        private void AggiungiScattoFisicoSony(string percorso, bool evidenzia = false)
        {
            if (StripScattiFisiciSony == null || PnlScattiFisiciSony == null) return;
            _ = Task.Run(() =>
            {
                // Attende che la fotocamera abbia scritto il file.
                for (int attesa = 0; attesa < 3000; attesa += 100)
                {
                    // The loop polls every 100 ms for at most 30 tries, about 3 s. It stops as
                    // soon as the file exists with a non-zero length.
                    if (File.Exists(percorso) && new FileInfo(percorso).Length > 0)
                        break;
                    Thread.Sleep(100);
                }

                // A file still missing after the wait is dropped silently. A file that exists but
                // is still empty goes on to decoding.
                if (!File.Exists(percorso)) return;
                int rotazione = LeggiRotazioneExif(percorso);
                var miniatura = new BitmapImage();
                miniatura.BeginInit();
                // OnLoad reads the whole file at EndInit, so the file is not kept open. Freeze
                // lets this worker-thread bitmap be used on the UI thread.
                miniatura.CacheOption = BitmapCacheOption.OnLoad;
                // Decoding at 88 pixels high matches the 88-pixel thumbnail border and keeps
                // memory small.
                miniatura.DecodePixelHeight = 88;
                miniatura.UriSource = new Uri(Path.GetFullPath(percorso));
                miniatura.EndInit();
                miniatura.Freeze();

                // Invoke blocks the worker until the button has been added to the strip.
                Dispatcher.Invoke(() =>
                {
                    var immagine = new Image
                    {
                        Source = miniatura,
                        Stretch = Stretch.UniformToFill,
                        RenderTransformOrigin = new Point(0.5, 0.5)
                    };
                    // The rotation turns around the image centre because of the 0.5/0.5 origin.
                    // Orientation 0 leaves the image untransformed.
                    if (rotazione != 0) immagine.RenderTransform = new RotateTransform(rotazione);

                    // The tuple in Tag (white brush, thickness 2) is the unselected look that
                    // AggiornaSelezioneScattiSony restores.
                    var bordo = new Border
                    {
                        Width = 64,
                        Height = 88,
                        CornerRadius = new CornerRadius(8),
                        Background = Brushes.White,
                        BorderBrush = Brushes.White,
                        BorderThickness = new Thickness(2),
                        Tag = ((Brush)Brushes.White, 2d),
                        SnapsToDevicePixels = true,
                        ClipToBounds = true,
                        Child = immagine
                    };

                    // The file path in Tag identifies the thumbnail for clicks and for selection
                    // matching.
                    var pulsante = new Button
                    {
                        Content = bordo,
                        Tag = percorso,
                        Cursor = Cursors.Hand,
                        ToolTip = UiTokens.OpScattoSonyTip,
                        Background = Brushes.Transparent,
                        BorderThickness = new Thickness(0),
                        Padding = new Thickness(0)
                    };
                    // Every thumbnail except the first gets a 6-pixel left gap.
                    if (StripScattiFisiciSony.Children.Count > 0)
                        pulsante.Margin = new Thickness(6, 0, 0, 0);

                    if (evidenzia)
                        pulsante.Style = (Style)FindResource(UiTokens.StileScattoNuovo);

                    // A click stores the chosen path and highlights it. Adding a shot only
                    // highlights it; only a click sets _scattoFisicoSonyPath.
                    pulsante.Click += (_, _) =>
                    {
                        if (pulsante.Tag is not string percorsoScelto) return;
                        _scattoFisicoSonyPath = percorsoScelto;
                        AggiornaSelezioneScattiSony(percorsoScelto);
                    };

                    StripScattiFisiciSony.Children.Add(pulsante);
                    PnlScattiFisiciSony.Visibility = Visibility.Visible;
                    // The newest shot is highlighted immediately, and every other thumbnail
                    // returns to its stored border.
                    AggiornaSelezioneScattiSony(percorso);
                });
            });
        }

        /// <summary>Rotazione in gradi letta dall'orientamento EXIF della foto (0 se assente o illeggibile).</summary>
        private static int LeggiRotazioneExif(string percorso)
        {
            // Any failure while opening or reading metadata falls through to 0.
            try
            {
                using FileStream flusso = File.OpenRead(percorso);
                // DelayCreation reads the metadata without decoding the pixels, and the using
                // statement closes the stream.
                if (BitmapFrame.Create(flusso, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Metadata is BitmapMetadata meta
                    && meta.ContainsQuery(UiTokens.QueryOrientamentoExif))
                {
                    ushort orientamento = Convert.ToUInt16(meta.GetQuery(UiTokens.QueryOrientamentoExif));
                    // EXIF orientations 6, 3 and 8 map to 90, 180 and 270 degrees. Every other
                    // value, including the mirrored ones, gives 0.
                    return orientamento switch
                    {
                        6 => 90,
                        3 => 180,
                        8 => 270,
                        _ => 0
                    };
                }
            }
            catch
            {
            }
            return 0;
        }
        /// <summary>
        /// A null path deselects every thumbnail. Paths are compared case-insensitively.
        /// </summary>
        private void AggiornaSelezioneScattiSony(string? percorso)
        {
            if (StripScattiFisiciSony == null) return;
            foreach (object child in StripScattiFisiciSony.Children)
            {
                if (child is not Button pulsante || pulsante.Tag is not string p) continue;
                // Il Content delle miniature è un Border diretto oppure un Grid
                // che contiene il Border come primo figlio.
                Border? bordo = pulsante.Content as Border
                    ?? (pulsante.Content as Grid)?.Children[0] as Border;
                // Children that lack a (Brush, double) tuple on their border are left untouched.
                if (bordo?.Tag is not ITuple info || info.Length != 2 || info[0] is not Brush colore || info[1] is not double spessore) continue;
                bool selezionato = percorso != null && string.Equals(p, percorso, StringComparison.OrdinalIgnoreCase);
                bordo.BorderBrush = selezionato ? (Brush)FindResource(UiTokens.ScattoScattaSel) : colore;
                // The selected thumbnail gets a 6-pixel border from the resource brush. The others
                // return to their stored brush and thickness.
                bordo.BorderThickness = new Thickness(selezionato ? 6 : spessore);
            }
        }
        /// <summary>
        /// Empties the strip, hides its panel, clears both stored paths, and then invalidates the
        /// unified strip.
        /// </summary>
        internal void PulisciScattiFisiciSony()
        {
            StripScattiFisiciSony?.Children.Clear();
            if (PnlScattiFisiciSony != null) PnlScattiFisiciSony.Visibility = Visibility.Collapsed;
            _scattoFisicoSonyPath = null;
            _stripCandidataPath = null;
            InvalidaStrisciaUnificata();
        }
        /// <summary>
        /// The message is logged as a warning and also shown in the error overlay with no second
        /// argument.
        /// </summary>
        private void ShowError(string em)
{
    AppLogger.Warn(UiTokens.OpCamereError + em);
    MostraOverlayErrore(em, null);
}
        /// <summary>
        /// Codes 1 to 4 light M, P, A and S, the same codes the mode buttons send. Any other value
        /// leaves every pill off.
        /// </summary>
        private void AggiornaModePill(int eo)
        {
            AggiornaToggle(BtnModeM, eo == 1);
            AggiornaToggle(BtnModeP, eo == 2);
            AggiornaToggle(BtnModeA, eo == 3);
            AggiornaToggle(BtnModeS, eo == 4);
        }
        /// <summary>
        /// Codes 1 to 3 light L, M and S. Any other code clears all three.
        /// </summary>
        private void AggiornaDimensionePill(int eo)
        {
            AggiornaToggle(BtnSizeL, eo == 1);
            AggiornaToggle(BtnSizeM, eo == 2);
            AggiornaToggle(BtnSizeS, eo == 3);
        }
        /// <summary>
        /// Active buttons get fixed colours. Inactive ones take brushes from resources through
        /// FindResource, which throws if a key is missing.
        /// </summary>
        private static void AggiornaToggle(Button? button, bool active)
        {
            if (button == null) return;
            button.Foreground = active
                ? new SolidColorBrush(Color.FromRgb(CorniciRecentiMax, 42, 28))
                : (Brush)button.FindResource(UiTokens.ToggleSessVicino);
            button.Background = active
                ? new SolidColorBrush(Color.FromRgb(63, 208, 143))
                : (Brush)button.FindResource(UiTokens.ToggleVicoRight);
            button.BorderBrush = active
                ? new SolidColorBrush(Color.FromRgb(63, 208, 143))
                : (Brush)button.FindResource(UiTokens.ToggleVicoLeft);
        }
        /// <summary>
        /// The mirror toggle is resynced with the setting each time the popup is opened or closed.
        /// </summary>
        private void BtnEsposizione_Click(object sender, RoutedEventArgs e)
        {
            if (BdrEsposizione == null) return;
            AggiornaToggle(BtnSpecchio, AppConfig.MirrorLive);
            BdrEsposizione.Visibility = BdrEsposizione.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// The click does not update the pills itself. They change only through AggiornaModePill
        /// when exposure data comes back, and nothing happens without an SDK.
        /// </summary>
        private void BtnModeM_Click(object sender, RoutedEventArgs e)
        {
            _sonySdk?.SetMode(1);
        }
        private void BtnModeP_Click(object sender, RoutedEventArgs e)
        {
            _sonySdk?.SetMode(2);
        }
        private void BtnModeA_Click(object sender, RoutedEventArgs e)
        {
            _sonySdk?.SetMode(3);
        }
        private void BtnModeS_Click(object sender, RoutedEventArgs e)
        {
            _sonySdk?.SetMode(4);
        }
        /// <summary>
        /// As with the mode buttons, the size pills follow the size code reported in
        /// ExpoInfoCallback, not this click.
        /// </summary>
        private void BtnSizeL_Click(object sender, RoutedEventArgs e)
        {
            _sonySdk?.SetImageSize(SonySdkService.ImageSize.L);
        }
        private void BtnSizeM_Click(object sender, RoutedEventArgs e)
        {
            _sonySdk?.SetImageSize(SonySdkService.ImageSize.M);
        }
        private void BtnSizeS_Click(object sender, RoutedEventArgs e)
        {
            _sonySdk?.SetImageSize(SonySdkService.ImageSize.S);
        }
        private void BtnRuotaScatto_Click(object sender, RoutedEventArgs e)
        {
            // The rotation cycles 0→90→180→270→0. The value is sent to the SDK and saved for
            // CaricaImpostazioniTastiera, and a failed save is only logged.
            int nuovo = (_session.RotazioneScattoGradi + 90) % 360;
            _session.RotazioneScattoGradi = nuovo;
            if (_sonySdk != null) _sonySdk.RotationDegrees = nuovo;
            try { File.WriteAllText(LastRotazioneFile, nuovo.ToString()); }
            catch (Exception ex) { AppLogger.Silent(UiTokens.OpSavRotazione, ex); }
        }
        private void BtnSpecchio_Click(object sender, RoutedEventArgs e)
        {
            // The setting is flipped before ApplicaMirror runs, so the mirror uses the new value.
            AppConfig.MirrorLive = !AppConfig.MirrorLive;
            ApplicaMirror();
            if (BtnSpecchio != null) AggiornaToggle(BtnSpecchio, AppConfig.MirrorLive);
        }
        private void BtnCorniceTglScatto_Click(object sender, RoutedEventArgs e)
        {
            if (CorniceOverlay == null) return;
            // Toggles the live frame overlay, saves the choice, and recomputes the video
            // rectangle.
            bool apri = CorniceOverlay.Visibility != Visibility.Visible;
            CorniceOverlay.Visibility = apri ? Visibility.Visible : Visibility.Collapsed;
            _cornicLiveAttiva = apri;
            try { File.WriteAllText(LastCorniceLiveFile, apri ? UiTokens.MarcaOk : UiTokens.MarcaOff); }
            catch (Exception ex) { AppLogger.Silent(UiTokens.OpSavCornice, ex); }
            CalcolaSchermoVideoRect();
            // The live-view crop matches the first hole's aspect; for example a 600×400 hole gives
            // 1.5.
            if (_sonySdk != null && _session.Holes.Count > 0)
                _sonySdk.LiveViewCropAspect = (double)_session.Holes[0].Width / _session.Holes[0].Height;
            AggiornaBottonePannelloCornice();
        }
        /// <summary>
        /// The button colours follow _cornicLiveAttiva rather than the overlay's current
        /// visibility.
        /// </summary>
        private void AggiornaBottonePannelloCornice()
        {
            if (BtnCorniceTglScatto == null) return;
            bool on = _cornicLiveAttiva;
            BtnCorniceTglScatto.Background = new SolidColorBrush(
                on ? Color.FromArgb(0x52, 0xA7, 0x7B, GracePeriodOre) : Color.FromArgb(0x0D, 0xFF, 0xFF, 0xFF));
            BtnCorniceTglScatto.BorderBrush = new SolidColorBrush(
                on ? Color.FromArgb(0x8C, 0xA7, 0x7B, GracePeriodOre) : Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF));
            IcoCorniceTglScatto.Foreground = new SolidColorBrush(
                on ? Color.FromRgb(0xE4, 0xD8, 0xFA) : Color.FromRgb(0xC9, 0xB3, 0xF7));
        }
        private void CalcolaSchermoVideoRect()
        {
            if (RootGrid is null || SchermoVideo is null || SchermoVideoHost is null) return;
            double cw = RootGrid.ActualWidth, ch = RootGrid.ActualHeight;
            // The overlay layout needs a visible frame image, at least one hole, positive frame
            // and window sizes, and no strip mode.
            bool overlayOn = CorniceOverlay is { Visibility: Visibility.Visible, Source: not null }
                && _session.Holes.Count > 0 && _session.DimCornice.Width > 0
                && _session.DimCornice.Height > 0 && cw > 0 && ch > 0;
            // In modalità striscia mostro il frame intero, non ristretto al foro della cornice.
            if (overlayOn && _session.IsStripMode) overlayOn = false;
            // Without the overlay, the host fills the window and the video is letterboxed with
            // Uniform.
            if (!overlayOn)
            {
                SchermoVideoHost.HorizontalAlignment = HorizontalAlignment.Stretch;
                SchermoVideoHost.VerticalAlignment = VerticalAlignment.Stretch;
                SchermoVideoHost.Margin = new Thickness(0);
                SchermoVideoHost.Width = double.NaN;
                SchermoVideoHost.Height = double.NaN;
                SchermoVideo.Stretch = Stretch.Uniform;
                return;
            }
            // Cornice adattata allo schermo mantenendo le proporzioni; il video occupa
            // esattamente il rettangolo del primo foro.
            double envW = _session.DimCornice.Width;
            double envH = _session.DimCornice.Height;
            double envAR = envW / envH;
            double rootAR = cw / ch;
            double scrW, scrH, offX, offY;
            // The frame is fitted to the window and centred on its shorter side. Example: a
            // 1800×1200 frame (1.5) in 1920×1080 (1.78) gives scrH 1080, scrW 1620 and offX 150.
            if (envAR >= rootAR) { scrW = cw; scrH = cw / envAR; offX = 0; offY = (ch - scrH) / 2; }
            else { scrH = ch; scrW = ch * envAR; offY = 0; offX = (cw - scrW) / 2; }
            var hole = _session.Holes[0];
            // Continuing the example, pixelRatio is 0.9. A hole at 100,100 of 800×600 maps to left
            // 240, top 90, 720×540.
            double pixelRatio = scrW / envW;
            double holeLeft = offX + hole.X * pixelRatio;
            double holeTop = offY + hole.Y * pixelRatio;
            double holeW = hole.Width * pixelRatio;
            double holeH = hole.Height * pixelRatio;
            SchermoVideoHost.HorizontalAlignment = HorizontalAlignment.Left;
            SchermoVideoHost.VerticalAlignment = VerticalAlignment.Top;
            SchermoVideoHost.Margin = new Thickness(holeLeft, holeTop, 0, 0);
            SchermoVideoHost.Width = holeW;
            SchermoVideoHost.Height = holeH;
            // UniformToFill fills the hole completely and crops whatever overflows.
            SchermoVideo.Stretch = Stretch.UniformToFill;
        }
    }
}
