using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OpenCvSharp;
using Rect = OpenCvSharp.Rect;
using Size = OpenCvSharp.Size;

namespace Photobooth.Services;

/// <summary>
/// La webcam letta con VideoCapture di OpenCV, e gli effetti live che ogni sorgente applica al
/// frame prima di mostrarlo. Un thread legge i frame finche' lo streaming e' acceso: l'ultimo
/// frame grezzo resta per lo scatto, quello ritagliato, con zoom ed effetti, va all'anteprima
/// (<see cref="FrameReady"/>, sul thread della UI).
/// </summary>
public sealed partial class CameraService : IDisposable
{
    /// <summary>Attesa dopo l'apertura: i primi frame di molte webcam sono scuri.</summary>
    public const int OpenWarmupDelayMs = 400;
    /// <summary>Lato lungo massimo dell'anteprima: i frame piu' grandi si riducono.</summary>
    private const int LatoSchermo = 1920;
    /// <summary>Streaming acceso ma nessun frame da tanto: il flusso e' fermo.</summary>
    private const int SogliaStalloMs = 4000;
    private const int LatoMiniatura = 64;

    private readonly object _lock = new();
    private VideoCapture? _capture;
    private Thread? _thread;
    private volatile bool _streaming;
    private Mat? _ultimo;
    private long _tickAvvio;
    private long _tickUltimoFrame;
    private long _frameTotali;
    private double _cropRatio;
    private double _zoom = 1.0;
    private int _anteprimaInCoda;
    private WriteableBitmap? _bitmap;

    public bool IsOpen { get { lock (_lock) return _capture is { IsDisposed: false } c && c.IsOpened(); } }
    public bool IsStreaming => _streaming;
    /// <summary>Streaming acceso ma senza frame da oltre <see cref="SogliaStalloMs"/> (dall'avvio o dall'ultimo frame).</summary>
    public bool StreamInStallo
    {
        get
        {
            if (!_streaming) return false;
            long ultimo = Interlocked.Read(ref _tickUltimoFrame);
            return Environment.TickCount64 - (ultimo == 0 ? Interlocked.Read(ref _tickAvvio) : ultimo) > SogliaStalloMs;
        }
    }
    /// <summary>Indice OpenCV dell'ultima apertura riuscita; -1 prima.</summary>
    public int LastIndex { get; private set; } = -1;
    public bool IsBrio { get; private set; }
    public bool IsPocket3 { get; private set; }
    public bool IsInsta360 { get; private set; }
    /// <summary>Risoluzione a cui la camera si e' davvero aperta; 0 se chiusa.</summary>
    public int LarghezzaConfigurata { get; private set; }
    public int AltezzaConfigurata { get; private set; }
    public long FrameTotali => Interlocked.Read(ref _frameTotali);
    public LiveEffect ActiveEffect { get; set; }
    public double ZoomFactor => _zoom;
    /// <summary>Autofocus spento (fuoco fermo) all'apertura e a ogni <see cref="ApplicaFocus"/>.</summary>
    public bool FocusBloccato { get; set; }

    /// <summary>Ogni frame dell'anteprima, gia' ritagliato e con gli effetti, sul thread della UI.</summary>
    public event Action<WriteableBitmap>? FrameReady;

    /// <summary>
    /// L'impronta dell'ultimo frame: i grigi di una miniatura larga <see cref="LatoMiniatura"/>
    /// pixel, per capire se l'immagine e' nera o ferma; null senza frame.
    /// </summary>
    public byte[]? UltimoFrame
    {
        get
        {
            lock (_lock) return _ultimo is { IsDisposed: false } f && !f.Empty() ? MiniaturaGrigia(f) : null;
        }
    }

    // ─── apertura e chiusura ─────────────────────────────────────

    /// <summary>
    /// Apre la webcam: l'indice della lista Windows si traduce nell'indice OpenCV col nome, se
    /// noto. Backend, formato, risoluzione e fps vengono dalle preferenze live; una risoluzione
    /// chiesta vince su quella salvata.
    /// </summary>
    public bool Open(int index, bool brio, bool pocket3, bool insta360, (int, int)? risoluzione, string nome)
    {
        Close();
        string backend = AppConfig.LiveBackendPref;
        bool dshow = backend == "DSHOW";
        int indice = string.IsNullOrEmpty(nome) ? -1 : GetOpenCvIndexPerNome(nome, dshow);
        if (indice < 0) indice = Math.Max(0, index);
        var api = dshow ? VideoCaptureAPIs.DSHOW : backend == "MSMF" ? VideoCaptureAPIs.MSMF : VideoCaptureAPIs.ANY;
        VideoCapture? cap = null;
        try
        {
            cap = new VideoCapture(indice, api);
            if (!cap.IsOpened())
            {
                AppLogger.Warn($"Webcam {indice} ({api}) non aperta");
                cap.Dispose();
                return false;
            }
            ImpostaFormato(cap, risoluzione ?? RisoluzionePreferita());
            cap.Set(VideoCaptureProperties.AutoFocus, FocusBloccato ? 0 : 1);
            lock (_lock)
            {
                _capture = cap;
                LastIndex = indice;
                IsBrio = brio;
                IsPocket3 = pocket3;
                IsInsta360 = insta360;
                LarghezzaConfigurata = (int)cap.Get(VideoCaptureProperties.FrameWidth);
                AltezzaConfigurata = (int)cap.Get(VideoCaptureProperties.FrameHeight);
            }
            AppLogger.Info($"Webcam {indice} aperta ({api}) a {LarghezzaConfigurata}x{AltezzaConfigurata} {nome}");
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Webcam {indice}: apertura fallita: {ex.Message}");
            cap?.Dispose();
            return false;
        }
    }

    /// <summary>Apre la webcam e la lascia scaldare per <paramref name="delayMs"/>, scartando i frame scuri dell'avvio.</summary>
    public static bool ApriLive(CameraService cam, bool brio, bool pocket3, bool insta360, int cameraIdx,
        int delayMs, (int, int)? targetResolution, string cameraName)
    {
        if (!cam.Open(cameraIdx, brio, pocket3, insta360, targetResolution, cameraName)) return false;
        long fine = Environment.TickCount64 + delayMs;
        using var scarto = new Mat();
        while (Environment.TickCount64 < fine)
        {
            lock (cam._lock) { if (cam._capture == null || !cam._capture.Read(scarto)) break; }
        }
        return cam.IsOpen;
    }

    /// <summary>Ferma lo streaming e rilascia la webcam.</summary>
    public void Close()
    {
        StopStreaming();
        lock (_lock)
        {
            _capture?.Release();
            _capture?.Dispose();
            _capture = null;
            _ultimo?.Dispose();
            _ultimo = null;
            LarghezzaConfigurata = AltezzaConfigurata = 0;
        }
    }

    public void Dispose() => Close();

    /// <summary>Riapplica il fuoco: fermo se <see cref="FocusBloccato"/>, altrimenti automatico.</summary>
    public void ApplicaFocus()
    {
        lock (_lock) _capture?.Set(VideoCaptureProperties.AutoFocus, FocusBloccato ? 0 : 1);
    }

    private static (int, int)? RisoluzionePreferita()
    {
        // Forma "larghezzaxaltezza", come le etichette dei formati.
        var parti = AppConfig.LiveRisoluzionePref.Split('x', 'X');
        return parti.Length == 2 && int.TryParse(parti[0], out int w) && int.TryParse(parti[1], out int h) ? (w, h) : null;
    }

    private static void ImpostaFormato(VideoCapture cap, (int, int)? risoluzione)
    {
        string fourCc = AppConfig.LiveFourCcPref;
        if (fourCc.Length == 4) cap.Set(VideoCaptureProperties.FourCC, VideoWriter.FourCC(fourCc[0], fourCc[1], fourCc[2], fourCc[3]));
        if (risoluzione is var (w, h) && w > 0 && h > 0)
        {
            cap.Set(VideoCaptureProperties.FrameWidth, w);
            cap.Set(VideoCaptureProperties.FrameHeight, h);
        }
        if (int.TryParse(AppConfig.LiveFpsPref, out int fps) && fps > 0) cap.Set(VideoCaptureProperties.Fps, fps);
    }

    // ─── streaming ───────────────────────────────────────────────

    /// <summary>
    /// Avvia la lettura continua dei frame, con l'anteprima ritagliata al rapporto di
    /// <paramref name="crop"/> (vuoto: nessun ritaglio). Se lo streaming e' gia' acceso cambia
    /// solo il ritaglio, a meno di <paramref name="riavvia"/>.
    /// </summary>
    public void StartStreaming(Rect crop, bool riavvia)
    {
        SetCropHint(crop);
        if (_streaming && !riavvia) return;
        StopStreaming();
        if (!IsOpen) return;
        Interlocked.Exchange(ref _tickAvvio, Environment.TickCount64);
        Interlocked.Exchange(ref _tickUltimoFrame, 0);
        _streaming = true;
        _thread = new Thread(CicloLettura) { IsBackground = true, Name = "Webcam" };
        _thread.Start();
    }

    public void StopStreaming()
    {
        _streaming = false;
        var t = _thread;
        _thread = null;
        if (t != null && t != Thread.CurrentThread) t.Join(2000);
    }

    /// <summary>Rapporto del foro della cornice per il ritaglio dell'anteprima e dello scatto; un rettangolo vuoto lo toglie.</summary>
    public void SetCropHint(Rect hole) => _cropRatio = hole.Width > 0 && hole.Height > 0 ? (double)hole.Width / hole.Height : 0;

    /// <summary>Zoom digitale a passi di 0.2, da 1 a 3.</summary>
    public void ZoomAumenta() => _zoom = Math.Clamp(_zoom + 0.2, 1.0, 3.0);
    public void ZoomRiduci() => _zoom = Math.Clamp(_zoom - 0.2, 1.0, 3.0);
    public void ZoomReset() => _zoom = 1.0;

    private void CicloLettura()
    {
        using var frame = new Mat();
        int falliti = 0;
        while (_streaming)
        {
            bool letto;
            lock (_lock) letto = _capture != null && _capture.Read(frame) && !frame.Empty();
            if (!letto)
            {
                // Dopo molti errori di fila il ciclo rallenta, cosi' una camera staccata non
                // occupa il processore; il watchdog se ne accorge dallo stallo.
                Thread.Sleep(++falliti > 50 ? 200 : 10);
                continue;
            }
            falliti = 0;
            Interlocked.Increment(ref _frameTotali);
            Interlocked.Exchange(ref _tickUltimoFrame, Environment.TickCount64);
            lock (_lock)
            {
                if (_ultimo == null || _ultimo.IsDisposed) _ultimo = new Mat();
                frame.CopyTo(_ultimo);
            }
            // Un frame alla volta verso la UI: se il precedente non e' ancora disegnato questo si salta.
            if (FrameReady == null || Interlocked.CompareExchange(ref _anteprimaInCoda, 1, 0) != 0) continue;
            try { PubblicaAnteprima(PreparaFrameSchermo(frame, _cropRatio, _zoom, ActiveEffect)); }
            catch (Exception ex)
            {
                Interlocked.Exchange(ref _anteprimaInCoda, 0);
                AppLogger.Silent("Webcam: anteprima", ex);
            }
        }
    }

    private void PubblicaAnteprima(Mat bgra)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null) { bgra.Dispose(); Interlocked.Exchange(ref _anteprimaInCoda, 0); return; }
        dispatcher.InvokeAsync(() =>
        {
            try
            {
                if (_bitmap == null || _bitmap.PixelWidth != bgra.Width || _bitmap.PixelHeight != bgra.Height)
                    _bitmap = new WriteableBitmap(bgra.Width, bgra.Height, 96, 96, PixelFormats.Bgr32, null);
                _bitmap.WritePixels(new Int32Rect(0, 0, bgra.Width, bgra.Height), bgra.Data,
                    (int)(bgra.Step() * bgra.Height), (int)bgra.Step());
                FrameReady?.Invoke(_bitmap);
            }
            catch (Exception ex) { AppLogger.Silent("Webcam: disegno anteprima", ex); }
            finally
            {
                bgra.Dispose();
                Interlocked.Exchange(ref _anteprimaInCoda, 0);
            }
        }, DispatcherPriority.Render);
    }

    // ─── scatto ──────────────────────────────────────────────────

    /// <summary>
    /// L'ultimo frame letto, BGR, ritagliato al rapporto del foro e con lo zoom dell'anteprima,
    /// senza effetti. Attende fino a <paramref name="attesaMs"/> il primo frame se non ce n'e'
    /// ancora; null se la camera e' chiusa o non ne arriva nessuno. Il Mat e' del chiamante.
    /// </summary>
    public async Task<Mat?> AcquisisciFrameGrezzoAsync(int attesaMs = 1000)
    {
        await Task.Yield();
        long fine = Environment.TickCount64 + attesaMs;
        while (true)
        {
            lock (_lock)
            {
                if (_capture == null) return null;
                // Con lo streaming acceso l'ultimo frame e' fresco; senza, il frame si legge qui.
                if (_streaming && _ultimo is { IsDisposed: false } u && !u.Empty())
                    return RitaglioDelFrame(u);
                if (!_streaming)
                {
                    using var letto = new Mat();
                    if (_capture.Read(letto) && !letto.Empty()) return RitaglioDelFrame(letto);
                }
            }
            if (Environment.TickCount64 >= fine) return null;
            await Task.Delay(30);
        }
    }

    private Mat RitaglioDelFrame(Mat frame)
    {
        using var vista = new Mat(frame, RitaglioCentrale(frame.Width, frame.Height, _cropRatio, _zoom));
        return vista.Clone();
    }

    // ─── elaborazione dei frame (senza tipi WPF: la provano i test) ──

    /// <summary>
    /// Il rettangolo centrale di un frame <paramref name="w"/>x<paramref name="h"/> col rapporto
    /// <paramref name="ratio"/> (0: quello del frame), ristretto dallo zoom. Esempio: 1920x1080
    /// con rapporto 1 e zoom 2 da' 540x540 al centro.
    /// </summary>
    public static Rect RitaglioCentrale(int w, int h, double ratio, double zoom)
    {
        int rw = w, rh = h;
        if (ratio > 0 && Math.Abs(w / (double)h - ratio) / ratio > 0.01)
        {
            rh = (int)(w / ratio);
            if (rh > h) { rh = h; rw = (int)(h * ratio); }
        }
        if (zoom > 1.0) { rw = (int)(rw / zoom); rh = (int)(rh / zoom); }
        rw = Math.Clamp(rw, 1, w);
        rh = Math.Clamp(rh, 1, h);
        return new Rect((w - rw) / 2, (h - rh) / 2, rw, rh);
    }

    /// <summary>
    /// Il centro del frame al rapporto <paramref name="ratio"/>: una vista che condivide i pixel
    /// dell'originale (va clonata per sopravvivergli).
    /// </summary>
    public static Mat CropToAspectRatio(Mat src, double ratio) => new(src, RitaglioCentrale(src.Width, src.Height, ratio, 1.0));

    /// <summary>
    /// Il frame per lo schermo: ritaglio e zoom, riduzione sotto <see cref="LatoSchermo"/>,
    /// effetto live e filtro colore, in BGRA. Il Mat restituito e' del chiamante.
    /// </summary>
    public static Mat PreparaFrameSchermo(Mat bgr, double cropRatio, double zoom, LiveEffect effect)
    {
        using var vista = new Mat(bgr, RitaglioCentrale(bgr.Width, bgr.Height, cropRatio, zoom));
        using var lavoro = new Mat();
        int lato = Math.Max(vista.Width, vista.Height);
        if (lato > LatoSchermo)
        {
            double k = (double)LatoSchermo / lato;
            Cv2.Resize(vista, lavoro, new Size(Math.Max(1, (int)(vista.Width * k)), Math.Max(1, (int)(vista.Height * k))), 0, 0, InterpolationFlags.Area);
        }
        else vista.CopyTo(lavoro);
        using var tmp = new Mat();
        ApplyLiveEffectInPlace(lavoro, tmp, effect);
        ColorFilter.Applica(lavoro);
        var bgra = new Mat();
        Cv2.CvtColor(lavoro, bgra, ColorConversionCodes.BGR2BGRA);
        return bgra;
    }

    /// <summary>I grigi del frame ridotto a <see cref="LatoMiniatura"/> pixel di larghezza.</summary>
    public static byte[] MiniaturaGrigia(Mat bgr)
    {
        using var piccolo = new Mat();
        Cv2.Resize(bgr, piccolo, new Size(LatoMiniatura, Math.Max(1, LatoMiniatura * bgr.Height / Math.Max(1, bgr.Width))), 0, 0, InterpolationFlags.Area);
        using var grigio = new Mat();
        Cv2.CvtColor(piccolo, grigio, bgr.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
        grigio.GetArray(out byte[] valori);
        return valori;
    }

    // Seppia sui canali in ordine B, G, R: ogni riga da' un canale d'uscita.
    private static readonly Mat Seppia = Mat.FromPixelData(3, 3, MatType.CV_32FC1, new float[]
    {
        0.131f, 0.534f, 0.272f,
        0.168f, 0.686f, 0.349f,
        0.189f, 0.769f, 0.393f,
    });

    /// <summary>L'effetto live su una copia del frame BGR; il Mat restituito e' del chiamante.</summary>
    public static Mat ApplyLiveEffect(Mat bgr, LiveEffect effect)
    {
        var esito = bgr.Clone();
        using var tmp = new Mat();
        ApplyLiveEffectInPlace(esito, tmp, effect);
        return esito;
    }

    /// <summary>L'effetto live sul frame BGR stesso; <paramref name="tmp"/> e' un buffer di lavoro riusato tra i frame.</summary>
    public static void ApplyLiveEffectInPlace(Mat bgr, Mat tmp, LiveEffect effect)
    {
        switch (effect)
        {
            case LiveEffect.BW:
                Cv2.CvtColor(bgr, tmp, ColorConversionCodes.BGR2GRAY);
                Cv2.CvtColor(tmp, bgr, ColorConversionCodes.GRAY2BGR);
                break;
            case LiveEffect.SoftBW:
                // Bianco e nero morbido: contrasto ridotto e neri sollevati.
                Cv2.CvtColor(bgr, tmp, ColorConversionCodes.BGR2GRAY);
                tmp.ConvertTo(tmp, MatType.CV_8UC1, 0.8, 32);
                Cv2.CvtColor(tmp, bgr, ColorConversionCodes.GRAY2BGR);
                break;
            case LiveEffect.Sepia:
                Cv2.Transform(bgr, tmp, Seppia);
                tmp.CopyTo(bgr);
                break;
            case LiveEffect.HiContrast:
                // Contrasto 1.5 attorno al grigio medio: 128 resta 128.
                bgr.ConvertTo(bgr, MatType.CV_8UC3, 1.5, -64);
                break;
            case LiveEffect.FilmWarm:
                Cv2.Add(bgr, new Scalar(-12, 4, 18), bgr);
                break;
            case LiveEffect.FilmCool:
                Cv2.Add(bgr, new Scalar(18, 4, -12), bgr);
                break;
        }
    }
}
