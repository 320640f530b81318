/*
 * Runs one AI image transformation for the session's chosen prompt, then places the returned
 * picture into the frame and saves it. It first checks the prompt and the license. It then derives
 * an aspect label and a pixel size from the first frame hole, and picks the engine from the slot,
 * pro mode or a pending fallback. While AIProcessor works, a background loop moves the progress
 * bar up to 80 percent; that loop is cancelled and awaited before the result is read. Failures
 * become a translated message, and one error code can offer a fallback engine by calling this
 * method again. On success the image is validated, cropped, resized into the hole, saved and shown
 * as the preview.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using Photobooth.Services;

namespace Photobooth
{
    public partial class MainWindow
    {
        /// <summary>
        /// Runs one AI transformation for the chosen prompt slot and composes the result into the
        /// frame. Returns true only when a framed picture was saved and the preview set; every
        /// false path calls NascondiOverlayAI() before returning.
        /// </summary>
        private async Task<bool> EseguiTrasformaSlot(int indiceSlot, string nomeSlot)
        {
            // The prompt is looked up with _session.PromptScelto, not indiceSlot, and every
            // per-slot array below is indexed the same way.
            if (string.IsNullOrWhiteSpace(_session.Prompts[_session.PromptScelto]))
            {
                AppLogger.Warn($"[TRASF] Slot {_session.PromptScelto} senza prompt — passo avanti");
                MostraOverlayErrore(Traduci("Nessuna trasformazione per questo slot"), null);
                NascondiOverlayAI();
                return false;
            }

            // Overwrites the QR URL before the attempt so a value from an earlier result is not
            // kept.
            _session.UrlQR = apa.bgt.J();

            // These UI changes are queued with BeginInvoke and not awaited, so they may run after
            // the code below has already started.
            Dispatcher.BeginInvoke(new Func<Visibility>(() => WarningBtn.Visibility = Visibility.Hidden));

            // --- Mostra il pannello dell'elaborazione ---
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (TrasformaProgressData != null) TrasformaProgressData.Visibility = Visibility.Collapsed;
                if (LoadingPanel != null) LoadingPanel.Visibility = Visibility.Visible;
                if (AnnullaTrasformaBtn != null) AnnullaTrasformaBtn.Visibility = Visibility.Hidden;
                if (AbortAreaTitle != null)
                {
                    bool trial = AppConfig.IsTrialRuntime(_isTrial);
                    AbortAreaTitle.Text = trial ? "TEST - CAMERA RICHIAMATA" : "TRASFORMAZIONE IN CORSO";
                    AbortAreaTitle.Foreground = trial ? Brushes.White : new SolidColorBrush((Color)ColorConverter.ConvertFromString(Cfg("FotoBooth", "ColoreAccento", "#FF007ACC")));
                }
                AggiornaAspettoProMode(_proModeAttivo);
            }));
            AvviaAttesaAISuOriginale();

            // Any earlier run's token source is cancelled and disposed before being replaced. The
            // new one cancels itself after 90 seconds, which bounds the AI call and the progress
            // loop.
            _aiCts?.Cancel();
            _aiCts?.Dispose();
            _aiCts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            var tokenAI = _aiCts.Token;
            var processor = AIProcessor.Instance;

            // --- SCELTA ASPECT RATIO NANO BANANA ---
            // Si sceglie il formato supportato più vicino al rapporto del buco della cornice.
            string targetAR = apa.bgt.aAZ();
            // Picks the listed format whose ratio is closest to the hole's ratio. For example, a
            // 1200x1800 hole gives 0.667, so the 2/3 entry wins. OrderBy is stable, so a tie keeps
            // the earlier entry. With no usable hole, the aAZ() default stays.
            if (_session.Holes.Count > 0 && _session.Holes[0].Height > 0)
            {
                double rBuco = (double)_session.Holes[0].Width / _session.Holes[0].Height;
                var formati = new (string Nome, double Rapporto)[]
                {
                    (apa.bgt.agv(), 0.5625),
                    (apa.bgt.aAZ(), 2.0 / 3.0),
                    (apa.bgt.agW(), 0.75),
                    (apa.bgt.Cz(), 1.0),
                    (apa.bgt.cA(), 4.0 / 3.0),
                    (apa.bgt.aAz(), 1.5),
                    (apa.bgt.ca(), 16.0 / 9.0)
                };
                targetAR = formati.OrderBy(f => Math.Abs(f.Rapporto - rBuco)).First().Nome;
            }

            // This await is outside the try blocks, so if the token is already cancelled, the
            // OperationCanceledException reaches the caller. After ConfigureAwait(false) the
            // method may continue off the UI thread, which is why later UI work goes through
            // Dispatcher.
            string riferimentoB64 = await Task.Run(() => _session.FotoB64, tokenAI).ConfigureAwait(false);

            int slot = _session.PromptScelto;
            // A non-empty per-slot engine overrides the session model. Empty resolution and
            // quality preferences are passed on as null.
            string motore = !string.IsNullOrEmpty(_session.MotoriIA[slot]) ? _session.MotoriIA[slot] : _session.ModelloIA;
            string provAI = _session.ProviderIA[slot] ?? apa.bgt.J();
            string? risPref = string.IsNullOrEmpty(_session.RisoluzioneIA[slot]) ? null : _session.RisoluzioneIA[slot];
            string? qualPref = string.IsNullOrEmpty(_session.QualitaIA[slot]) ? null : _session.QualitaIA[slot];

            // --- Dimensione output dal rapporto dello slot (orizzontale o verticale) ---
            (int, int)? dimForzate = null;
            if (_session.Holes.Count > 0 && _session.Holes[0].Height > 0)
            {
                var hole = _session.Holes[0];
                // Clamp al range valido di Nano Banana (0.333..3.0, ammette verticale stile 9:16)
                double ratioReale = Math.Clamp((double)hole.Width / hole.Height, 1.0 / 3.0, 3.0);
                int larga = Math.Max(hole.Width, hole.Height);
                int tagliaLato = Math.Clamp(larga, risPref == apa.bgt.agw() ? 2048 : 1280, 3840);
                // Math.Round uses banker's rounding, so an exact .5 multiple of 16 goes to the
                // even multiple.
                int latoLungo = (int)Math.Round(tagliaLato / 16.0) * 16;
                if (ratioReale >= 1.0)
                    dimForzate = (latoLungo, Math.Max(256, (int)Math.Round(latoLungo / ratioReale / 16.0) * 16));
                else
                    dimForzate = (Math.Max(256, (int)Math.Round(latoLungo * ratioReale / 16.0) * 16), latoLungo);
            }
            else
            {
                // Fallback senza Holes: lato lungo costante.
                var parti = targetAR.Split(':');
                // Without holes, the target label is parsed as "w:h". If it does not parse into
                // two positive numbers, dimForzate stays null. For example, a 3:2 label gives 1.5,
                // so the size is 1792 x round(1194.67/16)*16 = 1792x1200.
                if (parti != null && parti.Length == 2 && double.TryParse(parti[0], out double aw) && double.TryParse(parti[1], out double ah) && aw > 0 && ah > 0)
                {
                    double ratioReale = Math.Clamp(aw / ah, 1.0 / 3.0, 3.0);
                    dimForzate = ratioReale >= 1.0
                        ? (1792, (int)Math.Round(1792.0 / ratioReale / 16.0) * 16)
                        : ((int)Math.Round(1792.0 * ratioReale / 16.0) * 16, 1792);
                }
            }

            // Pro mode forces its own engine and provider and is then switched off, so it affects
            // this run only.
            if (_proModeAttivo)
            {
                motore = apa.bgt.agX();
                provAI = apa.bgt.J();
                DisattivaProMode();
            }

            // A pending fallback engine overrides even pro mode. It is cleared before the call, so
            // only the retry that set it uses it.
            if (_motoreRipiego != null)
            {
                motore = _motoreRipiego;
                provAI = apa.bgt.J();
                _motoreRipiego = null;
            }

            // Licenza terminata: nessuna chiamata all'AI.
            if (string.IsNullOrWhiteSpace(AppConfig.LicenzaKey) && !_isTrial)
            {
                // With no license key outside trial, the license window opens synchronously on the
                // UI thread. Its callback starts a new transformation without awaiting it.
                Dispatcher.Invoke(() =>
                {
                    try
                    {
                        CenteringHelper.ApriFinestraGenerate_Config(nomeSlot,
                            $"{Traduci(app_name + " " + vU.D)}",
                            (gr) => _ = EseguiTrasformaSlot(indiceSlot, nomeSlot));
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("Prometeo: errore apertura dettaglio licenza in trasformazione", ex);
                    }
                });
                MostraOverlayErrore(Traduci(apa.bgt.agx()), null);
                NascondiOverlayAI();
                return false;
            }

            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            AppLogger.Info($"[TRASF] Richiesta modello {motore} slot {slot} / AR {targetAR} / reference {riferimentoB64.Length}");
            AggiornaAvanzamentoAI(SECONDI_MINIMI_PER_ANNULLA, apa.bgt.J(), Traduci(apa.bgt.vS()));

            string? risultato = null;
            // Linked to tokenAI, so the progress loop also stops on the 90-second timeout. It is
            // disposed in the finally block on every path.
            var progressCts = CancellationTokenSource.CreateLinkedTokenSource(tokenAI);
            try
            {
                // Timer/avanzamento attivo durante l'attesa della risposta AI.
                var progressSw = Stopwatch.StartNew();
                var stimaSec = StimaSecondiModello(motore);
                Task progressTask = Task.Run(async () =>
                {
                    while (!progressCts.Token.IsCancellationRequested)
                    {
                        // Example: with an estimate of 30 s, 15 s elapsed shows 40 percent. The
                        // cap of 80 leaves room for the 85 and 92 steps that follow.
                        double percentuale = Math.Min(80d, progressSw.Elapsed.TotalSeconds / stimaSec * 80d);
                        AggiornaAvanzamentoAI(percentuale, apa.bgt.J(), Traduci(apa.bgt.vS()));
                        // On cancellation, Task.Delay throws, which ends the loop; the exception
                        // is swallowed when progressTask is awaited below.
                        await Task.Delay(500, progressCts.Token);
                    }
                }, progressCts.Token);

                string etichettaSlot = NomeSlotAi(slot);
                string promptFinale = ApplicaNomeEventoAlPrompt(_session.Prompts[slot]);
                long msPrimaAI = sw.ElapsedMilliseconds;
                long msDopoAI = msPrimaAI;

                try
                {
                    // Exceptions from the call are logged and swallowed, so risultato stays null
                    // and is handled by the empty-result branch.
                    risultato = await processor.TrasformaImmagine(riferimentoB64, promptFinale, targetAR, motore, tokenAI, provAI, etichettaSlot, null, risPref, dimForzate, qualPref);
                    msDopoAI = sw.ElapsedMilliseconds;
                    string esito;
                    if (risultato != null)
                    {
                        // The log records either the whole result or, when it starts with the
                        // apa.bgt.e() prefix, only its length.
                        esito = !risultato.StartsWith(apa.bgt.e())
                            ? apa.bgt.agz() + risultato
                            : $"{apa.bgt.aHA()}{risultato.Length}{apa.bgt.aHa()}";
                    }
                    else
                    {
                        esito = apa.bgt.aHB();
                    }
                    AppLogger.Info(apa.bgt.agZ() + esito);
                }
                catch (OperationCanceledException)
                {
                    AppLogger.Warn(apa.bgt.aHb());
                }
                catch (Exception ex)
                {
                    AppLogger.Error(apa.bgt.aHC(), ex);
                }

                // The progress loop is stopped and awaited first, so a late tick cannot overwrite
                // the 85 and 92 percent updates.
                await progressCts.CancelAsync().ConfigureAwait(false);
                try
                {
                    await progressTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }

                if (string.IsNullOrEmpty(risultato))
                {
                    RegistraTelemetriaAI(motore, NomeSlotAi(slot), false, (int)sw.ElapsedMilliseconds, AIProcessor.UltimoProviderEffettivo);
                    NascondiElaborazioneAI();

                    // The fallback offer requires this specific error code, no cancellation by the
                    // user, and an engine name without the aHD() marker. InvokeAsync wraps the
                    // Task<bool>, hence the double await. Choosing Yes retries through the method
                    // itself with _motoreRipiego set.
                    if (AIProcessor.UltimoErrorCode == apa.bgt.aHc() && !_aiAnnullatoDaUtente && !motore.Contains(apa.bgt.aHD(), StringComparison.OrdinalIgnoreCase))
                    {
                        bool usaRipiego = await await Dispatcher.InvokeAsync(new Func<Task<bool>>(() =>
                            Task.FromResult(MessageBox.Show(this, Traduci(apa.bgt.aHj()), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)));
                        if (usaRipiego)
                        {
                            AppLogger.Info(apa.bgt.aHd());
                            _motoreRipiego = apa.bgt.aHE();
                            return await EseguiTrasformaSlot(indiceSlot, nomeSlot);
                        }
                        NascondiOverlayAI();
                        return false;
                    }

                    if (AIProcessor.UltimoErrorCode == apa.bgt.HI())
                    {
                        await Dispatcher.InvokeAsync(MostraCreditiEsauriti);
                        NascondiOverlayAI();
                        return false;
                    }

                    string? codice;
                    // Lost network takes precedence over the processor's last code. With no code
                    // at all, timeout cancellation (token cancelled but not by the user) gets its
                    // own code, and every other case gets the J() value.
                    if (!_aiPersaRete)
                    {
                        codice = AIProcessor.UltimoErrorCode;
                        if (codice == null)
                        {
                            codice = (_aiAnnullatoDaUtente || !(_aiCts?.IsCancellationRequested ?? false))
                                ? apa.bgt.J()
                                : apa.bgt.aHe();
                        }
                    }
                    else
                    {
                        codice = apa.bgt.aHF();
                    }

                    string messaggio;
                    // Any code not listed here falls through to the generic translated message.
                    if (codice == apa.bgt.aHe()) messaggio = Traduci(apa.bgt.aHI());
                    else if (codice == apa.bgt.aHF()) messaggio = Traduci(apa.bgt.aHi());
                    else if (codice == apa.bgt.aHf()) messaggio = Traduci(apa.bgt.aHJ());
                    else if (codice == apa.bgt.aHg()) messaggio = Traduci(apa.bgt.aFr());
                    else if (codice == apa.bgt.aHH()) messaggio = Traduci(apa.bgt.agx());
                    else if (codice == apa.bgt.aHh()) messaggio = Traduci("Nessuna trasformazione per questo slot");
                    else if (codice == apa.bgt.aHc()) messaggio = Traduci(apa.bgt.aHj());
                    else messaggio = Traduci(apa.bgt.fa());

                    // When the user cancelled, nothing is shown and no statistic is recorded; only
                    // a log line is written.
                    if (_aiAnnullatoDaUtente)
                    {
                        AppLogger.Info(apa.bgt.aHK());
                    }
                    else
                    {
                        MostraOverlayErrore(messaggio, null);
                        // The statistic stores the error code itself, except that the J() value is
                        // replaced by the kc() label.
                        RegistraStatistica(apa.bgt.aHk(), codice == apa.bgt.J() ? apa.bgt.kc() : codice);
                    }
                    NascondiOverlayAI();
                    return false;
                }

                AggiornaAvanzamentoAI(85d, apa.bgt.vs(), Traduci(apa.bgt.aHL()));

                try
                {
                    byte[] bytes = await ScaricaRisultatoAIAsync(risultato, apa.bgt.aHl());
                    AggiornaAvanzamentoAI(92d, apa.bgt.vs(), Traduci(apa.bgt.aHL()));

                    using Mat immagineAI = Cv2.ImDecode(bytes, ImreadModes.Color);
                    // Decode failure, either side under 100 px, or a grayscale standard deviation
                    // under 3 all throw. That sends flat, nearly uniform images to the generic
                    // catch below. A plain gray picture has a deviation close to 0.
                    if (immagineAI == null || immagineAI.Empty())
                        throw new Exception(apa.bgt.aHM());
                    if (immagineAI.Width < 100 || immagineAI.Height < 100)
                        throw new Exception($"{apa.bgt.aHm()}{immagineAI.Width}{apa.bgt.aW()}{immagineAI.Height}{apa.bgt.aHN()}");

                    // Immagine uniforme (nera/grigia) = risultato non valido.
                    using Mat grigio = new Mat();
                    Cv2.CvtColor(immagineAI, grigio, ColorConversionCodes.BGR2GRAY);
                    Cv2.MeanStdDev(grigio, out Scalar media, out Scalar devStd);
                    if (devStd.Val0 < 3d)
                        throw new Exception($"{apa.bgt.aHn()}{devStd.Val0.ToString(apa.bgt.DI())}{apa.bgt.DY()}");
                    AppLogger.Info($"{apa.bgt.aHO()}{immagineAI.Width}{apa.bgt.aW()}{immagineAI.Height}{apa.bgt.aHo()}{devStd.Val0.ToString(apa.bgt.DI())}");

                    using Mat cornice = new Mat(_session.DimCornice, MatType.CV_8UC3, new Scalar(SECONDI_MINIMI_PER_ANNULLA, SECONDI_MINIMI_PER_ANNULLA, SECONDI_MINIMI_PER_ANNULLA));
                    if (_session.Holes.Count > 0)
                    {
                        var hole = _session.Holes[0];
                        // Cropping to the hole's ratio first means the Lanczos resize to hole.Size
                        // does not stretch the picture. The ROI Mat shares the canvas memory, so
                        // CopyTo writes straight into the hole area of cornice.
                        using (Mat ritagliata = CameraService.CropToAspectRatio(immagineAI, (double)hole.Width / hole.Height))
                        using (Mat ridimensionata = new Mat())
                        {
                            Cv2.Resize(ritagliata, ridimensionata, hole.Size, 0d, 0d, InterpolationFlags.Lanczos4);
                            using (Mat roi = new Mat(cornice, hole))
                            {
                                ridimensionata.CopyTo(roi);
                            }
                        }
                    }
                    else
                    {
                        // Without holes, the whole AI image is resized to the frame size
                        // regardless of its aspect ratio.
                        Cv2.Resize(immagineAI, cornice, _session.DimCornice, 0d, 0d, InterpolationFlags.Lanczos4);
                    }

                    // The overlay is applied only after the AI picture is in place on the canvas.
                    ApplicaCorniceOverlay(cornice, null);
                    // The file name combines the slot name and the current local time. The full
                    // path is kept in the session and is marked after saving.
                    _session.PathFinale = System.IO.Path.GetFullPath(System.IO.Path.Combine(_session.CartellaOut,
                        $"{apa.bgt.@as()}{nomeSlot}{apa.bgt.sM()}{DateTime.Now.ToString(apa.bgt.ar())}{apa.bgt.B()}"));
                    cornice.SaveImage(_session.PathFinale);
                    AiContentMark.MarcaFile(_session.PathFinale);
                    // Receives immagineAI while it is still alive; the using declaration disposes
                    // it only when this block exits.
                    PreparaVideoAi(immagineAI, nomeSlot, etichettaSlot, riferimentoB64);
                    // These fields record the new framed file as the base for later steps and
                    // switch the inset off.
                    _candidataUsata = true;
                    _pathFinaleBase = _session.PathFinale;
                    _insetEnabled = false;

                    // Falls back to a 1-based "Template n" when names are missing, the array is
                    // too short, or the entry is null.
                    string nomeUI = (_session.PromptNomi == null || slot >= _session.PromptNomi.Length)
                        ? $"Template {slot + 1}"
                        : _session.PromptNomi[slot] ?? $"Template {slot + 1}";

                    // The AI call time is msDopoAI - msPrimaAI; composition is everything measured
                    // after the AI call returned.
                    long msComposizione = sw.ElapsedMilliseconds - msDopoAI;
                    AppLogger.Info($"{apa.bgt.aHp()}{msDopoAI - msPrimaAI}{apa.bgt.aHQ()}{msComposizione}{apa.bgt.aHq()}{sw.ElapsedMilliseconds}{apa.bgt.aHR()}{AIProcessor.UltimoProviderEffettivo}{apa.bgt.DY()}");
                    RegistraDurataModello(motore, sw.ElapsedMilliseconds);
                    RegistraTelemetriaAI(motore, nomeUI, true, (int)sw.ElapsedMilliseconds, AIProcessor.UltimoProviderEffettivo);
                    RegistraStatistica(apa.bgt.Jw(), apa.bgt.J());

                    // Freezing allows a bitmap built off the UI thread to be used inside the
                    // Dispatcher callback.
                    BitmapSource dopo = BitmapSourceConverter.ToBitmapSource(immagineAI);
                    dopo.Freeze();

                    // The callback returns the preview task, which InvokeAsync hands back. Waiting
                    // at most 5 seconds keeps a slow preview from holding up the return, and the
                    // preview goes on running afterwards.
                    Task previewTask = await Dispatcher.InvokeAsync(new Func<Task>(() =>
                    {
                        try
                        {
                            FotoCaricataOlografica = dopo;
                            return AvviaRitornoAttesa(dopo, nomeUI);
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Warn($"[TRASF] Errore ridisegno Olografico: {ex.Message}");
                        }
                        return Task.CompletedTask;
                    }));
                    await Task.WhenAny(previewTask, Task.Delay(5000));

                    NascondiOverlayAI();
                    return true;
                }
                catch (OperationCanceledException)
                {
                    RegistraTelemetriaAI(motore, NomeSlotAi(slot), false, (int)sw.ElapsedMilliseconds, AIProcessor.UltimoProviderEffettivo);
                    AppLogger.Warn(apa.bgt.aHr());
                    NascondiElaborazioneAI();
                    MostraOverlayErrore(Traduci(apa.bgt.aHS()), null);
                    NascondiOverlayAI();
                    return false;
                }
                catch (Exception ex)
                {
                    RegistraTelemetriaAI(motore, NomeSlotAi(slot), false, (int)sw.ElapsedMilliseconds, AIProcessor.UltimoProviderEffettivo);
                    AppLogger.Error(apa.bgt.aHs(), ex);
                    NascondiElaborazioneAI();
                    MostraOverlayErrore(Traduci(apa.bgt.aHT()), null);
                    NascondiOverlayAI();
                    return false;
                }
            }
            finally
            {
                // Runs on every return path, including the one that retries through the method
                // itself.
                progressCts.Dispose();
            }
        }
    }
}
