/*
 * Runs a photo capture after an animated on-screen countdown, and a burst capture that keeps the
 * best-scoring frames. ScattaAsync counts down, flashes the screen when a webcam is the source,
 * and then branches. A first strip pass hands a candidate path to the strip flow. Otherwise it
 * grabs a frame, crops it to the target hole's aspect ratio, filters it, stores it in the
 * session's pose list and saves it as a JPEG original. It then sends it to a party, shows a
 * portrait preview or shows the result. AvviaBestShot shares the _session.IsCapturing flag and the
 * shot counters with this path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Photobooth.Services;

namespace Photobooth
{
    public partial class MainWindow : Window
    {
        // ════════ SCATTO CON COUNTDOWN ════════
        private async Task ScattaAsync(int secondiCountdown)
        {
            TxtStatoPosaLive.Visibility = Visibility.Collapsed;
            if (_session.ModoAttuale != SessionState.Modalita.Tabletop)
                _internet.ControllaOra();

            // Countdown: numeri animati, all'ultimo secondo la freccia "guarda qui"
            for (int secondo = secondiCountdown; secondo > 0; secondo--)
            {
                // The last second shows the animated arrow for 1200 ms instead of a number. With a
                // countdown of 3 you see "3" and "2" for 1000 ms each, then the arrow, for 3200 ms
                // in all. With 0 the loop does not run at all.
                if (secondo == 1)
                {
                    GridCountdown.Visibility = Visibility.Collapsed;
                    GuardaQuiOverlay.Visibility = Visibility.Visible;
                    // With AutoReverse each iteration goes up and back in 900 ms, and three
                    // iterations run for 2700 ms, longer than the 1200 ms wait below.
                    var freccia = new DoubleAnimation
                    {
                        From = 30,
                        To = -60,
                        Duration = TimeSpan.FromMilliseconds(450),
                        AutoReverse = true,
                        RepeatBehavior = new RepeatBehavior(3),
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                    };
                    FrecciaTransform.BeginAnimation(TranslateTransform.YProperty, freccia);
                    await Task.Delay(1200);
                }
                else
                {
                    TxtCountdown.Text = secondo.ToString();
                    GridCountdown.Visibility = Visibility.Visible;
                    // Each number zooms in from 1.4x to normal size while the pulse grows to 1.06x
                    // and returns over 360 ms. Starting a new animation on the same property
                    // replaces the previous second's one.
                    CountdownNumZoom.BeginAnimation(ScaleTransform.ScaleXProperty,
                        new DoubleAnimation(1.4, 1, TimeSpan.FromMilliseconds(350)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                    CountdownNumZoom.BeginAnimation(ScaleTransform.ScaleYProperty,
                        new DoubleAnimation(1.4, 1, TimeSpan.FromMilliseconds(350)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                    CountdownPulse.BeginAnimation(ScaleTransform.ScaleXProperty,
                        new DoubleAnimation(1, 1.06, TimeSpan.FromMilliseconds(180)) { AutoReverse = true, EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut } });
                    CountdownPulse.BeginAnimation(ScaleTransform.ScaleYProperty,
                        new DoubleAnimation(1, 1.06, TimeSpan.FromMilliseconds(180)) { AutoReverse = true, EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut } });
                    await Task.Delay(1000);
                }
            }

            GridCountdown.Visibility = Visibility.Collapsed;
            GuardaQuiOverlay.Visibility = Visibility.Collapsed;

            // A non-null physical shot path means the capture comes from a candidate already
            // taken. The best-shot marker is only kept in that case.
            bool fonteFotocamera = _session.UsaSonyComeFonte || _session.UsaCanonComeFonte;
            bool daCandidata = _scattoFisicoSonyPath != null;
            _sessioneDaCandidata = daCandidata;
            if (!daCandidata)
                _sessioneDaBestShot = false;

            // Flash a schermo solo con la webcam (le fotocamere hanno il proprio)
            bool flash = AppConfig.FlashScreenAbilitato && !daCandidata && !fonteFotocamera;
            if (flash)
            {
                FlashOverlay.Visibility = Visibility.Visible;
                await AnimaFlashAsync(secondiCountdown > 0);
            }

            // ── Modalita' strip: la posa passa dalla candidata ──
            if (_session.IsStripMode && !_stripRedoAttivo)
            {
                // This is a first strip pass, not a redo, so the photo goes through the candidate
                // flow and not the frame pipeline below. The capture flag is cleared before either
                // outcome.
                string? candidata = await ScattaFotoAsync();
                if (flash)
                {
                    await Task.Delay(80);
                    FlashOverlay.Visibility = Visibility.Collapsed;
                }
                _session.IsCapturing = false;
                if (candidata == null)
                {
                    TxtStatoPosaLive.Visibility = Visibility.Visible;
                    return;
                }
                _stripCandidataPath = candidata;
                // PosaEFoto is called when this is the last pose. For example, with NumPose 4 and
                // three mats already stored, 3 >= 3 is true. Otherwise the candidate is shown for
                // the user to review.
                if (_session.PoseMats.Count >= _session.NumPose - 1)
                    await PosaEFoto();
                else
                    MostraStripCandidata(candidata);
                return;
            }

            // The cover overlay is shown only for camera sources. In this method it is hidden only
            // on the empty-frame path.
            if (fonteFotocamera)
                OverlayCoperturaScatto.Visibility = Visibility.Visible;

            OpenCvSharp.Mat frame = await AcquisisciScattoAsync();
            if (flash)
            {
                await Task.Delay(80);
                FlashOverlay.Visibility = Visibility.Collapsed;
            }

            // On a null or empty frame the method clears the capture flag, removes the cover and
            // shows a translated error without touching the session.
            if (frame == null || frame.Empty())
            {
                _session.IsCapturing = false;
                OverlayCoperturaScatto.Visibility = Visibility.Collapsed;
                MostraErrore(Traduci(Testi.ErroreFrameVuoto()), null);
                return;
            }

            // The using block disposes the raw frame. The crop is cloned so that it outlives the
            // frame, and from then on the pose list owns it.
            using (frame)
            {
                // With no holes defined, the whole frame becomes the single hole and the frame
                // size becomes the frame dimensions.
                if (_session.Holes.Count == 0)
                {
                    _session.DimCornice = new OpenCvSharp.Size(frame.Width, frame.Height);
                    _session.Holes.Add(new OpenCvSharp.Rect(0, 0, frame.Width, frame.Height));
                }

                // In strip mode the hole follows the current pose index, clamped to the last hole.
                // With 3 holes and pose 5 this gives Holes[2]. Single-photo mode always uses hole
                // 0.
                int posa = _session.PosaCorrente;
                OpenCvSharp.Rect buco = _session.IsStripMode
                    ? _session.Holes[Math.Min(posa, _session.Holes.Count - 1)]
                    : _session.Holes[0];
                // The hole's width and height give the crop ratio. For example, a 600x400 hole
                // crops to 1.5.
                OpenCvSharp.Mat ritaglio = CameraService.CropToAspectRatio(frame, (double)buco.Width / buco.Height).Clone();
                ColorFilter.Applica(ritaglio);

                // ── Rifacimento di una posa della strip ──
                if (_session.IsStripMode && _stripRedoAttivo)
                {
                    string tsRedo = DateTime.Now.ToString(Testi.FormatoTimestamp());
                    try
                    {
                        string percorsoRedo = Path.Combine(EventStore.CartellaOriginali(_session.CartellaOut),
                            Testi.PrefissoOriginale() + tsRedo + Testi.EstensioneOriginale());
                        ritaglio.SaveImage(percorsoRedo, new OpenCvSharp.ImageEncodingParam(OpenCvSharp.ImwriteFlags.JpegQuality, 97));
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Silent(Testi.ErroreSalvataggioRedo(), ex);
                    }

                    // The old mat at the redo index is disposed before it is overwritten. An index
                    // outside the list makes the method dispose the new crop and log a warning
                    // instead.
                    if (_stripRedoPosa >= 0 && _stripRedoPosa < _session.PoseMats.Count)
                    {
                        _session.PoseMats[_stripRedoPosa].Dispose();
                        _session.PoseMats[_stripRedoPosa] = ritaglio;
                    }
                    else
                    {
                        ritaglio.Dispose();
                        AppLogger.Warn($"{Testi.AvvisoRedoPrima()}{_stripRedoPosa}{Testi.AvvisoRedoDopo()}");
                    }
                    await MostraRisultatoAsync(true);
                    return;
                }

                // The pose list never grows past the number of holes: the oldest mat is disposed
                // and dropped first. With a single hole, each shot replaces the previous one.
                if (_session.PoseMats.Count >= _session.Holes.Count)
                {
                    _session.PoseMats[0].Dispose();
                    _session.PoseMats.RemoveAt(0);
                }
                _session.PoseMats.Add(ritaglio);

                string timestamp = DateTime.Now.ToString(Testi.FormatoTimestamp());
                _session.PathOriginale = Path.GetFullPath(Path.Combine(EventStore.CartellaOriginali(_session.CartellaOut),
                    Testi.PrefissoOriginale() + timestamp + Testi.EstensioneOriginale()));
                ritaglio.SaveImage(_session.PathOriginale, new OpenCvSharp.ImageEncodingParam(OpenCvSharp.ImwriteFlags.JpegQuality, 97));

                // Best-shot sessions are counted in AvviaBestShot, so they are skipped here. The
                // session start time is set on the first photo. A failed counter file write is
                // ignored.
                if (!_sessioneDaBestShot)
                {
                    if (_fotoScattate == 0)
                        _sessioneInizio = DateTime.Now;
                    _fotoScattate++;
                    RegistraStatistica(Testi.StatisticaScatti(), Testi.StatisticaValore());
                    try { File.WriteAllText(FotoEventoFile, _fotoScattate.ToString()); } catch { }
                    EventStore.IncrementaScatto(_session.CartellaOut, CorniceDaRicordare, _session.SfondiPercorso);
                }

                // Sessione party: la foto va inviata prima di mostrare il risultato
                if (PartyIdNelModo && (PartyConnesso() || (_certLiveAttivo && (_certificato?.Pronto ?? false))))
                {
                    if (await InviaPartyAsync(timestamp))
                        await MostraRisultatoAsync(false);
                    return;
                }

                _partyIdSoloTs = null;
                // Portrait modes show their own preview after processing instead of the standard
                // result screen.
                if (_session.ModoAttuale == SessionState.Modalita.PortraitPrimary
                    || _session.ModoAttuale == SessionState.Modalita.PortraitRetro)
                {
                    await ElaboraScattoAsync(timestamp, null);
                    MostraAnteprimaRitratto();
                    return;
                }

                await ElaboraScattoAsync(timestamp, null);
                await MostraRisultatoAsync(false);
            }
        }

        // ════════ BEST SHOT: raffica e scelta dei 5 migliori ════════
        private async void AvviaBestShot()
        {
            // This guard stops a second burst, or a burst during a normal capture, from starting
            // while one is running.
            if (_session.IsCapturing)
                return;
            PreparaScatto();
            _session.IsCapturing = true;

            try
            {
                try
                {
                    PreparaBestShot();
                    MostraOverlayBestShot(true);

                    // The burst length sets the frame count at one frame every 130 ms, with a
                    // floor of 8. A 2000 ms duration gives 15 frames, and a 500 ms duration gives
                    // 3, which is raised to 8.
                    int scatti = Math.Max(8, AppConfig.BestShotDurataMs / 130);
                    var candidati = new List<(string Path, double Punteggio)>();
                    for (int n = 0; n < scatti; n++)
                    {
                        var candidata = await AcquisisciFrameScattoMiglioreAsync();
                        // Frames that come back without a path are dropped. If all are dropped,
                        // the error below is shown.
                        if (candidata.Item1 != null)
                            candidati.Add((candidata.Item1, candidata.Item2));
                        if (n < scatti - 1)
                            await Task.Delay(130);
                    }

                    if (candidati.Count == 0)
                    {
                        MostraErrore(Traduci(Testi.ErroreBestShot()), null);
                        return;
                    }

                    // In strip mode the shot counters are not updated here. Outside strip mode
                    // they are updated once per burst, not once per frame.
                    if (!_session.IsStripMode)
                    {
                        if (_fotoScattate == 0)
                            _sessioneInizio = DateTime.Now;
                        _fotoScattate++;
                        RegistraStatistica(Testi.StatisticaScatti(), Testi.StatisticaValore());
                        try { File.WriteAllText(FotoEventoFile, _fotoScattate.ToString()); } catch { }
                        EventStore.IncrementaScatto(_session.CartellaOut, CorniceDaRicordare, _session.SfondiPercorso);
                    }

                    _bestShotEvento++;
                    try { File.WriteAllText(BestShotEventoFile, _bestShotEvento.ToString()); } catch { }

                    // The candidates are sorted by descending score, so the first element holds
                    // the highest score used to mark the top shot.
                    var migliori = candidati.OrderByDescending(c => c.Punteggio).Take(5).ToList();
                    double punteggioMax = migliori[0].Punteggio;

                    // Gli scarti vengono cancellati dal disco
                    foreach (var c in candidati)
                    {
                        // Contains compares path and score by value, so any candidate outside the
                        // top five is deleted from disk, and a failed delete is ignored.
                        if (!migliori.Contains(c))
                        {
                            try { File.Delete(c.Path); } catch { }
                        }
                    }
                    // The kept shots are registered in capture order, not score order. Every shot
                    // equal to the maximum is flagged, so a tie can flag more than one.
                    foreach (var c in candidati)
                    {
                        if (migliori.Contains(c))
                            AggiungiScattoFisicoSony(c.Path, c.Punteggio >= punteggioMax);
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Error(Testi.LogErroreBestShot(), ex);
                    MostraErrore(Traduci(Testi.ErroreBestShot()), null);
                }
            }
            finally
            {
                // This runs on every exit, including the early return when there are no
                // candidates, so the overlay is hidden and the capture flag is released.
                MostraOverlayBestShot(false);
                if (_session.IsCapturing)
                    _session.IsCapturing = false;
            }
        }
    }
}
