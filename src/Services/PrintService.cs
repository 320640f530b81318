using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Drawing.Printing;
using System.Printing;
using System.Printing.Interop;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;

namespace Photobooth.Services;

/// <summary>
/// Gestisce la stampa in background tramite coda thread-safe.
/// Alternanza: quando AlternanzaAttiva=true, ogni copia viene inviata alternativamente
/// a StampantePrimaria e StampanteSecondaria (raddoppia la velocità di erogazione).
/// </summary>
public sealed partial class PrintService
{
    private readonly ConcurrentQueue<PrintJob> _queue = new();
    private int _workerRunning;
    private int _jobCount;               // conteggio per alternanza

    // ── Gestione inceppo stampante ────────────────────────────────────────────
    // Quando la stampante è in errore bloccante, il job attende (poll ogni 3s)
    // finché la stampante torna disponibile o è possibile ripiegare sull'altra.
    // _copieFerme: copie in attesa della stampante (visibile in UI come indicatore).
    // _giroAnnullo: incrementato da AnnullaInAttesa — i job in attesa confrontano
    //   il valore con quello letto all'avvio e, se cambiato, scartano la stampa.
    private volatile int _copieFerme;
    private int _giroAnnullo;
    public int CopieFerme => _copieFerme; // copie ferme in attesa che la stampante torni disponibile
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Svuota la coda di stampa e annulla il giro dei job in attesa.
    /// Restituisce il numero di copie scartate.
    /// </summary>
    public int AnnullaInAttesa()
    {
        // This starts from the copies of the job currently waiting, since that job is no longer in
        // the queue. The count can include copies that finish waiting in the same instant.
        var totaleScartato = _copieFerme;
        while (_queue.TryDequeue(out var job))
            totaleScartato += job.Copie;
        // The counter is bumped after the queue is drained. A job waiting on a blocked printer
        // sees the change at its next 3 s poll and returns without printing.
        Interlocked.Increment(ref _giroAnnullo); // segnala a tutti i job attivi che il giro e' annullato
        CodaAggiornata?.Invoke(CopieInCoda);
        AppLogger.Info($"AnnullaInAttesa: {totaleScartato} copie scartate — giro annullato");
        return totaleScartato;
    }

    /// <summary>
    /// The set is case-insensitive, matching how printer names are compared in FallbackStampante.
    /// </summary>
    private readonly HashSet<string> _avvisate = new(StringComparer.OrdinalIgnoreCase);

    private void NotificaStampante(string chiave, string messaggio)
    {
        AvvisoStampa?.Invoke(AppConfig.Tr(chiave), messaggio);
    }

    public string? StampantePrimaria { get; private set; }   // null = predefinita Windows
    /// <summary>
    /// An empty name is normalised to null, so alternation and fallback only need a null/empty
    /// test.
    /// </summary>
    public string? StampanteSecondaria { get; private set; } // null/empty = nessuna alternanza
    public bool AlternanzaAttiva { get; private set; } = false;

    public double ScalaStampa { get; set; } = 0.98; // 98% di default (margine sicurezza 2%)

    /// <summary>
    /// Evento lanciato con il numero di copie in coda ogni volta che la coda cambia.
    /// </summary>
    public event Action<int>? CodaAggiornata;

    /// <summary>Evento lanciato per ogni copia stampata con successo (parametro: 1).
    /// Usato da MainWindow per contatori Ristampe/Carta.</summary>
    public event Action<int>? StampaCompletata;

    /// <summary>Notifica informativa: (titolo, messaggio). Cambio di stampante/fallback
    /// o inceppo. Usato da MainWindow per un banner discreto.</summary>
    public event Action<string, string>? AvvisoStampa;

    public void ImpostaPrimaria(string? nome) => StampantePrimaria = nome;

    public void ImpostaSecondaria(string? nome) =>
        StampanteSecondaria = string.IsNullOrEmpty(nome) ? null : nome;

    public void SetAlternanza(bool attiva) => AlternanzaAttiva = attiva;

    /// <summary>
    /// Aggiunge un job di stampa alla coda.
    /// Se AlternanzaAttiva, ogni copia alterna tra primaria e secondaria.
    /// </summary>
    public void Accoda(string path, int copie, bool isStrip = false)
    {
        // A missing file is dropped with a log line only. Nothing is enqueued and no event is
        // raised.
        if (!File.Exists(path))
        {
            AppLogger.Warn("File da stampare non trovato: '" + path + "'");
            return;
        }

        var info = new FileInfo(path);
        // Files under 2048 bytes are rejected the same way, as unusable images.
        if (info.Length < 2048)
        {
            AppLogger.Warn("File da stampare troppo piccolo (corrotto?): '" + path + "'");
            return;
        }

        if (AlternanzaAttiva && !string.IsNullOrEmpty(StampanteSecondaria))
        {
            // Alterna copia per copia: prima su primaria, seconda su secondaria — raddoppia velocità
            for (int i = 0; i < copie; i++)
            {
                // _jobCount survives across calls, so alternation continues between jobs. For
                // example, 3 copies from count 0 go primary, secondary, primary, and the next job
                // starts on the secondary. If the primary is null, even slots also go to the
                // secondary.
                var alternata = (_jobCount++ % 2 == 0)
                    ? StampantePrimaria ?? StampanteSecondaria
                    : StampanteSecondaria;
                // Each copy becomes its own single-copy job, so a fault or fallback affects one
                // sheet, not the whole order.
                _queue.Enqueue(new PrintJob(path, 1, alternata, isStrip));
            }
        }
        else
        {
            // When there is no alternation, all copies travel as one job and are sent as one
            // multi-page document.
            _queue.Enqueue(new PrintJob(path, copie, StampantePrimaria, isStrip));
        }

        CodaAggiornata?.Invoke(CopieInCoda);
        StartWorkerIfNeeded();
    }

    private void StartWorkerIfNeeded()
    {
        // Only the caller that flips 0→1 starts a worker, so jobs are always printed one at a
        // time.
        if (Interlocked.CompareExchange(ref _workerRunning, 1, 0) == 0)
            _ = Task.Run(WorkerLoopAsync);
    }

    private async Task WorkerLoopAsync()
    {
        try
        {
            // The queue event fires after the dequeue, so the UI count already excludes the job
            // now printing.
            while (_queue.TryDequeue(out var job))
            {
                CodaAggiornata?.Invoke(CopieInCoda);
                try
                {
                    await StampaAsync(job);
                }
                catch (Exception ex)
                {
                    AppLogger.Error($"PrintService errore stampa: {Path.GetFileName(job.Path)} · " +
                                    $"stampante='{job.NomeStampante}' · copie={job.Copie}", ex);
                    // Un solo tentativo di ripiego sull'altra stampante configurata.
                    var fallback = FallbackStampante(job.NomeStampante ?? "");
                    // The Retry flag limits each job to one re-enqueue. The retried copy goes to
                    // the back of the queue.
                    if (!job.Retry && fallback is not null)
                    {
                        AppLogger.Warn("Fallback stampante predefinita: '" + fallback + "'");
                        _queue.Enqueue(job with { NomeStampante = fallback, Retry = true });
                        NotificaStampante("PrintErrorTitle",
                            AppConfig.Tr("PrinterFallbackMsg"));
                    }
                    else
                    {
                        NotificaStampante("PrintErrorTitle",
                            AppConfig.Tr("PrintErrorMsg"));
                    }
                }
            }
        }
        finally
        {
            // The flag is cleared before the queue is rechecked. An Accoda that enqueued while the
            // loop was ending, and saw the flag still at 1, still gets a worker.
            Interlocked.Exchange(ref _workerRunning, 0);
            CodaAggiornata?.Invoke(CopieInCoda);
            if (!_queue.IsEmpty)
                StartWorkerIfNeeded();
        }
    }

    /// <summary>
    /// Restituisce l'altra stampante configurata (secondaria, poi primaria) diversa da quella indicata,
    /// oppure null se non ce n'è una.
    /// </summary>
    private string? FallbackStampante(string nome)
    {
        // The secondary is tried first. A job for the Windows default (empty name) therefore falls
        // back to the secondary when one is set.
        if (!string.IsNullOrEmpty(StampanteSecondaria) &&
            !string.Equals(nome, StampanteSecondaria, StringComparison.OrdinalIgnoreCase))
            return StampanteSecondaria;
        if (!string.IsNullOrEmpty(StampantePrimaria) &&
            !string.Equals(nome, StampantePrimaria, StringComparison.OrdinalIgnoreCase))
            return StampantePrimaria;
        return null;
    }

    /// <summary>
    /// Costruisce un PrintTicket per la stampante indicata copiando il DEVMODE corrente
    /// (preserva carta selezionata per quella stampante) e lo converte in PrintTicket WPF.
    /// </summary>
    private static PrintTicket BuildTicketFor(string nomePrinter)
    {
        var settings = new PrinterSettings { PrinterName = nomePrinter };
        settings.DefaultPageSettings.Landscape = false;

        var hDevMode = settings.GetHdevmode(settings.DefaultPageSettings);
        try
        {
            // The DEVMODE is copied out while the handle is locked. The outer finally frees the
            // handle from GetHdevmode even if conversion throws.
            int sz = (int)GlobalSize(hDevMode).ToUInt32();
            IntPtr ptr = GlobalLock(hDevMode);
            byte[] buf = new byte[sz];
            try
            {
                Marshal.Copy(ptr, buf, 0, sz);
            }
            finally { GlobalUnlock(hDevMode); }

            var converter = new PrintTicketConverter(nomePrinter, PrintTicketConverter.MaxPrintSchemaVersion);
            var ticket = converter.ConvertDevModeToPrintTicket(buf);
            return EnforceBorderlessMediaSource(ticket);
        }
        finally { GlobalFree(hDevMode); }
    }

    /// <summary>
    /// Se il ticket espone l'opzione borderless della sorgente carta, la marca come vincolata
    /// e restituisce un nuovo ticket; altrimenti restituisce il ticket originale.
    /// </summary>
    internal static PrintTicket EnforceBorderlessMediaSource(PrintTicket ticket)
    {
        var doc = new System.Xml.XmlDocument();
        doc.Load(ticket.GetXmlStream());
        
        var nsMgr = new System.Xml.XmlNamespaceManager(doc.NameTable);
        nsMgr.AddNamespace("psf", "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework");
        
        System.Xml.XmlElement? mediaSource = doc.SelectSingleNode("//psf:Feature[@name='PageMediaSource']/psf:Option[@name='PageBorderless']", nsMgr) as System.Xml.XmlElement;
        if (mediaSource != null)
        {
            // The ticket is rebuilt only when a PageBorderless option exists; otherwise the
            // converter's ticket is returned untouched.
            mediaSource.SetAttribute("constrained", "psk:PageBorderlessM");
            
            var ms = new System.IO.MemoryStream();
            doc.Save(ms);
            ms.Position = 0;
            return new PrintTicket(ms);
        }
        return ticket;
    }

    [DllImport("kernel32.dll")] static extern IntPtr GlobalLock(IntPtr p);
    [DllImport("kernel32.dll")] static extern bool GlobalUnlock(IntPtr p);
    [DllImport("kernel32.dll")] static extern IntPtr GlobalFree(IntPtr p);
    [DllImport("kernel32.dll")] static extern nuint GlobalSize(IntPtr p);

    /// <summary>
    /// Restituisce le info sullo stato della stampante (o "" se non disponibili).
    /// </summary>
    public static string InfoStampante(string nome)
    {
        // Cache reads go under the same lock as its other uses; an unknown printer gives "".
        lock (_offCache)
            return _offCache.TryGetValue(nome, out var v) ? v.info : "";
    }

    private static readonly Dictionary<string, (DateTime ts, bool off, string info)> _offCache = new();

    /// <summary>
    /// Controllo basato sul registro: cerca il dispositivo con l'identificativo indicato e
    /// verifica se è attivo o se ha un driver di stampa associato.
    /// Restituisce null se non determinabile (caller applica fallback).
    /// </summary>
    private static bool? StampantiConnessaAlPortMac(string mac)
    {
        // The identifier must contain 12 consecutive letters or digits, otherwise the result is
        // undetermined.
        var m = Regex.Match(mac, @"([A-Z0-9]{12})", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        if (!long.TryParse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var id))
            return null;

        try
        {
            using var devRoot = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\WSDPRINT");
            if (devRoot is null) return null;

            bool trovato = false;
            foreach (var devName in devRoot.GetSubKeyNames())
            {
                using var dev = devRoot.OpenSubKey(devName + @"\0000");
                if (dev?.GetValue("PriorBrokerProviderID") is not int pid || pid != id) continue;

                trovato = true;
                using var pp = devRoot.OpenSubKey(devName + @"\0000\Device Parameters");
                if (pp?.GetValue("ActiveLevel") is int al && al == 1) return true;

                // This turns the device key name into a search fragment: the \\.\ prefix is
                // dropped, the name is cut at \DosDevices\, and # becomes \.
                var porta2 = devName.StartsWith(@"\\.\") ? devName[4..] : devName;
                var dosIdx = porta2.IndexOf(@"\DosDevices\", StringComparison.Ordinal);
                if (dosIdx > 0) porta2 = porta2[..dosIdx];
                porta2 = porta2.Replace('#', '\\');

                using var search = new System.Management.ManagementObjectSearcher(
                    @"SELECT Name FROM Win32_PrinterDriver WHERE Name LIKE '%" +
                    porta2.Replace(@"\", @"\\").Replace("'", "''") + "%'");
                if (search.Get().Count > 0) return true;
            }
            // null means no matching device was found. false means a device matched but was
            // neither active nor tied to a print driver.
            return trovato ? false : null;
        }
        catch (Exception ex)
        {
            AppLogger.Silent("StampanteConnessaAlPortMac", ex);
            return null;
        }
    }

    /// <summary>
    /// Vero se la stampante risulta scollegata: lo decide il dispositivo dietro la sua porta e,
    /// quando non si puo' stabilire, la coda non disponibile. L'esito resta in cache 10 s insieme
    /// alle info che <see cref="InfoStampante"/> riporta nei log.
    /// </summary>
    private static bool Scollegata(string nomePrinter)
    {
        lock (_offCache)
            if (_offCache.TryGetValue(nomePrinter, out var v) && DateTime.UtcNow - v.ts < TimeSpan.FromSeconds(10))
                return v.off;
        bool off = false;
        string info = "";
        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(nomePrinter);
            string porta = queue.QueuePort?.Name ?? "";
            bool? connessa = StampantiConnessaAlPortMac(porta);
            off = connessa is bool c ? !c : queue.IsNotAvailable;
            info = $"porta {porta}, dispositivo {(connessa is null ? "non determinato" : connessa.Value ? "attivo" : "assente")}";
        }
        catch (Exception ex) { AppLogger.Silent("Scollegata", ex); }
        lock (_offCache) _offCache[nomePrinter] = (DateTime.UtcNow, off, info);
        return off;
    }

    /// <summary>
    /// Verifica lo stato della stampante. Restituisce true se ci sono problemi;
    /// <paramref name="problemi"/> li elenca tradotti, <paramref name="bloccante"/> indica
    /// se richiedono un intervento (scollegata, carta esaurita, inceppata, sportello aperto).
    /// </summary>
    private static bool StampanteInErrore(string nomePrinter, out string problemi, out bool bloccante)
    {
        problemi = "";
        bloccante = false;
        if (string.IsNullOrEmpty(nomePrinter))
            return false;

        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(nomePrinter);
            queue.Refresh();

            List<string> elenco = [];
            if (Scollegata(nomePrinter)) elenco.Add("Scollegata");
            if (queue.IsOffline) elenco.Add("Offline");
            if (queue.IsOutOfPaper) elenco.Add("Carta esaurita");
            if (queue.IsPaperJammed) elenco.Add("Inceppata");
            if (queue.IsDoorOpened) elenco.Add("Sportello aperto");
            if (queue.IsInError) elenco.Add("Errore");
            if (queue.IsPaused) elenco.Add("In pausa");
            if (queue.IsOutOfMemory) elenco.Add("Memoria esaurita");

            problemi = string.Join(", ", elenco.Select(AppConfig.Tr));
            // Only these four states block printing. Offline, error, paused and out-of-memory are
            // shown and logged, but the job is still sent.
            bloccante = elenco.Contains("Scollegata") || elenco.Contains("Carta esaurita") ||
                        elenco.Contains("Inceppata") || elenco.Contains("Sportello aperto");
            return elenco.Count > 0;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("StampanteInErrore errore su '" + nomePrinter + "': " + ex.Message);
            // If the status query fails, the printer is treated as fine and printing proceeds.
            return false;
        }
    }

    private async Task StampaAsync(PrintJob job)
    {
        // This snapshot is taken before any wait. Only a cancel that happens after this point
        // discards the job, and a job already handed to StampaBitmap is never stopped.
        var annulla = Volatile.Read(ref _giroAnnullo); // snapshot pre-stampa — se cambia durante l'attesa il job viene scartato
        string tmp = Path.Combine(
            Path.GetDirectoryName(job.Path) ?? Path.GetTempPath(),
            $"print_{Guid.NewGuid():N}.png");
        Mat? source = null;
        Mat? print = null;
        try
        {
            source = new Mat(job.Path, ImreadModes.Color);
            print = PreparePrintMat(source, job.IsStrip);

            var scala = ScalaStampa;

            // The temporary file sits next to the source, or in temp when there is no directory,
            // and is deleted in the finally on every path.
            print.SaveImage(tmp, [new ImageEncodingParam(ImwriteFlags.JpegQuality, 97)]);

            var stampante = job.NomeStampante ?? "";

            if (StampanteInErrore(stampante, out var problemi, out var bloccante))
            {
                var fallback = FallbackStampante(stampante);
                bool avvisoOffline;
                // Add returns true only the first time a printer is reported. The entry is removed
                // once the printer passes a check, so the banner repeats only after a recovery.
                lock (_avvisate)
                    avvisoOffline = _avvisate.Add(stampante);

                // Switching requires a fallback that reports no problems whatsoever. Otherwise the
                // job waits if the fault is blocking, or prints anyway if it is not.
                if (fallback is not null && !StampanteInErrore(fallback, out _, out _))
                {
                    AppLogger.Warn($"Stampante '{stampante}' {problemi}: " +
                                   $"{InfoStampante(stampante)} → ripiego su '{fallback}' " +
                                   $"(info: {InfoStampante(fallback)})");
                    if (avvisoOffline)
                        NotificaStampante("PrinterUsb",
                            string.Format(AppConfig.Tr("PrinterUsbMsg"), problemi));
                    stampante = fallback;
                }
                else if (bloccante)
                {
                    AppLogger.Warn($"Stampante '{stampante}' {problemi}: " +
                                   $"{InfoStampante(stampante)} — stampa in attesa" +
                                   (fallback is null
                                       ? ""
                                       : $" | fallback '{fallback}': {InfoStampante(fallback)}"));
                    // The value is assigned, not added. Only one worker runs, so at most one job
                    // waits at a time.
                    _copieFerme = job.Copie; // conta attesa per indicatore UI
                    try
                    {
                        var giri = 0;
                        while (true)
                        {
                            // This fires once, after 5 unsuccessful polls of 3 s, which is about
                            // 15 s of waiting.
                            if (giri == 5)
                                NotificaStampante("PrinterPaperTitle",
                                    string.Format(AppConfig.Tr("PrinterPaperMsg"), PrimaMaiuscola(problemi)));
                            await Task.Delay(3000);
                            if (Volatile.Read(ref _giroAnnullo) != annulla) // AnnullaInAttesa → giro annullato, esci
                            {
                                AppLogger.Info($"Stampa {Path.GetFileName(job.Path)} annullata per '{stampante}' " +
                                               $"(giro annullato o obsoleto)");
                                return;
                            }
                            // The wait ends as soon as the printer reports nothing, or only
                            // non-blocking problems such as paused or offline.
                            if (!StampanteInErrore(stampante, out problemi, out bloccante) || !bloccante)
                                break;
                            // Ripiego sull'altra stampante se nel frattempo è disponibile
                            fallback = FallbackStampante(stampante);
                            // The other printer is taken only if it reports no problem at all, not
                            // merely no blocking one.
                            if (fallback is not null && !StampanteInErrore(fallback, out _, out _))
                            {
                                stampante = fallback;
                                break;
                            }
                            giri++;
                        }
                    }
                    finally
                    {
                        // Resetting in finally clears the UI indicator on every exit, including
                        // cancel, fallback and exceptions.
                        _copieFerme = 0;
                    }

                    AppLogger.Info($"Stampante '{stampante}' {InfoStampante(stampante)} — stampa ripresa");
                }
                else
                {
                    AppLogger.Warn($"Stampante '{stampante}' {problemi}: " +
                                   $"{InfoStampante(stampante)} — Gli I/O in corso potrebbe perdersi");
                    if (avvisoOffline)
                        NotificaStampante("PrinterStatusTitle",
                            string.Format(AppConfig.Tr("PrinterStatusMsg"), problemi));
                }
            }
            else
            {
                lock (_avvisate)
                    _avvisate.Remove(stampante);
            }

            AppLogger.Info($"Stampa {Path.GetFileName(job.Path)} → '{stampante}' · copie={job.Copie} · strip={job.IsStrip}");
            // La stampa WPF gira su un thread STA dedicato
            await Task.Run(() => StampaBitmap(tmp, stampante, job.Copie, scala));

            // This raises one event per copy, and only after the document was written without
            // throwing.
            for (int i = 0; i < job.Copie; i++)
                StampaCompletata?.Invoke(1);
        }
        finally
        {
            print?.Dispose();
            source?.Dispose();
            try
            {
                if (File.Exists(tmp))
                    File.Delete(tmp);
            }
            catch (Exception ex)
            {
                AppLogger.Silent("StampaAsync.EliminaTmp", ex);
            }
        }
    }

    /// <summary>
    /// Invia l'immagine alla stampante via PrintQueue su un thread STA dedicato:
    /// una pagina per copia, scritta come XPS con il ticket della stampante.
    /// </summary>
    private static void StampaBitmap(string imagePath, string nomePrinter, int copie, double scala)
    {
        Exception? errore = null;
        var thread = new Thread(() =>
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(imagePath);
                bitmap.EndInit();
                bitmap.Freeze();

                var server = new LocalPrintServer();
                using var queue = string.IsNullOrEmpty(nomePrinter)
                    ? server.DefaultPrintQueue
                    : server.GetPrintQueue(nomePrinter);
                var ticket = BuildTicketFor(queue.FullName);

                // The page size comes from the ticket; without a media size, the bitmap's pixel
                // size is used instead.
                double larghezza = ticket.PageMediaSize?.Width ?? bitmap.PixelWidth;
                double altezza = ticket.PageMediaSize?.Height ?? bitmap.PixelHeight;
                // The dimensions are swapped so larghezza/altezza describe the page as oriented by
                // the ticket.
                if (ticket.PageOrientation is PageOrientation.Landscape or PageOrientation.ReverseLandscape)
                    (larghezza, altezza) = (altezza, larghezza);

                var documento = new FixedDocument();
                // At least one page is always produced, even when copie is 0.
                for (int i = 0; i < Math.Max(1, copie); i++)
                    documento.Pages.Add(CreaPagina(bitmap, larghezza, altezza, scala));

                AppLogger.Info($"Invio a '{queue.FullName}': {documento.Pages.Count} pagine " +
                               $"{larghezza:0}x{altezza:0} scala {scala:0.00}");
                PrintQueue.CreateXpsDocumentWriter(queue).Write(documento, ticket);
            }
            catch (Exception ex)
            {
                errore = ex;
            }
        });
        // WPF imaging and XPS writing objects require an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        thread.Join();
        // The STA thread's exception is rethrown here so the worker's catch can log it and try the
        // fallback printer.
        if (errore is not null)
            throw errore;
    }

    /// <summary>
    /// Crea una pagina con l'immagine centrata e scalata; ruota l'immagine di 90°
    /// se il suo orientamento non corrisponde a quello della pagina.
    /// </summary>
    private static PageContent CreaPagina(BitmapSource bitmap, double larghezza, double altezza, double scala)
    {
        var pagina = new FixedPage { Width = larghezza, Height = altezza };

        BitmapSource sorgente = bitmap;
        // The image is rotated 90° when its orientation differs from the page's. A square counts
        // as landscape on both sides.
        if (larghezza >= altezza != bitmap.PixelWidth >= bitmap.PixelHeight)
            sorgente = new TransformedBitmap(bitmap, new RotateTransform(90));

        // For example, with scala 0.98 on a 400×600 page the image is 392×588, offset by 4 and 6
        // to centre it.
        double w = larghezza * scala;
        double h = altezza * scala;
        var immagine = new Image
        {
            Source = sorgente,
            Stretch = Stretch.Fill,
            Width = w,
            Height = h
        };
        FixedPage.SetLeft(immagine, (larghezza - w) / 2);
        FixedPage.SetTop(immagine, (altezza - h) / 2);
        pagina.Children.Add(immagine);

        var contenuto = new PageContent();
        ((IAddChild)contenuto).AddChild(pagina);
        return contenuto;
    }

    /// <summary>
    /// Prepara l'immagine da stampare. Per le strip (rapporto lati almeno 2:1) duplica
    /// la strip sullo stesso foglio: affiancata e ruotata se verticale, impilata se orizzontale.
    /// </summary>
    private static Mat PreparePrintMat(Mat source, bool isStrip = false)
    {
        if (!isStrip)
            return source.Clone();

        double cols = source.Cols;
        double rows = source.Rows;
        // Max(1, …) keeps the ratio finite for an empty image.
        double latoCorto = Math.Max(1, Math.Min(cols, rows));
        double rapporto = Math.Max(cols, rows) / latoCorto;
        // For example, 600×1800 gives a ratio of 3 and is duplicated; 1200×1800 gives 1.5 and
        // prints as is.
        if (rapporto < 2)
        {
            AppLogger.Info($"Strip {cols}x{rows} con rapporto {rapporto:0.00}: stampa senza duplicazione");
            return source.Clone();
        }

        // A vertical strip is placed side by side with itself and then rotated. For example,
        // 600×1800 becomes 1200×1800, then 1800×1200 after rotation.
        if (source.Cols <= source.Rows)
        {
            using var affiancate = new Mat(source.Rows, source.Cols * 2, source.Type());
            // These Mats are views into affiancate, so copying into them fills the combined image.
            using var sinistra = new Mat(affiancate, new OpenCvSharp.Rect(0, 0, source.Cols, source.Rows));
            using var destra = new Mat(affiancate, new OpenCvSharp.Rect(source.Cols, 0, source.Cols, source.Rows));
            source.CopyTo(sinistra);
            source.CopyTo(destra);
            var ruotata = new Mat();
            Cv2.Rotate(affiancate, ruotata, RotateFlags.Rotate90Clockwise);
            return ruotata;
        }

        // A horizontal strip is stacked with itself. For example, 1800×600 becomes 1800×1200.
        var impilate = new Mat(source.Rows * 2, source.Cols, source.Type());
        using (var sopra = new Mat(impilate, new OpenCvSharp.Rect(0, 0, source.Cols, source.Rows)))
        using (var sotto = new Mat(impilate, new OpenCvSharp.Rect(0, source.Rows, source.Cols, source.Rows)))
        {
            source.CopyTo(sopra);
            source.CopyTo(sotto);
        }
        return impilate;
    }

    private static string PrimaMaiuscola(string testo) =>
        testo.Length == 0 ? testo : char.ToUpper(testo[0]) + testo[1..];

    /// <summary>
    /// This counts only queued copies; the job being printed or waiting is not included.
    /// </summary>
    public int CopieInCoda => _queue.Sum(j => j.Copie);

    /// <summary>Elenca i nomi delle stampanti installate.</summary>
    public List<string> RilevaStampanti()
    {
        var stampanti = new List<string>();
        try
        {
            using var server = new LocalPrintServer();
            foreach (var queue in server.GetPrintQueues())
                stampanti.Add(queue.Name);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("RilevaStampanti errore: " + ex.Message);
        }
        return stampanti;
    }

    private readonly record struct PrintJob(string Path, int Copie, string? NomeStampante, bool IsStrip, bool Retry = false);
}
