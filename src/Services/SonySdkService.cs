/*
 * Wraps a native camera library through P/Invoke and runs three background loops against it: live
 * view frames are decoded with OpenCvSharp, rotated, center-cropped and painted into one reused
 * WriteableBitmap on the UI thread; exposure and white balance are read every 500 ms and raised
 * only when they change; saved photo paths are polled every 100 ms and raised through PhotoReady.
 * Every native call takes the shared _sdk lock, so the loops and the UI-facing setters never run
 * SDK calls concurrently. ConnectAsync must succeed first, because every Start method and setter
 * returns early while _connected is false. Dispose stops the loops before disconnecting and
 * releasing the library, and frees the unmanaged frame buffer last.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using System.IO;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Threading;
using System.Threading.Tasks;

namespace Photobooth.Services
{
    /// <summary>
    /// Wrapper C# sopra SonyCameraWrapper.dll (C++ che usa Sony Camera Remote SDK).
    ///
    /// TRE FLUSSI INDIPENDENTI:
    /// - Live view: polling a ~15 fps del buffer esposto dalla SDK, renderizzato in WPF
    /// - Scatto: pulsante Shutter S1+S2 = autofocus + foto (comando Sony nativo)
    /// - Scarico: polling ogni 100ms, ritorna path quando la SDK ha pronta una foto
    ///
    /// SICUREZZA CONTRO CRASH SILENT:
    /// - niente FireAndForget (Task.Run().ContinueWith())
    /// - Task tracciati nei campi, dispose ordinato
    /// - log strutturato
    /// </summary>
    public sealed class SonySdkService : IDisposable
    {
        // ----- signature -----
        private const string DLL = "SonyCameraWrapper.dll";

        /// <summary>
        /// Every int-returning import is read by the callers below as 0 for success and anything
        /// else as failure; a missing DLL only surfaces on the first call, as the
        /// DllNotFoundException that ConnectAsync catches.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int Sony_Init();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern void Sony_Release();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int Sony_Connect();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern void Sony_Disconnect();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int Sony_SetSaveFolder([MarshalAs(UnmanagedType.LPWStr)] string path);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int Sony_StartLiveView();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern void Sony_StopLiveView();

        /// <summary>
        /// Fills the caller's buffer with up to maxBufferSize bytes of JPEG; LvLoop treats a return
        /// in 1..LvBufferSize as a frame length and anything else as a miss.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int Sony_GetLiveViewJpeg(IntPtr output, int maxBufferSize);

        /// <summary>
        /// The seven out values are copied unchanged into ExposureInfo by GetExposure, with no
        /// rescaling of the aperture or EV bias integers.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int Sony_GetExposure(
            out int outIso, out int outShutterNum, out int outShutterDen,
            out int outFNumberX100, out int outMode, out int outEvBiasX1000,
            out int outImageSizeCode);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int Sony_SetMode(int mode);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int Sony_StepExposure(int propertyCode, int direction);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int Sony_GetWhiteBalance(out int outWbMode, out int outColorTempKelvin);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int Sony_SetWhiteBalance(int wbMode);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int Sony_SetColorTemp(int kelvin);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int Sony_SetFileTypeJpeg();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int Sony_SetImageSize(int size);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int Sony_SetPriorityToPC();

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int Sony_TriggerShutterNoWait();

        /// <summary>
        /// Writes a path into the buffer and returns its byte count; PhotoPollLoop treats zero or
        /// less as no photo ready.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int Sony_PollPhoto(IntPtr output, int maxBufferSize);

        // ----- stato -----
        private readonly Dispatcher _ui;
        /// <summary>
        /// Volatile because these flags are written by the ConnectAsync task or Disconnect and read
        /// by the background loops on other threads.
        /// </summary>
        private volatile bool _sdkInitialized;
        private volatile bool _connected;

        /// <summary>
        /// Read on every frame and normalized first, so -90 acts as 270; any value that is not a
        /// multiple of 90 leaves the frame unrotated.
        /// </summary>
        public int  RotationDegrees     { get; set; }   // 0, 90, 180, 270  (orario)
        /// <summary>
        /// Read on every frame; zero or a negative value skips cropping entirely.
        /// </summary>
        public double LiveViewCropAspect { get; set; }  // W/H target (es. 0.667 o 1.5), 0 = nessun crop

        /// <summary>Aspect W/H del buffer di live view DOPO rotazione, prima del crop.</summary>
        public double LastRotatedLvAspect { get; private set; }

        public bool IsConnected => _connected;
        /// <summary>
        /// Reflects only the managed polling task, not whether the camera itself is streaming;
        /// StartLiveView uses it to avoid starting a second loop.
        /// </summary>
        public bool IsLiveViewActive => _lvTask != null && !_lvTask.IsCompleted;

        // ----- live view -----
        private CancellationTokenSource _lvCts;
        private Task _lvTask;
        /// <summary>
        /// Set from any thread by RequestLiveViewKick and consumed by LvLoop on its next tick.
        /// </summary>
        private volatile bool _kickLvRichiesto;
        /// <summary>
        /// 4 MiB allocated once in the constructor and reused by every tick; a frame longer than
        /// this is treated as a miss rather than copied.
        /// </summary>
        private const int LvBufferSize = 4 * 1024 * 1024;
        private readonly IntPtr _lvBuffer;

        /// <summary>Frame di live view pronto (sul thread UI).</summary>
        public event Action<System.Windows.Media.Imaging.WriteableBitmap> FrameReady;

        // WriteableBitmap riusato tra frame. Stessa immagine come UIElement → niente Freeze(),
        // niente PropertyChanged, niente command manager wake-up su ogni frame.
        private System.Windows.Media.Imaging.WriteableBitmap _liveWb;
        /// <summary>
        /// Size of _liveWb; read and written only inside UI dispatcher callbacks, so no lock is
        /// needed.
        /// </summary>
        private int _liveW, _liveH;

        /// <summary>
        /// Touched only by the LvLoop thread and never reset, so the raw frame is logged once per
        /// instance, not once per StartLiveView.
        /// </summary>
        private bool _firstFrameLogged = false;

        /// <summary>
        /// Runs one tick about every 66 ms until cancelled: handle a pending kick, fetch a JPEG
        /// under the lock, decode it and hand it to ProcessAndDispatchFrame, or count a miss and
        /// restart the stream after too many.
        /// </summary>
        private void LvLoop(CancellationToken ct)
        {
            int consecutiveMisses = 0;
            // Number of consecutive empty ticks before a restart; it doubles after each restart
            // and resets to 15 once a frame arrives.
            int kickThreshold = 15;  // ~1s a 66ms per tick

            while (!ct.IsCancellationRequested)
            {
                int sleepMs = 66;

                try
                {
                    // Kick richiesto dalla UI? (dopo remove_lens)
                    if (_kickLvRichiesto)
                    {
                        // Cleared before the restart, so a request arriving meanwhile sets it
                        // again and triggers another restart on the next tick instead of being
                        // lost.
                        _kickLvRichiesto = false;
                        // Stop and Start run inside one lock so no other SDK call can slip between
                        // them; failures are swallowed so the loop keeps polling.
                        lock (_sdk)
                        {
                            try { Sony_StopLiveView(); } catch { }
                            try { Sony_StartLiveView(); } catch { }
                        }
                        consecutiveMisses = 0;
                        kickThreshold = 15;
                    }

                    int len;
                    lock (_sdk)
                    {
                        len = Sony_GetLiveViewJpeg(_lvBuffer, LvBufferSize);
                    }

                    if (len > 0 && len <= LvBufferSize)
                    {
                        consecutiveMisses = 0;
                        kickThreshold = 15;

                        // The bytes are copied out of the shared unmanaged buffer because ImDecode
                        // takes a managed array and the buffer is refilled on the next tick.
                        var jpg = new byte[len];
                        Marshal.Copy(_lvBuffer, jpg, 0, len);

                        using (var mat = OpenCvSharp.Cv2.ImDecode(jpg, OpenCvSharp.ImreadModes.Color))
                        {
                            // A JPEG that fails to decode is dropped silently and does not count
                            // as a miss, so it never triggers a restart.
                            if (mat != null && !mat.Empty())
                                ProcessAndDispatchFrame(mat);
                        }
                    }
                    else
                    {
                        consecutiveMisses++;

                        // Kick di rigenerazione se la SDK smette di consegnare frame.
                        // Un kick non fa male in condizioni normali: il tick è 66ms
                        // e il kick avviene dopo 15+ miss consecutive.
                        if (consecutiveMisses >= kickThreshold)
                        {
                            // Seconds are estimated from the tick count, e.g. 15 misses gives 0.99
                            // s; time spent inside the SDK calls is not included.
                            AppLogger.Warn(string.Format("LV: nessun frame ricevuto da {0}s, provo Stop/Start di rigenerazione",
                                (consecutiveMisses * 66) / 1000.0));
                            lock (_sdk)
                            {
                                try { Sony_StopLiveView(); } catch { }
                                try { Sony_StartLiveView(); } catch { }
                            }
                            consecutiveMisses = 0;
                            // Thresholds run 15, 30, 60, 75, 75…, so restarts come after about 1
                            // s, 2 s, 4 s and then every 5 s while no frame arrives.
                            kickThreshold = Math.Min(kickThreshold * 2, 75);  // exponential backoff max 5s
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Warn("LV loop tick: " + ex.Message);
                    // After an unexpected exception the next tick waits 250 ms instead of 66 so a
                    // persistent failure does not flood the log.
                    sleepMs = 250;
                }

                if (ct.IsCancellationRequested) break;
                // Cancelling the token makes Wait throw, and the catch leaves the loop, so
                // StopLiveView does not wait out the full delay.
                try { Task.Delay(sleepMs, ct).Wait(ct); }
                catch { break; }
            }
        }

        /// <summary>
        /// Pipeline di post-processing del frame di live view.
        ///
        /// Flusso:
        ///   1. Decode + Rotate(RotationDegrees) → canvas nel verso fisico
        ///   2. Center-crop al LiveViewCropAspect.
        /// </summary>
        private void ProcessAndDispatchFrame(OpenCvSharp.Mat input)
        {
            if (!_firstFrameLogged)
            {
                _firstFrameLogged = true;
                AppLogger.Info($"LV: primo frame raw {input.Width}x{input.Height} ch={input.Channels()} rot={RotationDegrees} crop={LiveViewCropAspect:F3}");
            }

            OpenCvSharp.Mat rotated = null;
            var workingMat = input;

            // Double modulo maps any integer into 0..359, e.g. -90 gives ((-90 % 360) + 360) % 360
            // = 270, which selects the counterclockwise rotation.
            int rot = ((RotationDegrees % 360) + 360) % 360;
            if (rot == 90 || rot == 180 || rot == 270)
            {
                // A 270-degree clockwise turn is the same as 90 degrees counterclockwise, which is
                // why 270 maps to Rotate90Counterclockwise.
                var rotFlag = rot == 90 ? OpenCvSharp.RotateFlags.Rotate90Clockwise :
                              rot == 180 ? OpenCvSharp.RotateFlags.Rotate180 :
                                           OpenCvSharp.RotateFlags.Rotate90Counterclockwise;
                rotated = new OpenCvSharp.Mat();
                OpenCvSharp.Cv2.Rotate(input, rotated, rotFlag);
                workingMat = rotated;
            }

            // Memorizza l'aspect del buffer ruotato (pre-crop) per la UI
            LastRotatedLvAspect = (double)workingMat.Width / workingMat.Height;

            OpenCvSharp.Mat cropped = null;
            double targetAspect = LiveViewCropAspect;
            if (targetAspect > 0)
            {
                int srcW = workingMat.Width, srcH = workingMat.Height;
                int cropW = srcW, cropH = srcH;
                int offX = 0, offY = 0;
                // Trims the excess dimension: 640x480 (1.333) with target 0.667 gives cropW =
                // (int)(480 * 0.667) = 320 and offX = 160; 480x640 (0.75) with target 1.5 gives
                // cropH = (int)(480 / 1.5) = 320 and offY = 160.
                if ((double)srcW / srcH > targetAspect)
                {
                    cropW = (int)(srcH * targetAspect);
                    offX = (srcW - cropW) / 2;
                }
                else
                {
                    cropH = (int)(srcW / targetAspect);
                    offY = (srcH - cropH) / 2;
                }
                // When the computed size equals the source size, no view or clone is made and the
                // frame passes through unchanged.
                if (cropW < srcW || cropH < srcH)
                {
                    // The ROI view shares memory with workingMat; Clone produces an independent
                    // Mat, so the view can be disposed at once and Data and Step describe only the
                    // cropped pixels.
                    using (var view = new OpenCvSharp.Mat(workingMat, new OpenCvSharp.Rect(offX, offY, cropW, cropH)))
                    {
                        cropped = view.Clone();
                        workingMat = cropped;
                    }
                }
            }

            int w = workingMat.Width;
            int h = workingMat.Height;
            // The pixels are copied into a managed array before the Mats are disposed, because the
            // UI callback runs later on another thread.
            int stride = (int)workingMat.Step();
            int byteCount = stride * h;
            var buffer = new byte[byteCount];
            Marshal.Copy(workingMat.Data, buffer, 0, byteCount);

            cropped?.Dispose();
            rotated?.Dispose();

            _ui.BeginInvoke(new Action(() =>
            {
                try
                {
                    // The bitmap is rebuilt only when the frame size changes, so subscribers
                    // normally get the same instance every frame; Bgr24 matches the three-channel
                    // BGR Mat from ImDecode.
                    if (_liveWb == null || _liveW != w || _liveH != h)
                    {
                        _liveWb = new System.Windows.Media.Imaging.WriteableBitmap(
                            w, h, 96, 96,
                            System.Windows.Media.PixelFormats.Bgr24, null);
                        _liveW = w;
                        _liveH = h;
                    }
                    _liveWb.WritePixels(
                        new Int32Rect(0, 0, w, h),
                        buffer,
                        stride,
                        0);
                    // Subscribers receive the shared bitmap, which the next frame overwrites in
                    // place.
                    FrameReady?.Invoke(_liveWb);
                }
                catch (Exception ex) { AppLogger.Warn("LV frame render: " + ex.Message); }
            }));
        }

        /// <summary>
        /// Starts only the managed polling loop; native live view is started by ConnectAsync and
        /// restarted by kicks inside the loop.
        /// </summary>
        public void StartLiveView()
        {
            if (!_connected) return;
            if (IsLiveViewActive) return;
            _lvCts = new CancellationTokenSource();
            _lvTask = Task.Run(() => LvLoop(_lvCts.Token));
        }

        /// <summary>
        /// Does nothing unless connected and the loop is running, so a flag set here is always
        /// consumed by a live loop.
        /// </summary>
        public void RequestLiveViewKick()
        {
            if (!_connected || !IsLiveViewActive) return;
            _kickLvRichiesto = true;
        }

        /// <summary>
        /// Cancels the loop, waits up to 500 ms for it, then stops native live view under the lock;
        /// safe to call repeatedly because each field is null-checked.
        /// </summary>
        public void StopLiveView()
        {
            try { _lvCts?.Cancel(); } catch { }
            try { _lvTask?.Wait(500); } catch { }
            _lvTask = null;
            _lvCts?.Dispose();
            _lvCts = null;
            try { lock (_sdk) Sony_StopLiveView(); } catch { }
        }

        // ----- exposure -----
        public event Action<ExposureInfo> ExposureChanged;
        private CancellationTokenSource _expoCts;
        private Task _expoTask;
        /// <summary>
        /// Every native call in the class takes this lock, serializing the SDK across the UI thread
        /// and the three loops.
        /// </summary>
        private readonly object _sdk = new object();
        /// <summary>
        /// Last values raised as events; only ExpoLoop reads and replaces them, comparing each new
        /// reading with Equals so events fire only on change.
        /// </summary>
        private ExposureInfo _lastExposure = new ExposureInfo();
        private WhiteBalanceInfo _lastWb = new WhiteBalanceInfo();

        /// <summary>
        /// Returns null when not connected or when the native call reports failure, so callers
        /// treat null as no reading.
        /// </summary>
        public ExposureInfo GetExposure()
        {
            if (!_connected) return null;
            int iso, sn, sd, fn, md, ev, isc;
            int rc;
            lock (_sdk) { rc = Sony_GetExposure(out iso, out sn, out sd, out fn, out md, out ev, out isc); }
            if (rc != 0) return null;
            return new ExposureInfo
            {
                Iso = iso, ShutterNum = sn, ShutterDen = sd,
                FNumberX100 = fn, Mode = md, EvBiasX1000 = ev, ImageSizeCode = isc
            };
        }

        /// <summary>
        /// Same guard as StartLiveView: requires a connection and refuses to start a second loop
        /// while one is running.
        /// </summary>
        public void StartExposurePolling()
        {
            if (!_connected) return;
            if (_expoTask != null && !_expoTask.IsCompleted) return;
            _expoCts = new CancellationTokenSource();
            _expoTask = Task.Run(() => ExpoLoop(_expoCts.Token));
        }

        public void StopExposurePolling()
        {
            try { _expoCts?.Cancel(); } catch { }
            try { _expoTask?.Wait(500); } catch { }
            _expoTask = null;
            _expoCts?.Dispose();
            _expoCts = null;
        }

        /// <summary>
        /// Every 500 ms reads exposure and then white balance; an exception in either skips the
        /// rest of that tick and is only logged.
        /// </summary>
        private void ExpoLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var info = GetExposure();
                    // info is a fresh local each iteration, so the queued UI callback raises
                    // exactly the value read on this tick.
                    if (info != null && !info.Equals(_lastExposure))
                    {
                        _lastExposure = info;
                        _ui.BeginInvoke(new Action(() => ExposureChanged?.Invoke(info)));
                    }

                    var wb = GetWhiteBalance();
                    if (wb != null && !wb.Equals(_lastWb))
                    {
                        _lastWb = wb;
                        _ui.BeginInvoke(new Action(() => WhiteBalanceChanged?.Invoke(wb)));
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Warn("ExpoLoop: " + ex.Message);
                }

                if (ct.IsCancellationRequested) break;
                try { Task.Delay(500, ct).Wait(ct); }
                catch { break; }
            }
        }

        public bool SetMode(int mode)
        {
            if (!_connected) return false;
            lock (_sdk) { return Sony_SetMode(mode) == 0; }
        }

        public bool StepExposure(int propertyCode, int direction)
        {
            if (!_connected) return false;
            lock (_sdk) { return Sony_StepExposure(propertyCode, direction) == 0; }
        }

        /// <summary>
        /// Each helper passes a fixed property code to StepExposure and forwards direction
        /// unchanged.
        /// </summary>
        public bool StepIso(int direction) => StepExposure(0x0104, direction);
        public bool StepShutter(int direction) => StepExposure(0x0103, direction);
        public bool StepAperture(int direction) => StepExposure(0x0100, direction);
        public bool StepEvBias(int direction) => StepExposure(0x0101, direction);

        // ----- white balance -----
        public enum WhiteBalanceMode
        {
            /// <summary>
            /// Values are cast to int and sent to Sony_SetWhiteBalance; FormatMode decodes the same
            /// numbers, plus 0x0020, which this enum does not list.
            /// </summary>
            Auto = 0x00,
            Daylight = 0x0011,
            Shade = 0x0012,
            Cloudy = 0x0013,
            Tungsten = 0x0014,
            Fluorescent_WarmWhite = 0x0021,
            Fluorescent_CoolWhite = 0x0022,
            Fluorescent_DayWhite = 0x0023,
            Fluorescent_Daylight = 0x0024,
            Flash = 0x0030,
            ColorTemp = 0x0100,
            Custom1 = 0x0101,
            Custom2 = 0x0102,
            Custom3 = 0x0103,
        }

        public sealed class WhiteBalanceInfo : IEquatable<WhiteBalanceInfo>
        {
            /// <summary>
            /// -1 means not yet read: FormatMode shows "--", and the initial _lastWb holds -1 so
            /// the first real reading differs from it.
            /// </summary>
            public int WbMode = -1;
            public int ColorTempKelvin = -1;

            public string FormatMode()
            {
                switch (WbMode)
                {
                    case -1: return "--";
                    case 0x00: return Photobooth.AppText.SonyWbAuto;
                    case 0x0011: return Photobooth.AppText.SonyWbDaylight;
                    case 0x0012: return Photobooth.AppText.SonyWbShade;
                    case 0x0013: return Photobooth.AppText.SonyWbCloudy;
                    case 0x0014: return Photobooth.AppText.SonyWbTungsten;
                    case 0x0020: return "Fluorescent";
                    case 0x0021: return Photobooth.AppText.SonyWbFluorescentWarm;
                    case 0x0022: return Photobooth.AppText.SonyWbFluorescentCool;
                    case 0x0023: return Photobooth.AppText.SonyWbFluorescentDay;
                    case 0x0024: return Photobooth.AppText.SonyWbFluorescentDaylight;
                    case 0x0030: return Photobooth.AppText.SonyWbFlash;
                    // Shows the kelvin value when it is positive, e.g. 5500 becomes "5500 "
                    // followed by the localized unit; otherwise the generic color-temperature
                    // label.
                    case 0x0100:
                        return ColorTempKelvin <= 0
                            ? Photobooth.AppText.SonyWbColorTemp
                            : $"{ColorTempKelvin} {Photobooth.AppText.SonyKelvinUnit}";
                    case 0x0101: return Photobooth.AppText.SonyWbCustom1;
                    case 0x0102: return Photobooth.AppText.SonyWbCustom2;
                    case 0x0103: return Photobooth.AppText.SonyWbCustom3;
                    // Unknown codes fall back to hex, e.g. 0x0031 becomes "WB 0x0031".
                    default: return $"WB 0x{WbMode:X4}";
                }
            }

            /// <summary>
            /// Compares both fields, so a kelvin change in color-temperature mode raises
            /// WhiteBalanceChanged even though the mode stays the same.
            /// </summary>
            public bool Equals(WhiteBalanceInfo o)
                => o != null && WbMode == o.WbMode && ColorTempKelvin == o.ColorTempKelvin;
            public override bool Equals(object obj) => obj is WhiteBalanceInfo info && Equals(info);
            public override int GetHashCode() => HashCode.Combine(WbMode, ColorTempKelvin);
        }

        public event Action<WhiteBalanceInfo> WhiteBalanceChanged;

        public WhiteBalanceInfo GetWhiteBalance()
        {
            if (!_connected) return null;
            int wb, ct;
            int rc;
            lock (_sdk) { rc = Sony_GetWhiteBalance(out wb, out ct); }
            if (rc != 0) return null;
            return new WhiteBalanceInfo { WbMode = wb, ColorTempKelvin = ct };
        }

        public bool SetWhiteBalance(WhiteBalanceMode mode)
        {
            if (!_connected) return false;
            lock (_sdk) { return Sony_SetWhiteBalance((int)mode) == 0; }
        }

        public bool SetColorTemp(int kelvin)
        {
            if (!_connected) return false;
            lock (_sdk) { return Sony_SetColorTemp(kelvin) == 0; }
        }

        /// <summary>
        /// Reuses StepExposure with a different property code, so it has the same connection guard
        /// and success test.
        /// </summary>
        public bool StepColorTemp(int direction) => StepExposure(0x0115, direction);

        // =========================================================================
        // Image size
        // =========================================================================
        public enum ImageSize
        {
            /// <summary>
            /// Cast to int and passed unchanged to Sony_SetImageSize.
            /// </summary>
            L = 0x01,
            M = 0x02,
            S = 0x03,
            VGA = 0x04,
        }

        /// <summary>
        /// Forza il file type JPEG (evita che la camera salvi RAW principale).
        /// </summary>
        public bool ForceJpegFileType()
        {
            if (!_connected) return false;
            lock (_sdk) { return Sony_SetFileTypeJpeg() == 0; }
        }

        /// <summary>
        /// Imposta la dimensione immagine della camera (L/M/S/VGA).
        /// Permette di ottimizzare il tempo di scatto e scarico.
        /// </summary>
        public bool SetImageSize(ImageSize size)
        {
            if (!_connected) return false;
            lock (_sdk) { return Sony_SetImageSize((int)size) == 0; }
        }

        /// <summary>
        /// Forza la camera in "PC Remote Priority".
        /// </summary>
        public bool ForcePcRemotePriority()
        {
            if (!_connected) return false;
            lock (_sdk) { return Sony_SetPriorityToPC() == 0; }
        }

        /// <summary>
        /// Comando di scatto Sony standard (S1+S2).
        /// Autofocus + scatto insieme.
        /// </summary>
        public bool TriggerShutter()
        {
            if (!_connected) return false;
            // The return value only reports whether the command was accepted; the saved file is
            // picked up later by PhotoPollLoop and arrives through PhotoReady.
            lock (_sdk) { return Sony_TriggerShutterNoWait() == 0; }
        }

        // =========================================================================================

        public event Action<string> Errore;

        /// <summary>
        /// The dispatcher is used for every event this class raises; the frame buffer allocated
        /// here lives until Dispose.
        /// </summary>
        public SonySdkService(Dispatcher uiDispatcher)
        {
            _ui = uiDispatcher;
            _lvBuffer = Marshal.AllocHGlobal(LvBufferSize);
        }

        /// <summary>Init SDK + connette + avvia live view.</summary>
        public Task<bool> ConnectAsync() => Task.Run(() =>
        {
            // Runs on the thread pool: initializes the library once per instance, connects, then
            // starts native live view; every failure is reported through Errore and returns false.
            try
            {
                if (!_sdkInitialized)
                {
                    int rc;
                    lock (_sdk) { rc = Sony_Init(); }
                    if (rc != 0)
                    {
                        ReportErrore(Photobooth.AppText.SonyErrInitTitle, string.Format(Photobooth.AppText.SonyErrInitBody, rc));
                        return false;
                    }
                    // Stays true after a failed Connect, so a retry skips Init and only
                    // reconnects.
                    _sdkInitialized = true;
                }

                int src;
                lock (_sdk) { src = Sony_Connect(); }
                if (src != 0)
                {
                    ReportErrore(Photobooth.AppText.SonyErrConnectTitle, string.Format(Photobooth.AppText.SonyErrConnectBody, src));
                    return false;
                }
                _connected = true;

                int lvrc;
                lock (_sdk) { lvrc = Sony_StartLiveView(); }
                // A live view failure is only logged and still returns true, because shooting and
                // downloading can work without it.
                if (lvrc != 0)
                {
                    AppLogger.Warn($"SDK connesso ma Sony_StartLiveView rc={lvrc} (modalità corrente forse non supporta LV, ma restiamo connessi per scatto/scarico)");
                }
                return true;
            }
            catch (DllNotFoundException)
            {
                ReportErrore(Photobooth.AppText.SonyErrDllTitle, Photobooth.AppText.SonyErrDllBody);
                return false;
            }
            catch (Exception ex)
            {
                ReportErrore(Photobooth.AppText.SonyErrConnectTitle, ex.Message);
                return false;
            }
        });

        public void Disconnect()
        {
            // Stops only live view; the exposure and photo loops are left running, and after
            // _connected is cleared GetExposure and GetWhiteBalance return null, so ExpoLoop
            // raises nothing.
            StopLiveView();
            if (_connected)
            {
                try { lock (_sdk) Sony_Disconnect(); } catch { }
                _connected = false;
            }
        }

        // =========================================================================================
        // SET SAVE FOLDER
        // =========================================================================================

        public bool SetSaveFolder(string folderPath)
        {
            if (!_connected) return false;
            try
            {
                // The folder is created before the SDK sees it; an invalid path throws here and is
                // returned as false.
                Directory.CreateDirectory(folderPath);
                int rc;
                // The path is marshalled as a UTF-16 wide string.
                lock (_sdk) { rc = Sony_SetSaveFolder(folderPath); }
                if (rc != 0)
                {
                    AppLogger.Warn($"SetSaveFolder({folderPath}) rc={rc}");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("SetSaveFolder exception: " + ex.Message);
                return false;
            }
        }

        // =========================================================================================
        // FLUSSO SCATTO + SCARICO
        // =========================================================================================

        public event Action<string> PhotoReady;

        private CancellationTokenSource _photoCts;
        private Task _photoTask;

        public void StartPhotoPolling()
        {
            if (!_connected) return;
            if (_photoTask != null && !_photoTask.IsCompleted) return;
            _photoCts = new CancellationTokenSource();
            _photoTask = Task.Run(() => PhotoPollLoop(_photoCts.Token));
        }

        public void StopPhotoPolling()
        {
            try { _photoCts?.Cancel(); } catch { }
            try { _photoTask?.Wait(500); } catch { }
            _photoTask = null;
            _photoCts?.Dispose();
            _photoCts = null;
        }

        private void PhotoPollLoop(CancellationToken ct)
        {
            // A 1024-byte path buffer is allocated per loop run and freed in the finally block, so
            // cancelling or throwing cannot leak it.
            var pathBuf = Marshal.AllocHGlobal(1024);
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        int n;
                        lock (_sdk) { n = Sony_PollPhoto(pathBuf, 1024); }
                        if (n > 0)
                        {
                            // Reads exactly n bytes as ANSI text; a path containing a NUL would
                            // come out empty and be skipped.
                            var path = Marshal.PtrToStringAnsi(pathBuf, n);
                            if (!string.IsNullOrEmpty(path))
                            {
                                // path is a fresh local each iteration, so every path returned by
                                // the SDK is raised once, on the UI thread.
                                _ui.BeginInvoke(new Action(() => PhotoReady?.Invoke(path)));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warn("PhotoPollLoop: " + ex.Message);
                    }
                    if (ct.IsCancellationRequested) break;
                    try { Task.Delay(100, ct).Wait(ct); }
                    catch { break; }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(pathBuf);
            }
        }

        private void ReportErrore(string titolo, string dettaglio)
        {
            AppLogger.Warn("SDK broker: " + dettaglio);
            // Only the title is translated and shown to subscribers; the detail text goes to the
            // log.
            var msg = Photobooth.AppConfig.Tr.Invoke(titolo);
            _ui.BeginInvoke(new Action(() => Errore?.Invoke(msg)));
        }

        public void Dispose()
        {
            // The loops are stopped first so no background thread calls the SDK during disconnect
            // and release; the unmanaged frame buffer is freed last, after LvLoop has stopped
            // using it.
            StopPhotoPolling();
            StopExposurePolling();
            StopLiveView();
            Disconnect();
            if (_sdkInitialized)
            {
                try { lock (_sdk) Sony_Release(); } catch { }
                _sdkInitialized = false;
            }
            if (_lvBuffer != IntPtr.Zero)
                Marshal.FreeHGlobal(_lvBuffer);
        }
    }
}
