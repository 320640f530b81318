/*
 * Extends the main window with print-format normalization of photos, face counting for the
 * session, and several HTTP POST calls. These calls report photo edits, refresh the license credit
 * balance and check a session code. The network methods share the static _uploadHttp client, and
 * each builds a form body with its own timeout. Their failures are swallowed, so callers never see
 * an exception. Both the credit refresh and the session check write _creditiTotali and repaint the
 * credit display on the UI thread only when the value changes. The remaining methods marshal
 * overlay updates onto the dispatcher or pace the capture flow around the flash.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using OpenCvSharp;
using Photobooth.Services;

namespace Photobooth;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Fire-and-forget: the method returns at once and the POST runs on the thread pool, so the
    /// caller never learns whether it arrived. The form carries the key, the machine ID from
    /// CalcolaMachineID and the three given strings.
    /// </summary>
    public void ModificaFoto(string chiave, string trial, string passo, string dettaglio)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // The 10-second token bounds the request; on timeout PostAsync throws and the
                // empty catch below swallows it.
                System.Threading.CancellationTokenSource cancellationTokenSource = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10.0));
                try
                {
                    System.Net.Http.FormUrlEncodedContent content = new System.Net.Http.FormUrlEncodedContent(new System.Collections.Generic.Dictionary<string, string>
                    {
                        [key: apa.bgt.WW()] = chiave,
                        [key: apa.bgt.Ly()] = MainWindow.CalcolaMachineID(),
                        [key: apa.bgt.aAV()] = trial,
                        [key: apa.bgt.aPg()] = passo,
                        [key: apa.bgt.aMT()] = dettaglio
                    });
                    try
                    {
                        // The response is not read, so its status has no effect on anything.
                        await MainWindow._uploadHttp.PostAsync(requestUri: apa.bgt.adx(), content: content, cancellationToken: cancellationTokenSource.Token).ConfigureAwait(continueOnCapturedContext: false);
                    }
                    finally
                    {
                        ((System.IDisposable)content)?.Dispose();
                    }
                }
                finally
                {
                    ((System.IDisposable)cancellationTokenSource)?.Dispose();
                }
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Returns a path to a print-ready image. That is the input path itself when the image already
    /// has one of the four accepted sizes, a newly written file otherwise, or null when OpenCV
    /// cannot load the image. On the conversion path it awaits a confirmation dialog before writing
    /// anything.
    /// </summary>
    public async System.Threading.Tasks.Task<string?> NormalizzaFormatoStampa(string percorso)
    {
        // Unchanged keeps the file's own depth and channel count, alpha included, so the
        // conversion and the white sheet below must work with any of them.
        Mat image = new OpenCvSharp.Mat(fileName: percorso, flags: OpenCvSharp.ImreadModes.Unchanged);
        try
        {
            string risultato;
            // Empty covers a missing or unreadable file; neither case raises an exception here.
            if (image.Empty())
                risultato = null;
            else if (image.Width == 1800 && image.Height == 1200 || image.Width == 1200 && image.Height == 1800 || image.Width == 1800 && image.Height == 600 || image.Width == 600 && image.Height == 1800)
            {
                // Both orientations of the 1800x1200 and 1800x600 formats pass through untouched,
                // and no copy is written.
                risultato = percorso;
            }
            else
            {
                // Any depth other than CV_8U (depth 0) is scaled in place by the fixed factor into
                // 8-bit. The resize, the white fill and ImWrite then all work on 8-bit data.
                if (image.Depth() != 0)
                    image.ConvertTo((OpenCvSharp.OutputArray)image, OpenCvSharp.MatType.CV_8U, 0.0038910505836575876, 0.0);
                // Picks the format by aspect ratio. A ratio of at least 2 gives 1800x600 and at
                // most 0.5 gives 600x1800. Otherwise, at least 1 (landscape or square) gives
                // 1800x1200 and portrait gives 1200x1800. For example, 4000x3000 has ratio 1.33
                // and maps to 1800x1200.
                double rapporto = image.Width / (double)image.Height;
                int larghezzaStampa;
                int altezzaStampa;
                if (rapporto >= 2.0)
                {
                    larghezzaStampa = 1800;
                    altezzaStampa = 600;
                }
                else
                {
                    if (rapporto <= 0.5)
                    {
                        larghezzaStampa = 600;
                        altezzaStampa = 1800;
                    }
                    else if (rapporto >= 1.0)
                    {
                        larghezzaStampa = 1800;
                        altezzaStampa = 1200;
                    }
                    else
                    {
                        larghezzaStampa = 1200;
                        altezzaStampa = 1800;
                    }
                }
                // The dialog text is formatted with the source size and the chosen format. The
                // returned bool decides between fitting with proportions kept and stretching to
                // fill the whole sheet.
                bool adatta = await this.ChiediConfermaAsync(this.Traduci(apa.bgt.aez()), string.Format(this.Traduci(apa.bgt.aFA()), (object) image.Width, (object) image.Height, (object) larghezzaStampa, (object) altezzaStampa), this.Traduci(apa.bgt.aFa()), this.Traduci(apa.bgt.aFB()));
                // scala is the largest factor that keeps the whole image inside the sheet. For
                // 4000x3000 into 1800x1200 it is min(0.45, 0.4) = 0.4, giving 1600x1200 when
                // fitting. When stretching it is ignored and the image takes the full format size.
                double scala = Math.Min(larghezzaStampa / (double) image.Width, altezzaStampa / (double) image.Height);
                int larghezza = adatta ? (int) Math.Round(image.Width * scala) : larghezzaStampa;
                int altezza = adatta ? (int) Math.Round(image.Height * scala) : altezzaStampa;
                Mat ridotta = new OpenCvSharp.Mat();
                try
                {
                    // Area interpolation is used when the result has fewer pixels than the source,
                    // and Lanczos4 when it is enlarged. Producing 1600x1200 from 4000x3000
                    // therefore uses Area.
                    OpenCvSharp.Cv2.Resize(src: (OpenCvSharp.InputArray) image, dst: (OpenCvSharp.OutputArray) ridotta, dsize: new OpenCvSharp.Size(larghezza, altezza), fx: 0.0, fy: 0.0, interpolation: larghezza * altezza < image.Width * image.Height ? OpenCvSharp.InterpolationFlags.Area : OpenCvSharp.InterpolationFlags.Lanczos4);
                    // The sheet has the resized image's type with every channel set to 255, so it
                    // starts white, and opaque when there is an alpha channel.
                    Mat foglio = new OpenCvSharp.Mat(altezzaStampa, larghezzaStampa, ridotta.Type(), OpenCvSharp.Scalar.All(255.0));
                    try
                    {
                        // The centered ROI shares memory with foglio, so copying into it draws
                        // onto the sheet. For 1600x1200 on 1800x1200 the offset is (100, 0),
                        // leaving 100-pixel white bands left and right. When stretching, the
                        // offset is (0, 0); integer division drops an odd leftover pixel.
                        OpenCvSharp.Mat zona = new OpenCvSharp.Mat(foglio, new OpenCvSharp.Rect((larghezzaStampa - larghezza) / 2, (altezzaStampa - altezza) / 2, larghezza, altezza));
                        try
                        {
                            ridotta.CopyTo((OpenCvSharp.OutputArray) zona, null);
                        }
                        finally
                        {
                            // Disposing the ROI header releases only its reference; foglio keeps
                            // the pixels.
                            if (zona != null)
                                ((System.IDisposable) zona).Dispose();
                        }
                        // The file name is built from the source name, the chosen width and
                        // height, and a suffix picked by adatta. A repeated call with the same
                        // inputs writes to the same path.
                        string cartella = AppPaths.CombineDir(apa.bgt.aFb());
                        string destinazione = System.IO.Path.Combine(path1: cartella, path2: $"{System.IO.Path.GetFileNameWithoutExtension(percorso)}{apa.bgt.Bg()}{larghezzaStampa}{apa.bgt.au()}{altezzaStampa}{(adatta ? apa.bgt.aFC() : apa.bgt.J())}{apa.bgt.BN()}");
                        OpenCvSharp.Cv2.ImWrite(destinazione, foglio, (int[]) null);
                        AppLogger.Info($"{apa.bgt.aFc()}{System.IO.Path.GetFileName(percorso)}{apa.bgt.ao()}{image.Width}{apa.bgt.au()}{image.Height}{apa.bgt.rO()}{larghezzaStampa}{apa.bgt.au()}{altezzaStampa}{apa.bgt.Eo()}{(adatta ? apa.bgt.aFd() : apa.bgt.aFD())}{apa.bgt.DY()}");
                        // For converted images, callers receive this new path instead of the
                        // original.
                        risultato = destinazione;
                    }
                    finally
                    {
                        if (foglio != null)
                            ((System.IDisposable) foglio).Dispose();
                    }
                }
                finally
                {
                    if (ridotta != null)
                        ((System.IDisposable) ridotta).Dispose();
                }
            }
            return risultato;
        }
        finally
        {
            // image is disposed on every exit, including when the dialog or the resize throws.
            if (image != null)
                ((System.IDisposable) image).Dispose();
        }
    }

    /// <summary>
    /// Counts faces for the current session into NumVolti, then refreshes the max-people badge. In
    /// strip mode, or when neither a pose image nor the original file is available, the count is
    /// reset to 0.
    /// </summary>
    public async System.Threading.Tasks.Task ContaVolti()
    {
        int num = 0;
        if (!this._session.IsStripMode)
        {
            // The first pose Mat is preferred over reloading the original from disk. Either
            // detection runs on the thread pool so the calling thread is not blocked.
            if (this._session.PoseMats.Count > 0 && !this._session.PoseMats[0].Empty())
            {
                num = await Task.Run<int>(function: new Func<int>(new MainWindow.ContaVoltiPosa() { foto = this._session.PoseMats[0] }.ContaNellaPosa));
            }
            else if (System.IO.File.Exists(path: this._session.PathOriginale))
            {
                num = await Task.Run<int>(function: new Func<int>(new MainWindow.ContaVoltiFile() { path = this._session.PathOriginale }.ContaNelFile));
            }
        }
        // No ConfigureAwait(false) is used, so when called from the UI thread this resumes there
        // before touching the badge.
        this._session.NumVolti = num;
        this.AggiornaBadgeMaxPersone();
    }

    /// <summary>
    /// Refreshes the credit balance only for a licensed, non-trial install that is online;
    /// otherwise it returns without a request. Any failure, such as a timeout, bad JSON or a wrong
    /// value type, is swallowed and leaves _creditiTotali unchanged.
    /// </summary>
    public async System.Threading.Tasks.Task AggiornaCrediti()
    {
        if (string.IsNullOrEmpty(value: this._chiaveLicenza) || this._isTrial)
            return;
        if (!this._isOnline)
            return;
        try
        {
            System.Threading.CancellationTokenSource cancellationTokenSource = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(8.0));
            try
            {
                System.Net.Http.FormUrlEncodedContent content = new System.Net.Http.FormUrlEncodedContent(new System.Collections.Generic.Dictionary<string, string>
                {
                    [key: apa.bgt.LX()] = apa.bgt.adY(),
                    [key: apa.bgt.WW()] = this._chiaveLicenza
                });
                try
                {
                    System.Net.Http.HttpResponseMessage httpResponseMessage = await MainWindow._uploadHttp.PostAsync(requestUri: apa.bgt.ady(), content: content, cancellationToken: cancellationTokenSource.Token);
                    try
                    {
                        using (System.Text.Json.JsonDocument jsonDocument = System.Text.Json.JsonDocument.Parse(await httpResponseMessage.Content.ReadAsStringAsync()))
                        {
                            System.Text.Json.JsonElement rootElement = jsonDocument.RootElement;
                            // Credits are taken only when the success property exists and is true
                            // and the credit property exists. Calling GetBoolean or GetInt32 on a
                            // value of another JSON kind throws into the empty catch.
                            if (rootElement.TryGetProperty(propertyName: apa.bgt.Jb(), value: out System.Text.Json.JsonElement result) && result.GetBoolean() && rootElement.TryGetProperty(propertyName: apa.bgt.hP(), value: out System.Text.Json.JsonElement element))
                            {
                                int newValue = element.GetInt32();
                                // Only a changed value triggers the update. Dispatcher.Invoke
                                // blocks this task until AggiornaCreditiUi has run on the UI
                                // thread.
                                if (newValue != this._creditiTotali)
                                {
                                    this._creditiTotali = newValue;
                                    this.Dispatcher.Invoke(new System.Action(this.AggiornaCreditiUi));
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (httpResponseMessage != null)
                            ((System.IDisposable) httpResponseMessage).Dispose();
                    }
                }
                finally
                {
                    if (content != null)
                        ((System.IDisposable) content).Dispose();
                }
            }
            finally
            {
                if (cancellationTokenSource != null)
                    ((System.IDisposable) cancellationTokenSource).Dispose();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// async void: any exception thrown after the first await cannot be observed by the caller. The
    /// checks run in order: missing original, then the effects-per-photo limit, then connectivity.
    /// </summary>
    public async void ApplicaAIDopo()
    {
        if (string.IsNullOrEmpty(value: this._session.PathOriginale) || !System.IO.File.Exists(path: this._session.PathOriginale))
        {
            this.MostraOverlayErrore(this.Traduci(apa.bgt.aFE()), null);
            return;
        }
        if (this.LimiteEffettiRaggiunto())
            return;
        if (!this._internet.IsOnline)
        {
            this.MostraOverlayErrore(this.Traduci(apa.bgt.aFe()), null);
            return;
        }
        this._session.IsApplicaDopo = true;
        this._pathGalleriaSorgente = this._session.PathFinale;
        this.MostraPagina(this.PagePromptAI);
        await this.SelezionaPackAsync(this._packCorrente, true);
    }

    public void MostraSessioneAttiva(string nomeAltra)
    {
        // Invoke runs the lambda synchronously on the UI thread, so these three helpers can be
        // called from any thread and return only after the overlay is updated.
        this.Dispatcher.Invoke(() =>
        {
            this.TxtSessioneAttivaNome.Text = nomeAltra;
            OverlaySessioneAttiva.Visibility = Visibility.Visible;
        });
    }

    public void MostraErrore(string msgErrore)
    {
        this.Dispatcher.Invoke(() =>
        {
            this.MostraOverlayErrore(msgErrore, apa.bgt.JF());
        });
    }

    public void MostraAttivazione(string msgUtente)
    {
        this.Dispatcher.Invoke(() =>
        {
            OverlayAttivazione.Visibility = Visibility.Visible;
            this.DaiAvvisoAccesso(msgUtente);
        });
    }

    /// <summary>
    /// Checks a session code with the server and returns whether it is enabled and its name. A
    /// missing or false success flag, or a missing Sl property, gives (false, ""). An exception
    /// before enabling also yields (false, "").
    /// </summary>
    public async System.Threading.Tasks.Task<(bool Abilitato, string NomeSessione)> VerificaSessione(string codice)
    {
        bool abilitato = false;
        string nomeSessione = "";
        try
        {
            System.Threading.CancellationTokenSource cancellationTokenSource = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5.0));
            try
            {
                System.Net.Http.FormUrlEncodedContent content = new System.Net.Http.FormUrlEncodedContent(new System.Collections.Generic.Dictionary<string, string>
                {
                    [key: apa.bgt.LX()] = apa.bgt.adz(),
                    [key: apa.bgt.aZD()] = "1",
                    [key: apa.bgt.Rh()] = AppConfig.MacAddress,
                    [key: apa.bgt.aXV()] = codice
                });
                try
                {
                    System.Net.Http.HttpResponseMessage httpResponseMessage = await MainWindow._uploadHttp.PostAsync(requestUri: apa.bgt.ady(), content: content, cancellationToken: cancellationTokenSource.Token);
                    try
                    {
                        using (System.Text.Json.JsonDocument jsonDocument = System.Text.Json.JsonDocument.Parse(json: await httpResponseMessage.Content.ReadAsStringAsync()))
                        {
                            System.Text.Json.JsonElement rootElement = jsonDocument.RootElement;
                            System.Text.Json.JsonElement result4;
                            System.Text.Json.JsonElement result5;
                            if (!rootElement.TryGetProperty(propertyName: apa.bgt.Jb(), value: out System.Text.Json.JsonElement result1))
                                return (false, "");
                            if (result1.GetBoolean())
                            {
                                if (!rootElement.TryGetProperty(propertyName: apa.bgt.Sl(), value: out System.Text.Json.JsonElement result2))
                                    return (false, "");
                                // From here the result already counts as enabled, and the name is
                                // optional with "" as default. If a later GetString or GetInt32
                                // throws, the catch keeps abilitato true along with whatever name
                                // was already read.
                                abilitato = true;
                                if (rootElement.TryGetProperty(propertyName: apa.bgt.bQC(), value: out result4))
                                    nomeSessione = result4.GetString() ?? "";
                                // The credit count arrives with the check and updates
                                // _creditiTotali and the display the same way AggiornaCrediti
                                // does.
                                if (rootElement.TryGetProperty(propertyName: apa.bgt.hP(), value: out result5))
                                {
                                    int result3 = result5.GetInt32();
                                    if (result3 != this._creditiTotali)
                                    {
                                        this._creditiTotali = result3;
                                        this.Dispatcher.Invoke(new System.Action(this.AggiornaCreditiUi));
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (httpResponseMessage != null)
                            ((System.IDisposable) httpResponseMessage).Dispose();
                    }
                }
                finally
                {
                    if (content != null)
                        ((System.IDisposable) content).Dispose();
                }
            }
            finally
            {
                if (cancellationTokenSource != null)
                    ((System.IDisposable) cancellationTokenSource).Dispose();
            }
        }
        catch (Exception)
        {
        }
        return (abilitato, nomeSessione);
    }

    /// <summary>
    /// Waits before the flash shot. When FlashSpeed differs from the compared setting, it only
    /// sleeps FlashPreDelayMs. Otherwise it returns at once if giaBianco is true, or else waits for
    /// the UI to go idle and then for new camera frames.
    /// </summary>
    public async System.Threading.Tasks.Task AttendiFlash(bool giaBianco = false)
    {
        if (AppConfig.FlashSpeed != apa.bgt.j())
        {
            await Task.Delay(AppConfig.FlashPreDelayMs());
            return;
        }
        if (giaBianco)
            return;
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
        // Awaiting an empty action at ContextIdle lets higher-priority dispatcher work, including
        // pending layout and render, finish before the baseline is taken.
        await this.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        // The baseline is read after the idle wait, so only frames counted from then on satisfy
        // the loop. For example, with frames every 100 ms the counter advances by 2 after about
        // 200 ms, and the loop ends at the first check at or after 450 ms.
        long ultimoRemoto = this.ContaFrameCamera();
        // Waits at least 450 ms and until the counter read by ContaFrameCamera() has advanced by 2 or more, but
        // never longer than 800 ms in total. Each check sleeps for MaxPackNormali milliseconds.
        while ((sw.ElapsedMilliseconds < 450L || this.ContaFrameCamera() - ultimoRemoto < 2L) && sw.ElapsedMilliseconds < 800L)
            await Task.Delay(MainWindow.MaxPackNormali);
        // Logs the elapsed time and how far the counter advanced, which shows whether the loop
        // ended on frames or on the 800 ms cap.
        AppLogger.Info($"{apa.bgt.aFF()}{sw.ElapsedMilliseconds}{apa.bgt.aFf()}{this.ContaFrameCamera() - ultimoRemoto}{apa.bgt.aFG()}");
    }
}
