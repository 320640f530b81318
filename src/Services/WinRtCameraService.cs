/*
 * Captures live video from a Windows camera through MediaCapture and a MediaFrameReader. Each
 * frame is copied as BGRA into one of two Cassetto slots and then copied into a WPF
 * WriteableBitmap on the UI dispatcher, which raises FrameReady. A slot's Stato field (0 free, 1
 * being filled, 2 handed to the dispatcher) lets the capture thread and the dispatcher share
 * buffers without overwriting each other. The last filled slot also feeds
 * AcquisisciFrameGrezzoAsync for still grabs. OpenAsync and CloseAsync are serialized by a
 * semaphore; opening picks a format, may throttle to a configured fps, and resets the counters
 * behind the perf-window checks. Other members adjust clamped device controls or list cameras and
 * formats.
 */
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using OpenCvSharp;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.Devices;
using Windows.Media.MediaProperties;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Rect = OpenCvSharp.Rect;
using Size = OpenCvSharp.Size;

namespace Photobooth.Services;

public sealed class WinRtCameraService : IDisposable
{
    public StreamPerfDiag Perf => _perf;
    /// <summary>
    /// Shared by the frame-arrival thread (Received, DroppedDecim, DroppedBusy, Converted) and the
    /// dispatcher callback (Rendered, MaybeEmit); Reset on every successful open.
    /// </summary>
    private readonly StreamPerfDiag _perf = new(apa.bgt.aCX(), 5.0);
    private MediaCapture? _capture;
    private MediaFrameReader? _reader;
    private LowLagPhotoCapture? _lowLag;
    /// <summary>
    /// Guards the writes to a slot's Pixel, W and H and to _cassettoUltimo, so
    /// AcquisisciFrameGrezzoAsync never copies a frame that is only partly written.
    /// </summary>
    private readonly object _frameLock = new();
    /// <summary>
    /// Two slots: one can sit in Stato 2 waiting for the dispatcher while the other is filled by
    /// the next arriving frame.
    /// </summary>
    private readonly Cassetto[] _cassetti = { new(), new() };
    /// <summary>
    /// Index where the next slot search starts, giving round-robin use of the slots.
    /// </summary>
    private int _cassettoProssimo;

    /// <summary>
    /// Index of the slot holding the newest complete frame; -1 after close or before the first
    /// frame.
    /// </summary>
    private int _cassettoUltimo = -1;
    /// <summary>
    /// Width cap for the displayed frame when no effect or color filter runs; wider crops are
    /// shrunk by an integer factor.
    /// </summary>
    private const int LATO_SCHERMO = 1920;
    /// <summary>
    /// Width cap used when an effect or the color filter must run, to bound the per-pixel work.
    /// </summary>
    private const int FX_LATO_MAX = 1280;
    /// <summary>
    /// Crops the slot's pixels to (x0, y0, useW, useH), downsizes them and applies any effects,
    /// writing BGRA into cassetto.Schermo. It returns that Mat's data pointer and dw/dh, the output
    /// size. The pointer stays valid because the slot stays in Stato 2 until the dispatcher has
    /// copied from it.
    /// </summary>
    private unsafe nint PreparaSchermo(Cassetto cassetto,
        int x0, int y0, int useW, int useH, LiveEffect effect, bool colorA,
        out int dw, out int dh)
    {
        bool needsFx = effect != LiveEffect.None || colorA;
        dw = useW; dh = useH;
        int dsF = 1;
        if (!needsFx && useW > LATO_SCHERMO)
        {
            dsF = (int)Math.Ceiling(useW / (double)LATO_SCHERMO);
            dw = useW / dsF;
            dh = useH / dsF;
            useW = dw * dsF; useH = dh * dsF;
        }
        else if (needsFx && useW > FX_LATO_MAX) { dw = FX_LATO_MAX; dh = (int)Math.Round(useH * (double)FX_LATO_MAX / useW); }
        // The managed array is pinned so the Mat below can wrap it without a copy. The
        // using-declared Mats end with the try block, before the finally frees the pin.
        var hPix = System.Runtime.InteropServices.GCHandle.Alloc(cassetto.Pixel, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            // Step 0 lets OpenCV assume tightly packed rows, which OnFrameArrived guarantees by
            // requiring stride == width*4 or converting.
            using var full = Mat.FromPixelData(cassetto.H, cassetto.W, OpenCvSharp.MatType.CV_8UC4,
                hPix.AddrOfPinnedObject(), 0);
            // A region-of-interest view into the full frame; no pixels are copied here.
            using var crop = full[new Rect(x0, y0, useW, useH)];
            if (!needsFx)
            {
                if (dsF == 1) crop.CopyTo(cassetto.Schermo);
                else Cv2.Resize(crop, cassetto.Schermo, new Size(dw, dh), 0, 0, OpenCvSharp.InterpolationFlags.Area);
                return cassetto.Schermo.Data;
            }
            // The frame is shrunk before the effects so they run on at most FX_LATO_MAX columns.
            var bgrSrc = crop;
            if (dw != useW)
            {
                Cv2.Resize(crop, cassetto.Piccolo, new Size(dw, dh), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                bgrSrc = cassetto.Piccolo;
            }
            // Effects and ColorFilter work on 3-channel BGR. The result is widened back to BGRA so
            // it matches the 4-byte Bgr32 layout of the live bitmap.
            Cv2.CvtColor(bgrSrc, cassetto.Bgr, OpenCvSharp.ColorConversionCodes.BGRA2BGR, 0);
            CameraService.ApplyLiveEffectInPlace(cassetto.Bgr, cassetto.Tmp, effect);
            ColorFilter.Applica(cassetto.Bgr);
            Cv2.CvtColor(cassetto.Bgr, cassetto.Schermo, OpenCvSharp.ColorConversionCodes.BGR2BGRA, 0);
            return cassetto.Schermo.Data;
        }
        finally { hPix.Free(); }
    }

    /// <summary>
    /// Reused across frames and recreated only on the dispatcher when the output size changes.
    /// </summary>
    private WriteableBitmap? _liveBitmap;
    private int _liveBitmapW;
    private int _liveBitmapH;
    private FormatoCamera? _formatoCorrente;
    private InfoCamera? _cameraCorrente;
    /// <summary>
    /// Environment.TickCount64 of the last arrival. It is also set when the reader starts, so
    /// MsDaUltimoFrame counts from stream start; 0 means none yet.
    /// </summary>
    private long _lastFrameTick;
    public double ZoomFactor => _zoomFactor;
    public bool IsOpen => _capture != null;
    public bool IsStreaming => _reader != null && !_deviceLost;

    public long MsDaUltimoFrame
        => _lastFrameTick == 0 ? 0 : Environment.TickCount64 - _lastFrameTick;
    public FormatoCamera? FormatoCorrente => _formatoCorrente;
    public InfoCamera? CameraCorrente => _cameraCorrente;
    public long FrameTotali { get; private set; }
    /// <summary>
    /// Computed lazily when read. Once at least a second has passed, it divides the frames counted
    /// since the last reset by the elapsed time (45 frames over 1.5 s gives 30) and restarts the
    /// window. Between resets it returns the previous value.
    /// </summary>
    public int FpsReale
    {
        get
        {
            var durata = (DateTime.UtcNow - _fpsWindowStart).TotalSeconds;
            if (durata >= 1.0)
            {
                _fpsLast = (int)(_fpsBuffer / durata);
                _fpsBuffer = 0;
                _fpsWindowStart = DateTime.UtcNow;
            }
            return _fpsLast;
        }
    }
    /// <summary>
    /// Shows one frame in every Decimation arrivals; 1 means no decimation.
    /// </summary>
    public int Decimation { get; set; } = 1;
    private int _decimFloor = 1;

    /// <summary>
    /// Sets the lowest decimation that automatic lowering may reach (values below 1 become 1),
    /// applies it at once and clears both streak counters.
    /// </summary>
    public void ImpostaBaselineDecimazione(int floor)
    {
        _decimFloor = floor < 1 ? 1 : floor;
        Decimation = _decimFloor;
        _autoDecimBadStreak = 0;
        _autoDecimGoodStreak = 0;
    }
    private int _fpsBuffer;
    private DateTime _fpsWindowStart = DateTime.UtcNow;
    private int _fpsLast;
    private int _decimCounter;

    public bool AutoDecimation { get; set; } = true;
    /// <summary>
    /// Minimum Stopwatch ticks between accepted frames when software throttling is active; 0
    /// disables it.
    /// </summary>
    private long _intervalloMinTicks;
    /// <summary>
    /// Stopwatch timestamp before which arriving frames are dropped by the throttle.
    /// </summary>
    private long _prossimoAccetto;

    /// <summary>
    /// Ceiling for automatic increases only; the public Decimation setter is not limited by it.
    /// </summary>
    private const int DECIM_MAX = 3;

    private int _autoDecimBadStreak;
    private int _autoDecimGoodStreak;

    /// <summary>
    /// Expected receive fps: the throttle target when throttling, otherwise the opened format's
    /// rate capped at 60.
    /// </summary>
    private double _fpsAttesi;
    /// <summary>
    /// True when the source also offers, at the opened size, the subtype compared in
    /// ApriInternoAsync; it is one of the conditions in ControllaRitmo.
    /// </summary>
    private bool _mjpgStessaMisura;
    /// <summary>
    /// Count of perf windows since the last open; ControllaRitmo only acts on the second one.
    /// </summary>
    private int _finestreDallApertura;

    /// <summary>
    /// Failure counter shared by both catch paths of OnFrameArrived, used to log the first failure
    /// and every 300th.
    /// </summary>
    private int _frameFalliti;

    /// <summary>
    /// Runs on the dispatcher for each emitted perf window. It skips windows with fewer than 10
    /// frames or receive rate under 24 fps. For example, with RecvFps 30 and Decimation 1, the
    /// target is 30. Two consecutive windows rendering under 21 raise Decimation to 2. Three
    /// consecutive windows at 27 or more with under 10% drops lower it again, never below
    /// _decimFloor.
    /// </summary>
    private void AggiornaDecimazione(StreamPerfDiag.WindowStats s)
    {
        if (!AutoDecimation) return;
        if (s.Recv < 10 || s.RecvFps < 24) return;

        // When throttling, receive rate is capped at _fpsAttesi because the throttle discards the
        // excess before decimation.
        double sorgente = (_intervalloMinTicks > 0 ? Math.Min(s.RecvFps, _fpsAttesi) : s.RecvFps) / Decimation;

        if (s.RenderFps < sorgente * 0.7)
        {
            _autoDecimGoodStreak = 0;
            _autoDecimBadStreak++;
            if (_autoDecimBadStreak >= 2 && Decimation < DECIM_MAX)
            {
                Decimation++;
                _autoDecimBadStreak = 0;
                AppLogger.Info($"{apa.bgt.aCQ()}{Decimation}{apa.bgt.aCq()}{s.RecvFps.ToString(apa.bgt.abC())}{apa.bgt.aby()}{s.RenderFps.ToString(apa.bgt.abC())}{apa.bgt.aCR()}{s.ConvMs.ToString(apa.bgt.abC())}{apa.bgt.Xx()}");
            }
        }
        else
        {
            _autoDecimBadStreak = 0;
            if (Decimation > _decimFloor && s.RenderFps >= sorgente * 0.9 && s.DropPct < 10.0)
            {
                if (++_autoDecimGoodStreak >= 3)
                {
                    Decimation--;
                    _autoDecimGoodStreak = 0;
                    AppLogger.Info($"{apa.bgt.aCQ()}{Decimation}{apa.bgt.aCr()}{s.RecvFps.ToString(apa.bgt.abC())}{apa.bgt.aby()}{s.RenderFps.ToString(apa.bgt.abC())}{apa.bgt.aCR()}{s.ConvMs.ToString(apa.bgt.abC())}{apa.bgt.Xx()}");
                }
            }
        }
    }

    public LiveEffect ActiveEffect { get; set; }
    /// <summary>
    /// Always null; frames are exposed through FrameReady and AcquisisciFrameGrezzoAsync instead.
    /// </summary>
    public byte[]? UltimoFrame => null;

    /// <summary>
    /// Raised on the dispatcher with the same WriteableBitmap instance each frame until the output
    /// size changes.
    /// </summary>
    public event Action<WriteableBitmap>? FrameReady;

    /// <summary>
    /// When set, it overrides the configured and requested subtype at the next open.
    /// </summary>
    public string? SottotipoForzato { get; set; }
    /// <summary>
    /// Upper-cased subtype of the opened format; included in each perf window label.
    /// </summary>
    public string SottotipoNativo { get; private set; } = apa.bgt.J();
    public (string fmt, double recvFps, double renderFps)? UltimaFinestra { get; private set; }
    /// <summary>
    /// Records each window, then evaluates only the second window after an open. RitmoInsufficiente
    /// is raised when that window has at least 5 frames and receives under 80% of _fpsAttesi. The
    /// native subtype must also match the string used as the default preferred subtype in
    /// ApriInternoAsync, and _mjpgStessaMisura must hold. Example: expected 30 and received 20,
    /// which is under 24, raises (20, 30).
    /// </summary>
    private void ControllaRitmo(StreamPerfDiag.WindowStats s, string fmt)
    {
        UltimaFinestra = (fmt, s.RecvFps, s.RenderFps);

        if (++_finestreDallApertura != 2) return;
        if (s.Recv < 5 || _fpsAttesi <= 0 || s.RecvFps >= _fpsAttesi * 0.80) return;
        if (!string.Equals(SottotipoNativo, apa.bgt.aCS(), StringComparison.OrdinalIgnoreCase) || !_mjpgStessaMisura) return;
        AppLogger.Warn($"{apa.bgt.aCs()}{s.RecvFps.ToString(apa.bgt.abC())}{apa.bgt.aCT()}{_fpsAttesi.ToString(apa.bgt.abC())}{apa.bgt.aCt()}");
        RitmoInsufficiente?.Invoke((int)Math.Round(s.RecvFps), (int)Math.Round(_fpsAttesi));
    }
    public event Action<int, int>? RitmoInsufficiente;

    /// <summary>
    /// Digital zoom in 0.2 steps within 1.0 to 3.0. It is applied as a centered crop by
    /// OnFrameArrived and AcquisisciFrameGrezzoAsync.
    /// </summary>
    public void ZoomAumenta() { _zoomFactor = Math.Clamp(_zoomFactor + 0.2, 1.0, 3.0); }
    public void ZoomRiduci() { _zoomFactor = Math.Clamp(_zoomFactor - 0.2, 1.0, 3.0); }
    public void ZoomReset() { _zoomFactor = 1.0; }

    private double _zoomFactor = 1.0;
    /// <summary>
    /// Optical zoom target accumulated by ZoomPtzBy; NaN means it is read from the device on next
    /// use. It is reset on every open.
    /// </summary>
    private double _zoomTarget = double.NaN;
    private double _cropRatio;
    /// <summary>
    /// Stores the width/height ratio of the hole; a zero or negative dimension stores 0, which
    /// turns aspect cropping off.
    /// </summary>
    public void SetCropHint(Rect hole) => _cropRatio = hole.Width > 0 && hole.Height > 0 ? (double)hole.Width / hole.Height : 0;

    /// <summary>
    /// Volatile because the MediaCapture Failed handler sets it from another thread; it makes
    /// IsStreaming false but does not close anything.
    /// </summary>
    private volatile bool _deviceLost;

    private readonly SemaphoreSlim _openCloseLock = new(1, 1);

    /// <summary>
    /// Frame-reader callback. It counts the frame, applies the fps throttle and decimation, and
    /// claims a free slot. It copies the pixels, computes the aspect/zoom crop and optionally runs
    /// PreparaSchermo. It then posts the copy into the live bitmap to the dispatcher at Render
    /// priority.
    /// </summary>
    private void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        var tStart = StreamPerfDiag.Now();
        _fpsBuffer++;
        _lastFrameTick = Environment.TickCount64;
        _perf.Received();

        // Throttle example: a 60 fps source with a 30 fps target gets an interval of Frequency/30,
        // so about every other frame passes. If the clock runs more than two intervals ahead of
        // _prossimoAccetto, such as the first frame after open, the schedule resyncs to now.
        if (_intervalloMinTicks > 0)
        {
            long adesso = Stopwatch.GetTimestamp();
            if (adesso - _prossimoAccetto > _intervalloMinTicks * 2)
                _prossimoAccetto = adesso;
            if (adesso < _prossimoAccetto)
            {
                _perf.DroppedDecim();
                return;
            }
            _prossimoAccetto += _intervalloMinTicks;
        }

        // With Decimation 3, counter values 1 and 2 are dropped and 3 passes.
        if (Decimation > 1 && ++_decimCounter % Decimation != 0)
        {
            _perf.DroppedDecim();
            return;
        }

        // Claims the first slot, starting at _cassettoProssimo, whose Stato atomically moves from
        // 0 to 1. If both are busy, the frame is dropped and counted as busy.
        int idx = -1;
        for (int k = 0; k < _cassetti.Length && idx < 0; k++)
        {
            int c = (_cassettoProssimo + k) % _cassetti.Length;
            if (Interlocked.CompareExchange(ref _cassetti[c].Stato, 1, 0) == 0)
                idx = c;
        }
        if (idx < 0) { _perf.DroppedBusy(); return; }
        _cassettoProssimo = (idx + 1) % _cassetti.Length;
        var slot = _cassetti[idx];

        bool consegnato = false;
        try
        {
            // A null frame or one without a SoftwareBitmap returns here; the finally then puts the
            // slot back to 0.
            using var frameRef = sender.TryAcquireLatestFrame();
            var sb = frameRef?.VideoMediaFrame?.SoftwareBitmap;
            if (sb == null) return;

            SoftwareBitmap? srcOwned = null;
            // The direct path is used only for Bgra8 with tightly packed rows, since the later
            // code assumes w*h*4 contiguous bytes. Any other format or padded stride is converted
            // to a new Bgra8 bitmap that is disposed after the copy.
            bool sorgenteDiretta = sb.BitmapPixelFormat == BitmapPixelFormat.Bgra8;
            if (sorgenteDiretta)
            {
                using (var bb = sb.LockBuffer(Windows.Graphics.Imaging.BitmapBufferAccessMode.Read))
                    if (bb.GetPlaneDescription(0).Stride != sb.PixelWidth * 4)
                        sorgenteDiretta = false;
            }
            if (!sorgenteDiretta)
                srcOwned = SoftwareBitmap.Convert(sb, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);

            var bitmapData = srcOwned ?? sb;
            int w = bitmapData.PixelWidth, h = bitmapData.PixelHeight;
            if (w <= 0 || h <= 0) { srcOwned?.Dispose(); return; }

            int needed = w * h * 4;
            lock (_frameLock)
            {
                // The slot's array is reallocated only when the frame size changes.
                if (slot.Pixel == null || slot.Pixel.Length != needed)
                    slot.Pixel = new byte[needed];
                // Pixels, size, newest-slot index and FrameTotali are updated together under the
                // lock that still grabs use.
                bitmapData.CopyToBuffer(slot.Pixel.AsBuffer());
                slot.W = w;
                slot.H = h;
                _cassettoUltimo = idx;
                FrameTotali++;
            }
            srcOwned?.Dispose();

            int useW = w, useH = h;
            // Crops to the hint's aspect when it differs by more than 1%. Example: 1920x1080 with
            // ratio 1.5 gives useH 1280, which exceeds 1080, so useH becomes 1080 and useW 1620;
            // ratio 2.0 instead gives 1920x960.
            if (_cropRatio > 0 && Math.Abs(w / (double)h - _cropRatio) / _cropRatio > 0.01)
            {
                useH = (int)(useW / _cropRatio);
                if (useH > h) { useH = h; useW = (int)(useH * _cropRatio); }
            }
            // Zoom 1.4 on that 1620x1080 crop leaves 1157x771, centered by x0/y0.
            if (_zoomFactor > 1.0)
            {
                useW = (int)(useW / _zoomFactor);
                useH = (int)(useH / _zoomFactor);
            }
            if (useW <= 0 || useH <= 0) return;
            int x0 = (w - useW) / 2, y0 = (h - useH) / 2;

            LiveEffect effect = ActiveEffect;
            bool colorA = AppConfig.FiltroColoreAttivo();

            int dw = useW, dh = useH;
            nint ptr = IntPtr.Zero;

            // With no effect, no filter, no crop and width within LATO_SCHERMO, ptr stays zero.
            // The dispatcher then copies slot.Pixel directly, with dw/dh equal to the full frame.
            if (effect != LiveEffect.None || colorA || useW != w || useH != h || useW > LATO_SCHERMO)
            {
                ptr = PreparaSchermo(slot, x0, y0, useW, useH, effect, colorA, out dw, out dh);
            }

            var pixel = slot.Pixel;
            // Label for the perf window, built from the crop size, the output size when it
            // differs, the native subtype and the effect and filter states.
            string etichetta = $"{useW}{apa.bgt.aW()}{useH}{(dw == useW ? apa.bgt.J() : $"{apa.bgt.vU()}{dw}{apa.bgt.aW()}{dh}")}{apa.bgt.ao()}{SottotipoNativo}{(effect != LiveEffect.None ? apa.bgt.aCU() : apa.bgt.J())}{(colorA ? apa.bgt.aCu() : apa.bgt.J())}";
            _perf.Converted(tStart);

            // Stato 2 keeps the slot from being claimed until the dispatcher callback releases it.
            // consegnato stops the outer finally from releasing it early.
            Volatile.Write(ref slot.Stato, 2);
            consegnato = true;

            _ = Application.Current.Dispatcher.InvokeAsync(() =>
            {
                long t0 = StreamPerfDiag.Now();
                try
                {
                    // The bitmap is rebuilt when the output size changes. Bgr32 uses 4 bytes per
                    // pixel, matching the BGRA buffer.
                    if (_liveBitmap == null || _liveBitmapW != dw || _liveBitmapH != dh)
                    {
                        _liveBitmap = new WriteableBitmap(dw, dh, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);
                        _liveBitmapW = dw;
                        _liveBitmapH = dh;
                    }
                    _liveBitmap.Lock();
                    try
                    {
                        // The byte count is computed as long. The fallback Marshal.Copy takes an
                        // int count, so it is cast there.
                        long bytes = (long)dw * dh * 4;
                        unsafe
                        {
                            if (ptr != IntPtr.Zero)
                                System.Buffer.MemoryCopy((void*)ptr, (void*)_liveBitmap.BackBuffer, bytes, bytes);
                            else
                                System.Runtime.InteropServices.Marshal.Copy(pixel, 0, _liveBitmap.BackBuffer, (int)bytes);
                        }
                        _liveBitmap.AddDirtyRect(new Int32Rect(0, 0, dw, dh));
                    }
                    finally { _liveBitmap.Unlock(); }
                    FrameReady?.Invoke(_liveBitmap);
                }
                catch (Exception ex)
                {
                    // Shares the failure counter with the capture-side catch: the first failure
                    // and every 300th are logged.
                    int n = Interlocked.Increment(ref _frameFalliti);
                    if (n == 1 || n % 300 == 0)
                        AppLogger.Warn($"{apa.bgt.aOO()}{n}{apa.bgt.XS()}{ex.GetType().Name}{apa.bgt.ao()}{ex.Message}");
                }
                finally
                {
                    // Perf stats and the decimation and rhythm checks run here on the dispatcher.
                    // The slot is released only afterwards, once its pixels are no longer read.
                    _perf.Rendered(tStart, t0);
                    if (_perf.MaybeEmit(etichetta) is { } stats)
                    {
                        AggiornaDecimazione(stats);
                        ControllaRitmo(stats, etichetta);
                    }
                    Volatile.Write(ref slot.Stato, 0);
                }
            }, DispatcherPriority.Render);
        }
        catch (Exception ex)
        {
            int n = Interlocked.Increment(ref _frameFalliti);
            if (n == 1 || n % 300 == 0)
                AppLogger.Warn($"{apa.bgt.aCV()}{n}{apa.bgt.XS()}{ex.GetType().Name}{apa.bgt.ao()}{ex.Message}");
        }
        finally
        {
            // Any early return or exception before the handoff puts the slot back to 0.
            if (!consegnato) Volatile.Write(ref slot.Stato, 0);
        }
    }

    /// <summary>
    /// Returns a cloned BGR Mat of the newest frame at full resolution, cropped to the same aspect
    /// hint and digital zoom as the live view but without display downscaling or effects. It
    /// returns null when the camera is closed or no frame exists since open. Task.Yield returns
    /// control to the caller before the copy work runs.
    /// </summary>
    public async Task<Mat?> AcquisisciFrameGrezzoAsync()
    {
        if (_capture == null) return null;
        await Task.Yield();
        Mat? bgra = null;
        Mat? bgr = null;
        // Copies under the same lock the capture thread writes with, so the frame cannot change
        // mid-copy.
        lock (_frameLock)
        {
            if (_cassettoUltimo >= 0)
            {
                var c = _cassetti[_cassettoUltimo];
                var pixel = c?.Pixel;
                if (c != null && pixel != null && c.W > 0 && c.H > 0)
                {
                    bgra = new Mat(c.H, c.W, OpenCvSharp.MatType.CV_8UC4);
                    System.Runtime.InteropServices.Marshal.Copy(pixel, 0, bgra.Data, c.W * c.H * 4);
                }
            }
        }
        if (bgra != null)
        {
            bgr = new Mat();
            Cv2.CvtColor(bgra, bgr, OpenCvSharp.ColorConversionCodes.BGRA2BGR);
            bgra.Dispose();
        }
        if (bgr == null) return null;
        int w = bgr.Width, h = bgr.Height;
        if (_cropRatio > 0 && Math.Abs(bgr.Width / (double)bgr.Height - _cropRatio) / _cropRatio > 0.01)
        {
            h = (int)(w / _cropRatio);
            if (h > bgr.Height) { h = bgr.Height; w = (int)(h * _cropRatio); }
        }
        if (_zoomFactor > 1.0)
        {
            w = (int)(w / _zoomFactor);
            h = (int)(h / _zoomFactor);
        }
        // Fallbacks keep the rectangle inside the frame; a degenerate size reverts to the whole
        // frame.
        if (w <= 0 || h <= 0) { w = bgr.Width; h = bgr.Height; }
        if (w > bgr.Width) w = bgr.Width;
        if (h > bgr.Height) h = bgr.Height;
        int x0 = (bgr.Width - w) / 2, y0 = (bgr.Height - h) / 2;
        if (x0 < 0) x0 = 0;
        if (y0 < 0) y0 = 0;
        // Clone gives the result its own pixels, since bgr is disposed on the next line.
        var crop = new Mat(bgr, new OpenCvSharp.Rect(x0, y0, w, h)).Clone();
        bgr.Dispose();
        return crop;
    }
    /// <summary>
    /// Consumed, and cleared, by the next successful open.
    /// </summary>
    public void RequestWbAutoOnOpen() => _wbResetOnNextOpen = true;
    private bool _wbResetOnNextOpen;
    /// <summary>
    /// These capability checks report false on any exception or when no capture is open.
    /// </summary>
    public bool SupportsWb { get { try { return _capture?.VideoDeviceController?.WhiteBalance.Capabilities.Supported ?? false; } catch { return false; } } }
    public bool SupportsContrast { get { try { return _capture?.VideoDeviceController?.Contrast.Capabilities.Supported ?? false; } catch { return false; } } }
    /// <summary>
    /// Maps v from -50..50 around the device default: 0 gives the default, 50 gives max, -50 gives
    /// min. Example with min 0, default 32, max 64: v 25 gives 48 and v -25 gives 16. Values beyond
    /// ±50 are clamped to the range.
    /// </summary>
    public void SetContrastNorm(int v)
    {
        try
        {
            var dc = _capture?.VideoDeviceController?.Contrast;
            if (dc == null || !dc.Capabilities.Supported) return;
            double def = dc.Capabilities.Default, lo = dc.Capabilities.Min, hi = dc.Capabilities.Max;
            double val = v >= 0 ? def + (v / 50.0) * (hi - def) : def + (v / 50.0) * (def - lo);
            dc.TrySetValue(Math.Clamp(val, lo, hi));
        }
        catch (Exception ex) { AppLogger.Silent(apa.bgt.aCv(), ex); }
    }
    public bool SupportsBrightness { get { try { return _capture?.VideoDeviceController?.Brightness.Capabilities.Supported ?? false; } catch { return false; } } }
    /// <summary>
    /// Same mapping as SetContrastNorm, applied to brightness.
    /// </summary>
    public void SetBrightnessNorm(int v)
    {
        try
        {
            var dc = _capture?.VideoDeviceController?.Brightness;
            if (dc == null || !dc.Capabilities.Supported) return;
            double def = dc.Capabilities.Default, lo = dc.Capabilities.Min, hi = dc.Capabilities.Max;
            double val = v >= 0 ? def + (v / 50.0) * (hi - def) : def + (v / 50.0) * (def - lo);
            dc.TrySetValue(Math.Clamp(val, lo, hi));
        }
        catch (Exception ex) { AppLogger.Silent(apa.bgt.aCW(), ex); }
    }
    /// <summary>
    /// Returns (0, 0, 0) when unsupported or on error; step is forced to at least 1.
    /// </summary>
    public (int min, int max, int step) WbRange()
    {
        try
        {
            var dc = _capture?.VideoDeviceController?.WhiteBalance;
            if (dc == null || !dc.Capabilities.Supported) return (0, 0, 0);
            return ((int)dc.Capabilities.Min, (int)dc.Capabilities.Max, (int)Math.Max(1, dc.Capabilities.Step));
        }
        catch { return (0, 0, 0); }
    }
    /// <summary>
    /// The first manual set, while _wbAutoRef is 0 or less, records the device's current reading so
    /// SetWbAuto can restore it later. Auto mode is then switched off and the kelvin value is
    /// clamped to the device range. Errors are swallowed.
    /// </summary>
    public void SetWbKelvin(int kelvin)
    {
        try
        {
            var dc = _capture?.VideoDeviceController?.WhiteBalance;
            if (dc == null || !dc.Capabilities.Supported) return;
            if (_wbAutoRef <= 0 && dc.TryGetValue(out double letoAttuale))
                _wbAutoRef = (int)letoAttuale;
            if (dc.Capabilities.AutoModeSupported) dc.TrySetAuto(false);
            dc.TrySetValue(Math.Clamp(kelvin, dc.Capabilities.Min, dc.Capabilities.Max));
        }
        catch { }
    }
    /// <summary>
    /// When _isObsbot is false and auto is supported, it enables auto mode. Otherwise it writes the
    /// recorded reference, or the device default if none was recorded.
    /// </summary>
    public void SetWbAuto()
    {
        try
        {
            var dc = _capture?.VideoDeviceController?.WhiteBalance;
            if (dc == null || !dc.Capabilities.Supported) return;

            if (!_isObsbot && dc.Capabilities.AutoModeSupported)
            {
                dc.TrySetAuto(true);
                return;
            }
            double valore = _wbAutoRef > 0 ? _wbAutoRef : dc.Capabilities.Default;
            dc.TrySetValue(Math.Clamp(valore, dc.Capabilities.Min, dc.Capabilities.Max));
        }
        catch (Exception ex) { AppLogger.Silent(apa.bgt.aCw(), ex); }
    }
    /// <summary>
    /// Returns 0 when unsupported, unreadable or on error.
    /// </summary>
    public int WbKelvinCorrente()
    {
        try
        {
            var dc = _capture?.VideoDeviceController?.WhiteBalance;
            if (dc == null || !dc.Capabilities.Supported) return 0;
            return dc.TryGetValue(out double v) ? (int)v : 0;
        }
        catch { return 0; }
    }

    public bool SupportsPanTilt { get { try { return _capture?.VideoDeviceController?.Pan.Capabilities.Supported ?? false; } catch { return false; } } }
    /// <summary>
    /// Kelvin read before the first manual white-balance set; 0 means none. It is not cleared on
    /// open.
    /// </summary>
    private int _wbAutoRef;
    /// <summary>
    /// Set in ApriInternoAsync from a name match; it routes automatic white balance to a value
    /// write instead of TrySetAuto.
    /// </summary>
    private bool _isObsbot;

    /// <summary>
    /// Relative move from the current reading, or from the default when unreadable, clamped to the
    /// control's range. Errors are swallowed.
    /// </summary>
    private static void SpostaControllo(MediaDeviceControl kind, double delta)
    {
        try
        {
            var dc = kind;
            if (!dc.Capabilities.Supported) return;
            double cur = dc.TryGetValue(out double letto) ? letto : dc.Capabilities.Default;
            dc.TrySetValue(Math.Clamp(cur + delta, dc.Capabilities.Min, dc.Capabilities.Max));
        }
        catch { }
    }
    public void PanBy(double delta) { var vdc = _capture?.VideoDeviceController; if (vdc != null) SpostaControllo(vdc.Pan, delta); }
    public void TiltBy(double delta) { var vdc = _capture?.VideoDeviceController; if (vdc != null) SpostaControllo(vdc.Tilt, delta); }
    /// <summary>
    /// After the first device read, each call adds to the stored _zoomTarget without reading the
    /// device again, then writes the clamped target.
    /// </summary>
    public void ZoomPtzBy(double delta)
    {
        var dc = _capture?.VideoDeviceController?.Zoom;
        if (dc == null) return;
        try
        {
            if (!dc.Capabilities.Supported) return;
            if (double.IsNaN(_zoomTarget)) _zoomTarget = dc.TryGetValue(out double v) ? v : dc.Capabilities.Default;
            _zoomTarget = Math.Clamp(_zoomTarget + delta, dc.Capabilities.Min, dc.Capabilities.Max);
            dc.TrySetValue(_zoomTarget);
        }
        catch { }
    }

    /// <summary>
    /// Position of the optical zoom as 0..100 within its range; for example, min 100, max 500 and
    /// target 300 give 50. Returns -1 when unsupported, when the range is empty or on error.
    /// </summary>
    public int ZoomPercent()
    {
        try
        {
            var dc = _capture?.VideoDeviceController?.Zoom;
            if (dc == null || !dc.Capabilities.Supported) return -1;
            double lo = dc.Capabilities.Min, hi = dc.Capabilities.Max;
            if (hi <= lo) return -1;
            double v = double.IsNaN(_zoomTarget) ? (dc.TryGetValue(out double cur) ? cur : lo) : _zoomTarget;
            return (int)Math.Round((v - lo) / (hi - lo) * 100.0);
        }
        catch { return -1; }
    }
    /// <summary>
    /// Pan and tilt are each set to 0 in their own try, so a failure on one still lets the other
    /// run.
    /// </summary>
    public void CenterPanTilt()
    {
        var vdc = _capture?.VideoDeviceController;
        if (vdc == null) return;
        try { if (vdc.Pan.Capabilities.Supported) vdc.Pan.TrySetValue(0); } catch { }
        try { if (vdc.Tilt.Capabilities.Supported) vdc.Tilt.TrySetValue(0); } catch { }
    }
    /// <summary>
    /// Case-insensitive substring match of the device name against the list below; null or empty
    /// names never match.
    /// </summary>
    public static bool IsVirtualCameraName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        foreach (var kw in VirtualCameraBlacklist)
            if (name.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }
    private static readonly string[] VirtualCameraBlacklist =
    {
        apa.bgt.aCx(),
        apa.bgt.aCY(),
        apa.bgt.aCy(),
        apa.bgt.aCZ(),
        apa.bgt.aCz(),
        apa.bgt.acA(),
        apa.bgt.aca(),
        apa.bgt.acB(),
        apa.bgt.acb(),
        apa.bgt.acC(),
        apa.bgt.acc(),
        apa.bgt.acD(),
        apa.bgt.acd(),
    };

    /// <summary>
    /// Initializes a throwaway capture to probe access. It returns true only for
    /// UnauthorizedAccessException or HRESULT 0x80070005 (E_ACCESSDENIED); any other failure
    /// returns false.
    /// </summary>
    public static async Task<bool> IsCameraAccessDeniedAsync(string? deviceId = null)
    {
        try
        {
            using var mc = new MediaCapture();
            var settings = new MediaCaptureInitializationSettings
            {
                StreamingCaptureMode = StreamingCaptureMode.Video,
            };
            if (!string.IsNullOrEmpty(deviceId))
                settings.VideoDeviceId = deviceId;
            await mc.InitializeAsync(settings);
            return false;
        }
        catch (UnauthorizedAccessException) { return true; }
        catch (Exception ex) when (ex.HResult == unchecked((int)0x80070005)) { return true; }
        catch { return false; }
    }

    /// <summary>
    /// Enumerates video capture devices, skipping names that match the virtual list unless the
    /// config shows them. Three model flags are set from name substrings. On an enumeration error,
    /// the devices gathered so far are returned.
    /// </summary>
    public static async Task<List<InfoCamera>> LeggiCamereAsync()
    {
        var list = new List<InfoCamera>();
        bool mostraVirtuali = AppConfig.MostraVirtualCameras;
        try
        {
            var all = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
            foreach (var dev in all)
            {
                if (!mostraVirtuali && IsVirtualCameraName(dev.Name))
                {
                    AppLogger.Info(apa.bgt.aOQ() + dev.Name + apa.bgt.aOq());
                    continue;
                }
                list.Add(new InfoCamera
                {
                    Nome = dev.Name,
                    DeviceId = dev.Id,
                    IsBrio = dev.Name.Contains(apa.bgt.aOR(), StringComparison.OrdinalIgnoreCase),
                    IsPocket3 = dev.Name.Contains(apa.bgt.aOr(), StringComparison.OrdinalIgnoreCase),
                    IsInsta360 = dev.Name.Contains(apa.bgt.cV(), StringComparison.OrdinalIgnoreCase),
                });
            }
        }
        catch (Exception ex) { AppLogger.Warn(apa.bgt.aOS() + ex.Message); }
        return list;
    }

    /// <summary>
    /// Opens a temporary capture, lists every format of the first color source, and sorts them
    /// widest first. Fps is the frame-rate ratio, so 30000/1001 gives about 29.97. Any failure
    /// yields the formats collected so far.
    /// </summary>
    public static async Task<List<FormatoCamera>> LeggiFormatiAsync(string deviceId)
    {
        var list = new List<FormatoCamera>();
        using var mc = new MediaCapture();
        try
        {
            await mc.InitializeAsync(new MediaCaptureInitializationSettings
            {
                VideoDeviceId = deviceId,
                StreamingCaptureMode = StreamingCaptureMode.Video,
            });
            var source = mc.FrameSources.Values.FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Color);
            if (source != null)
                foreach (var fmt in source.SupportedFormats)
                    list.Add(new FormatoCamera
                    {
                        Larghezza = fmt.VideoFormat.Width,
                        Altezza = fmt.VideoFormat.Height,
                        Fps = (double)fmt.FrameRate.Numerator / fmt.FrameRate.Denominator,
                        Sottotipo = fmt.Subtype ?? apa.bgt.J(),
                    });
        }
        catch { }
        return list
            .OrderByDescending(f => f.Larghezza)
            .ToList();
    }

    /// <summary>
    /// Caps at 60, so a 120 fps format ranks the same as a 60 fps one in the ordering below.
    /// </summary>
    internal static double FpsLimitato(Windows.Media.Capture.Frames.MediaFrameFormat fmt)
    {
        double fpsF = (double)fmt.FrameRate.Numerator / fmt.FrameRate.Denominator;
        return fpsF > 60 ? 60 : fpsF;
    }

    /// <summary>
    /// Describes a control as its min, max and step, or as unsupported.
    /// </summary>
    internal static string DescriviControllo(MediaDeviceControl control)
    {
        if (!control.Capabilities.Supported) return apa.bgt.eH();
        return $"{apa.bgt.acE()}{control.Capabilities.Min.ToString(apa.bgt.Cw())}{apa.bgt.ace()}{control.Capabilities.Max.ToString(apa.bgt.Cw())}{apa.bgt.acF()}{control.Capabilities.Step.ToString(apa.bgt.Cw())}{apa.bgt.Re()}";
    }

    /// <summary>
    /// Serialized with CloseAsync; any camera already open is closed first.
    /// </summary>
    public async Task<bool> OpenAsync(InfoCamera camera, FormatoCamera? formato = null)
    {
        await _openCloseLock.WaitAsync();
        try { return await ApriInternoAsync(camera, formato); }
        finally { _openCloseLock.Release(); }
    }

    /// <summary>
    /// Close, create and initialize the capture, and choose a format. Then set the fps throttle,
    /// reset counters, set the format and start the reader. Finally, put exposure and white balance
    /// in auto and prepare low-lag photo capture. Any failure disposes the reader and capture and
    /// returns false.
    /// </summary>
    private async Task<bool> ApriInternoAsync(InfoCamera camera, FormatoCamera? formato)
    {
        await ChiudiInternoAsync();
        _zoomTarget = double.NaN;
        _deviceLost = false;
        _isObsbot = camera?.Nome?.IndexOf(apa.bgt.CT(), StringComparison.OrdinalIgnoreCase) >= 0;
        try
        {
            _capture = new MediaCapture();
            _capture.Failed += (_, e) =>
            {
                _deviceLost = true;
                AppLogger.Warn($"{apa.bgt.aON()}{e.Code.ToString(apa.bgt.Yf())}{apa.bgt.ao()}{e.Message}{apa.bgt.aOn()}{camera.Nome}{apa.bgt.DY()}");
            };
            // CPU memory preference is what makes frames arrive as SoftwareBitmap, which
            // OnFrameArrived reads.
            await _capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                VideoDeviceId = camera.DeviceId,
                StreamingCaptureMode = StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu,
            });
            // First throws when there is no color source, which leads to the catch and a false
            // result.
            var source = _capture.FrameSources.Values.First(s =>
                s.Info.SourceKind == MediaFrameSourceKind.Color);

            // Subtype priority: SottotipoForzato first. Next is the configured preference,
            // upper-cased, when it equals either of its two accepted values. Last is the requested
            // format's subtype.
            string? sottotipoVoluto = SottotipoForzato
                ?? ((AppConfig.LiveFourCcPref == apa.bgt.M() || AppConfig.LiveFourCcPref == apa.bgt.m())
                    ? AppConfig.LiveFourCcPref.ToUpperInvariant()
                    : formato?.Sottotipo);
            IEnumerable<MediaFrameFormat> ordinati;
            // With a requested format, only its exact size is kept. The subtype filter narrows the
            // list only if something matches; if nothing has that size, fmt ends up null and the
            // open fails.
            if (formato != null)
            {
                ordinati = source.SupportedFormats.Where(f => f.VideoFormat.Width == formato.Larghezza && f.VideoFormat.Height == formato.Altezza);
                if (!string.IsNullOrEmpty(sottotipoVoluto))
                {
                    var filtrati = ordinati.Where(f => string.Equals(f.Subtype, sottotipoVoluto, StringComparison.OrdinalIgnoreCase));
                    if (filtrati.Any())
                        ordinati = filtrati;
                }
            }
            else
            {
                // Without a requested format, it takes the widest group of widths up to 1920, or
                // of all widths if none qualify. From 3840, 1920 and 1280, the 1920 group is
                // chosen.
                var entroSchermo = source.SupportedFormats.Where(f => f.VideoFormat.Width <= LATO_SCHERMO).ToList();
                ordinati = (entroSchermo.Count > 0 ? entroSchermo : source.SupportedFormats.ToList())
                    .GroupBy(f => f.VideoFormat.Width)
                    .OrderByDescending(g => g.Key).First();
            }
            string _sottotipoPreferito = sottotipoVoluto ?? apa.bgt.aCS();
            // Within the candidates: tallest first, then highest fps capped at 60, then the
            // preferred subtype.
            var fmt = ordinati.OrderByDescending(f => f.VideoFormat.Height)
                              .ThenByDescending(f => FpsLimitato(f))
                              .ThenBy(f => string.Equals(f.Subtype, _sottotipoPreferito, StringComparison.OrdinalIgnoreCase) ? 0 : 1).FirstOrDefault();
            if (fmt == null)
            {
                try { _capture?.Dispose(); } catch { }
                _capture = null;
                return false;
            }

            int _fpsVoluti = int.TryParse(AppConfig.LiveFpsPref, out var fpsP) ? fpsP : 0;
            _intervalloMinTicks = 0;
            // Example: a target of 30 and a 60 fps format search the same size and subtype for a
            // rate between 24 and 30.5. If one exists it is used; otherwise software throttling at
            // Frequency/30 ticks is enabled.
            if (_fpsVoluti > 0 && FpsLimitato(fmt) > _fpsVoluti + 0.5)
            {
                var migliore = ordinati
                    .Where(f => f.VideoFormat.Width == fmt.VideoFormat.Width
                             && f.VideoFormat.Height == fmt.VideoFormat.Height
                             && string.Equals(f.Subtype, fmt.Subtype, StringComparison.OrdinalIgnoreCase)
                             && FpsLimitato(f) <= _fpsVoluti + 0.5 && FpsLimitato(f) >= _fpsVoluti * 0.8)
                    .OrderByDescending(f => FpsLimitato(f))
                    .FirstOrDefault();
                if (migliore != null) fmt = migliore;
                else _intervalloMinTicks = Stopwatch.Frequency / _fpsVoluti;
                AppLogger.Info($"{apa.bgt.aOs()}{_fpsVoluti}{apa.bgt.wF()}"
                    + (migliore is null ? $"{apa.bgt.aOT()}{_fpsVoluti}{apa.bgt.EN()}{fmt.VideoFormat.Width}{apa.bgt.aW()}{fmt.VideoFormat.Height}{apa.bgt.aOt()}" : $"{apa.bgt.aOU()}{FpsLimitato(fmt).ToString(apa.bgt.Cw())}{apa.bgt.db()}"));
            }

            // Zero makes the first frame resync the throttle schedule to its arrival time.
            _prossimoAccetto = 0;

            _fpsAttesi = _intervalloMinTicks > 0 ? _fpsVoluti : FpsLimitato(fmt);
            _mjpgStessaMisura = source.SupportedFormats.Any(f =>
                f.VideoFormat.Width == fmt.VideoFormat.Width
                && f.VideoFormat.Height == fmt.VideoFormat.Height
                && string.Equals(f.Subtype, apa.bgt.ajB(), StringComparison.OrdinalIgnoreCase));
            _finestreDallApertura = 0;
            UltimaFinestra = null;

            // The format is set before the reader is created, and the counters are reset before
            // frames start.
            await source.SetFormatAsync(fmt);
            _fpsBuffer = 0;
            _fpsLast = 0;
            _fpsWindowStart = DateTime.UtcNow;
            _decimCounter = 0;
            _perf.Reset();
            _formatoCorrente = new FormatoCamera
            {
                Larghezza = fmt.VideoFormat.Width,
                Altezza = fmt.VideoFormat.Height,
                Fps = (double)fmt.FrameRate.Numerator / fmt.FrameRate.Denominator,
                Sottotipo = fmt.Subtype ?? apa.bgt.J(),
            };
            SottotipoNativo = (fmt.Subtype ?? apa.bgt.J()).ToUpperInvariant();
            // The reader asks for Bgra8; OnFrameArrived still converts when a frame arrives in
            // another format or with padded rows.
            _reader = await _capture.CreateFrameReaderAsync(source, Windows.Media.MediaProperties.MediaEncodingSubtypes.Bgra8);
            _reader.FrameArrived += OnFrameArrived;
            await _reader.StartAsync();
            _lastFrameTick = Environment.TickCount64;
            _cameraCorrente = camera;

            try
            {
                var vdc = _capture.VideoDeviceController;
                AppLogger.Info($"{apa.bgt.aOu()}{DescriviControllo(vdc.Pan)}{apa.bgt.aOV()}{DescriviControllo(vdc.Tilt)}{apa.bgt.aOv()}{DescriviControllo(vdc.Zoom)}");
                AppLogger.Info(apa.bgt.aOW() + DescriviControllo(vdc.Brightness) + apa.bgt.aOw() + DescriviControllo(vdc.Contrast));
                try
                {
                    var wbc = vdc.WhiteBalanceControl;
                    AppLogger.Info($"{apa.bgt.aOX()}{(!wbc.Supported ? apa.bgt.eH() : $"{apa.bgt.acE()}{wbc.Min}{apa.bgt.ace()}{wbc.Max}{apa.bgt.aOx()}{wbc.Step}{apa.bgt.aOY()}{wbc.Preset}")}{apa.bgt.aOy()}{DescriviControllo(vdc.WhiteBalance)}{apa.bgt.aOZ()}{_isObsbot}{apa.bgt.aOz()}{vdc.WhiteBalance.Capabilities.AutoModeSupported}");
                    var exp = vdc.ExposureControl;
                    AppLogger.Info(apa.bgt.aoA() + (!exp.Supported ? apa.bgt.eH() : $"{apa.bgt.aoa()}{exp.Auto}") + apa.bgt.aOy() + DescriviControllo(vdc.Exposure));
                }
                catch (Exception ex2) { AppLogger.Silent(apa.bgt.aoB(), ex2); }
            }
            catch (Exception ex) { AppLogger.Silent(apa.bgt.aob(), ex); }
            // Exposure is put in auto. White balance uses the Auto preset when WhiteBalanceControl
            // is supported, otherwise TrySetAuto unless _isObsbot is set; errors are ignored.
            try
            {
                var vdc = _capture.VideoDeviceController;
                if (vdc?.ExposureControl?.Supported == true && !vdc.ExposureControl.Auto)
                    await vdc.ExposureControl.SetAutoAsync(true);
                if (vdc?.WhiteBalanceControl?.Supported == true)
                    await vdc.WhiteBalanceControl.SetPresetAsync(Windows.Media.Devices.ColorTemperaturePreset.Auto);
                else if (!_isObsbot && vdc?.WhiteBalance?.Capabilities.AutoModeSupported == true)
                    vdc.WhiteBalance.TrySetAuto(true);
            }
            catch { }
            // A pending reset runs SetWbAuto, except when _isObsbot is set and no reference kelvin
            // was recorded.
            if (_wbResetOnNextOpen)
            {
                _wbResetOnNextOpen = false;
                if (!_isObsbot || _wbAutoRef > 0) SetWbAuto();
            }

            // Prepared for BMP; a failure leaves it null without failing the open, and
            // ChiudiInternoAsync finishes it.
            try { _lowLag = await _capture.PrepareLowLagPhotoCaptureAsync(ImageEncodingProperties.CreateBmp()); }
            catch { _lowLag = null; }
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"{apa.bgt.aoC()}{camera.Nome}{apa.bgt.aoc()}{formato?.Larghezza}{apa.bgt.au()}{formato?.Altezza}{apa.bgt.XS()}{ex.Message}");
            try { _reader?.Dispose(); } catch { }
            _reader = null;
            try { _capture?.Dispose(); } catch { }
            _capture = null;
            return false;
        }
    }

    public async Task CloseAsync()
    {
        await _openCloseLock.WaitAsync();
        try { await ChiudiInternoAsync(); }
        finally { _openCloseLock.Release(); }
    }

    /// <summary>
    /// Order matters: low-lag capture is finished first, and the handler is detached before
    /// StopAsync so no new frames enter OnFrameArrived. The reader is disposed before the capture.
    /// Clearing _cassettoUltimo makes still grabs return null until the next frame.
    /// </summary>
    private async Task ChiudiInternoAsync()
    {
        if (_lowLag != null) { try { await _lowLag.FinishAsync(); } catch { } _lowLag = null; }
        if (_reader != null)
        {
            _reader.FrameArrived -= OnFrameArrived;
            try { await _reader.StopAsync(); } catch (Exception ex) { AppLogger.Silent(apa.bgt.aOo(), ex); }
            try { _reader.Dispose(); } catch (Exception ex) { AppLogger.Silent(apa.bgt.aOP(), ex); }
            _reader = null;
        }
        if (_capture != null)
        {
            try { _capture.Dispose(); } catch (Exception ex) { AppLogger.Silent(apa.bgt.aOp(), ex); }
            _capture = null;
        }
        lock (_frameLock) { _cassettoUltimo = -1; }
    }
    /// <summary>
    /// Runs the locked close on the thread pool and waits at most 5 seconds; after a timeout it
    /// returns without the close having finished.
    /// </summary>
    public void Dispose()
    {
        Task.Run(async () => await CloseAsync()).Wait(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Per-slot buffers. Pixel holds the raw BGRA frame and Stato holds the 0/1/2 ownership state.
    /// The four Mats are reused across frames, so OpenCV reallocates them only when their size or
    /// type changes.
    /// </summary>
    private sealed class Cassetto
    {
        public byte[]? Pixel;
        public int W;
        public int H;
        public int Stato;
        public Mat Schermo = new();
        public Mat Piccolo = new();
        public Mat Bgr = new();
        public Mat Tmp = new();
    }
}
