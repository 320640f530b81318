/*
 * Drives a camera through the native EDSDK from one dedicated STA thread, whose dispatcher runs
 * every SDK call. Callers on any thread go through PumpInvoke and block until the work has
 * finished there. ConnectAsync starts that thread on first use, opens a session with the first
 * camera found and registers the object, state and property callbacks. Live view runs a separate
 * loop that repeatedly asks the SDK thread for a preview JPEG and passes the decoded frames on.
 * Frames, downloaded files, exposure readings and errors all reach subscribers through BeginInvoke
 * on the UI thread. Dispose must come last: it disconnects, shuts the SDK dispatcher down and lets
 * the pump thread terminate the SDK.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EDSDKLib;

namespace Photobooth.Services;

/// <summary>
/// EDSDK nativo (DLLs Canon). Tutto sul thread STA dedicato. Live view via
/// EdsCreateEvfImageRef+EdsDownloadEvfImage; scatto: PressShutterButton (con AF, poi senza AF) con
/// ripiego su TakePicture. Download file sessione → PhotoReady. ReadExposure/Step* → ExposureChanged.
/// Dispose: InvokeShutdown dispatcher → Join pump → EdsTerminateSDK nel finally del thread.
/// </summary>
public sealed class CanonSdkService : IDisposable
{
    /// <summary>
    /// Written to the save-destination property in DoConnect so that captures come to the host,
    /// where OnObjectEvent downloads them.
    /// </summary>
    const uint SaveTo_Host = 2;

    /// <summary>
    /// All four events are raised through _ui.BeginInvoke, so handlers run on the UI thread, never
    /// on the SDK or live-view thread.
    /// </summary>
    public event Action<BitmapSource>? FrameReady;   // frame anteprima live view
    public event Action<string>? PhotoReady;         // path JPG/RAW salvato su disco host
    /// <summary>
    /// Receives the text AppConfig.Tr returns for a key such as canon_error; the raw SDK detail
    /// goes only to the log.
    /// </summary>
    public event Action<string>? Errore;
    public event Action<CanonExposure>? ExposureChanged;

    readonly Dispatcher _ui;                         // UI thread (BeginInvoke)
    Thread? _pump;
    /// <summary>
    /// Set by the pump thread only after EdsInitializeSDK succeeds; while it is null, PumpInvoke
    /// runs nothing.
    /// </summary>
    Dispatcher? _sdkDispatcher;
    /// <summary>
    /// Obtained in DoConnect and released in DoDisconnect; every use goes through the SDK thread.
    /// </summary>
    nint _camera = nint.Zero;
    /// <summary>
    /// Empty means DownloadToFile falls back to the system temp folder.
    /// </summary>
    string _saveFolder = "";
    /// <summary>
    /// These flags are volatile because the UI, live-view and SDK threads all read them.
    /// </summary>
    volatile bool _sdkInitialized;
    volatile bool _connected;
    volatile string _model = "";
    /// <summary>
    /// PumpMain sets this on success and on every failure path, so EnsurePump's wait ends without
    /// running out its 5 s timeout.
    /// </summary>
    readonly ManualResetEventSlim _ready = new(false);

    // Tengo un riferimento forte ai delegate dei callback (anti-GC): l'SDK li chiama quando vuole.
    EDSDK.EdsObjectEventHandler? _objHandler;
    EDSDK.EdsStateEventHandler? _stateHandler;
    EDSDK.EdsPropertyEventHandler? _propHandler;

    Thread? _evfThread;
    /// <summary>
    /// Cleared by StopLiveView and checked by EvfLoop before each grab.
    /// </summary>
    volatile bool _evfRunning;

    // Tabelle SDK Canon: valore della property → etichetta.
    static readonly Dictionary<uint, string> IsoTab = new()
    {
        [0x0] = "Auto ISO",  [0x40] = "ISO 80",    [0x48] = "ISO 100",   [0x4B] = "ISO 125",  [0x4D] = "ISO 160",
        [0x50] = "ISO 200",  [0x53] = "ISO 250",   [0x55] = "ISO 320",   [0x58] = "ISO 400",  [0x5B] = "ISO 500",
        [0x5D] = "ISO 640",  [0x60] = "ISO 800",   [0x63] = "ISO 1000",  [0x65] = "ISO 1250", [0x68] = "ISO 1600",
        [0x6B] = "ISO 2000", [0x6D] = "ISO 2500",  [0x70] = "ISO 3200",  [0x73] = "ISO 4000", [0x75] = "ISO 5000",
        [0x78] = "ISO 6400", [0x80] = "ISO 12800", [0x88] = "ISO 25600"
    };

    /// <summary>
    /// Lookup is by raw value only, so several values may share a label; FormatProp shows any value
    /// missing from a table in hex.
    /// </summary>
    static readonly Dictionary<uint, string> TvTab = new()
    {
        [0x0C] = "30\"",  [0x10] = "25\"",  [0x13] = "20\"",  [0x14] = "20\"",    [0x15] = "20\"",   [0x18] = "15\"",
        [0x1B] = "13\"",  [0x1C] = "10\"",  [0x1D] = "10\"",  [0x20] = "8\"",     [0x23] = "6\"",    [0x24] = "6\"",
        [0x25] = "5\"",   [0x28] = "4\"",   [0x2B] = "3.2\"", [0x2C] = "3\"",     [0x2D] = "2.5\"",  [0x30] = "2\"",
        [0x33] = "1.6\"", [0x34] = "1.5\"", [0x35] = "1.3\"", [0x38] = "1\"",     [0x3B] = "0°8",    [0x3C] = "0°7",
        [0x3D] = "0°6",   [0x40] = "0°5",   [0x43] = "0°4",   [0x44] = "0°3",     [0x45] = "1/3s",   [0x48] = "1/4",
        [0x4B] = "1/5",   [0x4C] = "1/6",   [0x4D] = "1/6",   [0x50] = "1/8",     [0x53] = "1/10",   [0x54] = "1/13",
        [0x55] = "1/13",  [0x58] = "1/15",  [0x5B] = "1/20",  [0x5C] = "1/25",    [0x5D] = "1/25",   [0x60] = "1/30",
        [0x63] = "1/40",  [0x64] = "1/45",  [0x65] = "1/50",  [0x68] = "1/60",    [0x6B] = "1/80",   [0x6C] = "1/90",
        [0x6D] = "1/100", [0x70] = "1/125", [0x73] = "1/160", [0x74] = "1/180",   [0x75] = "1/200",  [0x78] = "1/250",
        [0x7B] = "1/320", [0x7C] = "1/350", [0x7D] = "1/400", [0x80] = "1/500",   [0x83] = "1/640",  [0x84] = "1/750",
        [0x85] = "1/800", [0x88] = "1/1000",[0x8B] = "1/1250",[0x8C] = "1/1500",  [0x8D] = "1/1600", [0x90] = "1/2000",
        [0x93] = "1/2500",[0x94] = "1/3000",[0x95] = "1/3200",[0x98] = "1/4000"
    };

    static readonly Dictionary<uint, string> AvTab = new()
    {
        [0x08] = "F1.0", [0x0B] = "F1.1", [0x0C] = "F1.2", [0x0D] = "F1.2",
        [0x10] = "F1.4", [0x13] = "F1.6", [0x14] = "F1.8", [0x15] = "F1.8",
        [0x18] = "F2.0", [0x1B] = "F2.2", [0x1C] = "F2.5", [0x1D] = "F2.5",
        [0x20] = "F2.8", [0x23] = "F3.2", [0x24] = "F3.5", [0x25] = "F3.5",
        [0x28] = "F4.0", [0x2B] = "F4.5", [0x2C] = "F4.5", [0x2D] = "F5.0",
        [0x30] = "F5.6", [0x33] = "F6.3", [0x34] = "F6.3", [0x35] = "F7.1",
        [0x38] = "F8.0", [0x3B] = "F9.0", [0x3C] = "F9.0", [0x3D] = "F10.0",
        [0x40] = "F11.0", [0x43] = "F13.0", [0x44] = "F13.0", [0x45] = "F14.0",
        [0x48] = "F16.0", [0x4B] = "F18.0", [0x4C] = "F18.0", [0x4D] = "F20.0",
        [0x50] = "F22.0"
    };

    static readonly Dictionary<uint, string> EvTab = new()
    {
        [0x00] = "0.0",  [0x03] = "+0.3", [0x04] = "+0.5", [0x05] = "+0.6",
        [0x08] = "+1.0", [0x0B] = "+1.3", [0x0C] = "+1.5", [0x0D] = "+1.6",
        [0x10] = "+2.0", [0x13] = "+2.3", [0x14] = "+2.5", [0x15] = "+2.6",
        [0x18] = "+3.0",
        [0xFD] = "-0.3", [0xFC] = "-0.5", [0xFB] = "-0.6",
        [0xF8] = "-1.0", [0xF5] = "-1.3", [0xF4] = "-1.5", [0xF3] = "-1.6",
        [0xF0] = "-2.0", [0xED] = "-2.3", [0xEC] = "-2.5", [0xEB] = "-2.6",
        [0xE8] = "-3.0"
    };

    /// <summary>
    /// A value absent here, such as 7, is shown by FormatProp as "0x7".
    /// </summary>
    static readonly Dictionary<uint, string> WbTab = new()
    {
        [0] = "AWB", [1] = "☀", [2] = "☁", [3] = "💡",
        [4] = "⚡", [5] = "🌿", [6] = "💬", [8] = "WB:CUST",
        [9] = "WB:SHIFT"
    };

    public string ModelName => _model;
    public bool IsConnected => _connected;

    /// <summary>
    /// Only stores the UI dispatcher; no thread starts and no SDK call is made until the first
    /// PumpInvoke.
    /// </summary>
    public CanonSdkService(Dispatcher uiDispatcher) => _ui = uiDispatcher;

    void EnsurePump()
    {
        // The thread is never recreated, even when SDK initialization failed and the thread has
        // already ended; _pump is cleared only in Dispose.
        if (_pump != null) return;
        _pump = new Thread(PumpMain) { IsBackground = true, Name = "CanonSdk" };
        // The apartment state must be set before Start, because it cannot change afterwards.
        _pump.SetApartmentState(ApartmentState.STA);
        _pump.Start();
        // Blocks the caller for up to 5 s; if that elapses first, _sdkDispatcher may still be null
        // and the PumpInvoke that follows does nothing.
        _ready.Wait(5000);
    }

    void PumpMain()
    {
        try
        {
            // Initializing on the pump thread itself keeps EdsInitializeSDK and the
            // EdsTerminateSDK in the finally on the same thread.
            uint r = EDSDK.EdsInitializeSDK();
            if (r != EDSDK.EDS_ERR_OK)
            {
                ReportError("canon_error", $"EdsInitializeSDK fallito (0x{r:X8})");
                _ready.Set();
                return;
            }
            _sdkInitialized = true;
            // Captured only after a successful init, so a non-null _sdkDispatcher means the SDK is
            // usable.
            _sdkDispatcher = Dispatcher.CurrentDispatcher;
            _ready.Set();
            // Pumps messages here until Dispose calls InvokeShutdown; the finally below then
            // terminates the SDK.
            Dispatcher.Run();
        }
        catch (Exception ex) { ReportError("canon_error", $"Canon SDK: {ex.Message}"); _ready.Set(); }
        finally
        {
            if (_sdkInitialized)
            {
                try { EDSDK.EdsTerminateSDK(); } catch { }
                _sdkInitialized = false;
            }
        }
    }

    // Invio sincrono sul thread SDK (serializza EdsSetPropertyData / EdsSendCommand / EdsGetPropertyData).
    void PumpInvoke(Action a)
    {
        // Dispatcher.Invoke blocks until the action has run on the SDK thread, which serializes
        // all SDK calls; exceptions thrown by the action are rethrown to the caller.
        EnsurePump();
        _sdkDispatcher?.Invoke(a);
    }

    /// <summary>Variante sincrona con valore di ritorno calcolato sul thread SDK.</summary>
    T PumpInvoke<T>(Func<T> a)
    {
        EnsurePump();
        // With no dispatcher the result is default(T), which is false for TriggerShutter and null
        // for GrabEvf.
        return _sdkDispatcher == null ? default! : _sdkDispatcher.Invoke(a);
    }

    public Task<bool> ConnectAsync() => Task.Run(() =>
    {
        // Task.Run keeps the caller free while EnsurePump waits and DoConnect runs; if the SDK
        // failed to start, PumpInvoke yields false.
        try { return PumpInvoke(DoConnect); }
        catch (DllNotFoundException)
        {
            ReportError("canon_dll_missing", "EdssdkUpdateDllForMicrosoft8 non compatibile con la versione di Windows");
            return false;
        }
        catch (Exception ex) { ReportError("canon_error", $"Canon SDK: {ex.Message}"); return false; }
    });

    public void Disconnect()
    {
        // Live view stops first, while the session is still open, so resetting its output device
        // can still reach the camera.
        StopLiveView();
        if (!_sdkInitialized || _sdkDispatcher == null) return;
        try { PumpInvoke(DoDisconnect); } catch { }
    }

    public void SetSaveFolder(string folder)
    {
        _saveFolder = folder;
        // Creation errors are ignored; DownloadToFile creates the folder again before each
        // download.
        try { Directory.CreateDirectory(folder); } catch { }
    }

    // ====================================================================
    // EVENTI SDK (chiamati sul thread SDK)
    // ====================================================================
    uint OnObjectEvent(uint ev, nint obj, nint ctx)
    {
        // A transfer request passes ownership of obj to DownloadToFile, whose finally releases it;
        // the catch therefore only logs.
        if (ev == EDSDK.ObjectEvent_DirItemRequestTransfer && obj != nint.Zero)
        {
            try { DownloadToFile(obj); }
            catch (Exception ex)
            {
                AppLogger.Warn("PhotoDownload: " + ex.Message);
            }
            return EDSDK.EDS_ERR_OK;
        }
        // Objects from all other events are not used, so they are released at once.
        if (obj != nint.Zero) { try { EDSDK.EdsRelease(obj); } catch { } }
        return EDSDK.EDS_ERR_OK;
    }

    void DownloadToFile(nint dirItemRef)
    {
        nint streamRef = nint.Zero;
        try
        {
            // Every early return still reaches the finally, which releases the stream if one was
            // created and always releases the directory item.
            if (EDSDK.EdsGetDirectoryItemInfo(dirItemRef, out var info) != EDSDK.EDS_ERR_OK) return;
            var folder = string.IsNullOrEmpty(_saveFolder)
                ? Path.GetTempPath() : _saveFolder;
            try { Directory.CreateDirectory(folder); } catch { }
            // The file name comes from the camera; CreateAlways overwrites any file with the same
            // name in the folder.
            var path = Path.Combine(folder, info.szFileName);
            if (EDSDK.EdsCreateFileStream(path, EDSDK.EdsFileCreateDisposition.CreateAlways,
                EDSDK.EdsAccess.ReadWrite, out streamRef) != EDSDK.EDS_ERR_OK) return;
            if (EDSDK.EdsDownload(dirItemRef, info.Size, streamRef) != EDSDK.EDS_ERR_OK) return;
            // Sent only after a successful download; PhotoReady then gets the full path on the UI
            // thread.
            EDSDK.EdsDownloadComplete(dirItemRef);
            AppLogger.Info("PhotoDownload ok: " + path);
            _ui.BeginInvoke(() => PhotoReady?.Invoke(path));
        }
        finally
        {
            if (streamRef != nint.Zero) { try { EDSDK.EdsRelease(streamRef); } catch { } }
            try { EDSDK.EdsRelease(dirItemRef); } catch { }
        }
    }

    uint OnStateEvent(uint ev, uint param, nint ctx)
    {
        if (ev == EDSDK.StateEvent_WillSoonShutDown)
        {
            // Only this warning clears _connected; the camera handle stays until DoDisconnect, and
            // other state events are ignored.
            _connected = false;
            ReportError("canon_shutdown", "la fotocamera sta per spegnersi");
        }
        return EDSDK.EDS_ERR_OK;
    }

    uint OnPropertyEvent(uint ev, uint propId, uint param, nint ctx)
    {
        // This runs on the SDK thread, so DoReadExposure calls the SDK directly; white balance is
        // not in the list, so its changes show up only at the next explicit read or step.
        if (propId == EDSDK.PropertyID_ISOSpeed || propId == EDSDK.PropertyID_Tv
            || propId == EDSDK.PropertyID_Av || propId == EDSDK.PropertyID_ExposureCompensation
            || propId == EDSDK.PropertyID_AEMode)
        {
            // Cambio di un parametro di esposizione o della modalità: rilegge e notifica.
            try { DoReadExposure(); } catch { }
        }
        return EDSDK.EDS_ERR_OK;
    }

    // ====================================================================
    // LIVE VIEW
    // ====================================================================
    public void StartLiveView()
    {
        // Prevents a second loop and any start without an open session.
        if (!_connected || _evfRunning) return;
        // The output device is switched to the PC before the loop starts, so the first grabs
        // already have a source.
        PumpInvoke(DoStartEvf);
        _evfRunning = true;
        _evfThread = new Thread(EvfLoop) { IsBackground = true, Name = "CanonEvf" };
        _evfThread.Start();
        AppLogger.Info("Canon live view started");
    }

    public void StopLiveView()
    {
        if (!_evfRunning) return;
        _evfRunning = false;
        // Waits up to 1.5 s for EvfLoop to see the cleared flag; a grab already queued on the SDK
        // thread still runs first.
        try { _evfThread?.Join(1500); } catch { }
        _evfThread = null;
        if (_connected && _sdkInitialized)
        {
            // The error code returned by DoStopEvf is discarded.
            try { PumpInvoke(() => DoStopEvf()); } catch { }
        }
        AppLogger.Info("Canon live view stopped");
    }

    void EvfLoop()
    {
        while (_evfRunning)
        {
            byte[]? jpg = null;
            // Each frame is one blocking round trip to the SDK thread, so grabs take turns with
            // shutter and property calls instead of overlapping them.
            try { jpg = PumpInvoke(GrabEvf); }
            catch (Exception ex) { AppLogger.Silent("Evf grab", ex); }

            if (jpg != null && jpg.Length > 0)
            {
                try
                {
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    bi.StreamSource = new MemoryStream(jpg);
                    // OnLoad decodes the whole stream during EndInit, so the MemoryStream is no
                    // longer needed; Freeze then lets the bitmap be used on the UI thread.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bi.EndInit();
                    bi.Freeze();
                    _ui.BeginInvoke(() => FrameReady?.Invoke(bi));
                }
                catch (Exception ex) { AppLogger.Silent("Evf decode", ex); }
            }
            // Sleeps 25 ms after a frame and 60 ms after a failed or empty grab, so polling slows
            // while no frames arrive.
            Thread.Sleep(jpg != null ? 25 : 60);
        }
    }

    byte[]? GrabEvf()
    {
    // Checked again on the SDK thread because a shutdown warning can clear _connected while the
    // loop is still running.
    if (!_connected) return null;
    nint stream = nint.Zero, imgRef = nint.Zero;
    try
    {
        if (EDSDK.EdsCreateMemoryStream(0, out stream) != EDSDK.EDS_ERR_OK) return null;
        if (EDSDK.EdsCreateEvfImageRef(stream, out imgRef) != EDSDK.EDS_ERR_OK) return null;
        if (EDSDK.EdsDownloadEvfImage(_camera, imgRef) != EDSDK.EDS_ERR_OK) return null;
        // A zero length counts as failure, so the loop gets null rather than an empty array.
        if (EDSDK.EdsGetLength(stream, out ulong len) != EDSDK.EDS_ERR_OK || len == 0) return null;
        if (EDSDK.EdsGetPointer(stream, out IntPtr ptr) != EDSDK.EDS_ERR_OK || ptr == IntPtr.Zero) return null;
        var buf = new byte[len];
        // The bytes are copied into a managed array before the finally releases the stream that
        // owns the pointer.
        Marshal.Copy(ptr, buf, 0, (int)len);
        return buf;
    }
    finally
    {
        if (imgRef != IntPtr.Zero) { try { EDSDK.EdsRelease(imgRef); } catch { } }
        if (stream != IntPtr.Zero) { try { EDSDK.EdsRelease(stream); } catch { } }
    }
    }

    // ====================================================================
    // SCATTO — PressShutterButton con AF → senza AF → TakePicture
    // ====================================================================
    public bool TriggerShutter()
    {
        // Returns whether one of DoShutter's three commands was accepted; the picture itself
        // arrives later as a transfer request and then PhotoReady.
        if (!_connected) return false;
        return PumpInvoke(() => DoShutter());
    }

    // ====================================================================
    // LETTURA: ISO/Tv/Av/Ev/WB via EdsGetPropertyData, notificati con ExposureChanged sul thread UI.
    // ====================================================================
    public readonly record struct CanonExposure(string Iso, string Shutter, string Aperture, string Ev, string Wb);

    public void ReadExposure() { if (_connected) PumpInvoke(DoReadExposure); }

    void DoReadExposure()
    {
        if (!_connected) return;
        // Each property is read on its own; a failed read turns only that field into "—".
        string iso = FormatProp(EDSDK.PropertyID_ISOSpeed, IsoTab);
        string tv  = FormatProp(EDSDK.PropertyID_Tv, TvTab);
        string av  = FormatProp(EDSDK.PropertyID_Av, AvTab);
        string ev  = FormatProp(EDSDK.PropertyID_ExposureCompensation, EvTab);
        string wb  = FormatProp(EDSDK.PropertyID_WhiteBalance, WbTab);
        _ui.BeginInvoke(() => ExposureChanged?.Invoke(new CanonExposure(iso, tv, av, ev, wb)));
    }

    string FormatProp(uint propId, Dictionary<uint, string> tab)
    {
        if (EDSDK.EdsGetPropertyData(_camera, propId, 0, out uint v) != EDSDK.EDS_ERR_OK) return "—";
        // Example: 0x48 with IsoTab gives "ISO 100"; a value not in the table, such as 0x99, gives
        // "0x99".
        return tab.TryGetValue(v, out var s) ? s : $"0x{v:X}";
    }

    // ====================================================================
    // SCRITTURA: porta la property al valore adiacente nel descrittore (EdsGetPropertyDesc).
    // Se la fotocamera è occupata (0x81) riprova fino a 4 volte ogni 40 ms, poi rilegge i valori.
    // ====================================================================
    public void StepIso(int dir) => Step(EDSDK.PropertyID_ISOSpeed, dir);
    public void StepShutter(int dir) => Step(EDSDK.PropertyID_Tv, dir);
    public void StepAperture(int dir) => Step(EDSDK.PropertyID_Av, dir);
    public void StepEv(int dir) => Step(EDSDK.PropertyID_ExposureCompensation, dir);
    public void StepWb(int dir) => Step(EDSDK.PropertyID_WhiteBalance, dir);

    void Step(uint propId, int dir)
    {
    // dir >= 0: valore successivo nel descrittore, altrimenti precedente.
    if (!_connected) return;
    // Reading, choosing and writing all run in one SDK-thread invocation, so no other SDK call can
    // come between reading cur and writing want; the caller also waits through the retry sleeps.
    PumpInvoke(() =>
    {
    // Valore corrente.
    uint err = EDSDK.EdsGetPropertyData(_camera, propId, 0, out uint cur);

    // Fetched before the first error check so that the descriptor warning can report cur; PropDesc
    // holds the candidate values in order.
    uint errDesc = EDSDK.EdsGetPropertyDesc(_camera, propId, out EDSDK.EdsPropertyDesc desc);
    if (err != EDSDK.EDS_ERR_OK)
    {
        AppLogger.Warn($"EStato3 Step: EdsGetPropertyData 0x{propId:X4} 0x{err:X8}");
        return;
    }
    if (errDesc != EDSDK.EDS_ERR_OK || desc.NumElements <= 0)
    {
        AppLogger.Warn($"EStato3 Step: EdsGetPropertyDesc 0x{propId:X4} 0x{errDesc:X8} NumElements={desc.NumElements} cur=0x{cur:X}");
        return;
    }
    var arr = desc.PropDesc;
    // Capping n at the array length keeps the search inside PropDesc even when NumElements is
    // larger.
    int n = Math.Min(desc.NumElements, arr?.Length ?? 0);
    if (arr == null || n <= 0)
    {
        AppLogger.Warn($"EStato3 Step: PropDesc vuoto 0x{propId:X4} NumElements={desc.NumElements}");
        return;
    }

    // Indice del valore corrente nel descrittore.
    int idx = 0;
    // If cur is not in the list, idx stays 0, so a step up selects arr[1] and a step down selects
    // arr[0].
    for (int i = 0; i < n; i++) { if (arr[i] == (int)cur) { idx = i; break; } }
    int next = (idx + (dir >= 0 ? +1 : -1));
    // Example: with n = 3 and cur at index 2, a step up gives 3, clamped to 2; want then equals
    // cur and the code only re-reads.
    next = Math.Clamp(next, 0, n - 1);
    uint want = (uint)arr[next];
    if (want == cur) { DoReadExposure(); return; } // già al bordo estremo

    // Scrittura con retry se la fotocamera è occupata.
    uint se = 0;
    for (int attempt = 0; attempt < 4; attempt++)
    {
        // 4 is the byte size of the uint value being written.
        se = EDSDK.EdsSetPropertyData(_camera, propId, 0, 4, want);
        if (se != EDSDK.EDS_ERR_DEVICE_BUSY) break; // 0x81 = fotocamera occupata → retry
        // Four attempts with 40 ms after each busy reply add up to about 160 ms of sleep on the
        // SDK thread, and live-view grabs wait meanwhile.
        Thread.Sleep(40);
    }
    if (se == EDSDK.EDS_ERR_DEVICE_BUSY)
        AppLogger.Warn($"EStato3 Step: prop 0x{propId:X4} BUSY (0x81) oltre retry");
    // Rilegge e notifica i valori correnti.
    DoReadExposure();
    });
    }

    // ====================================================================
    // Helpers SDK (girano SEMPRE sul thread SDK via PumpInvoke)
    // ====================================================================
    bool DoConnect()
    {
        // Keeps an existing session rather than opening a second one.
        if (_connected) return true;
        if (EDSDK.EdsGetCameraList(out var list) != EDSDK.EDS_ERR_OK || list == nint.Zero)
        { ReportError("canon_error", "impossibile enumerare le fotocamere"); return false; }
        try
        {
            if (EDSDK.EdsGetChildCount(list, out int count) != EDSDK.EDS_ERR_OK || count == 0)
            { ReportError("canon_no_camera", "nessuna fotocamera trovata"); return false; }
            // Only the first listed camera is used; the finally releases the list but keeps the
            // child handle stored in _camera.
            if (EDSDK.EdsGetChildAtIndex(list, 0, out _camera) != EDSDK.EDS_ERR_OK || _camera == nint.Zero)
            { ReportError("canon_error", "impossibile aprire la fotocamera"); return false; }
        }
        finally { EDSDK.EdsRelease(list); }

        // The model name is optional; if this fails, _model keeps its previous value.
        if (EDSDK.EdsGetDeviceInfo(_camera, out var di) == EDSDK.EDS_ERR_OK)
            _model = di.szDeviceDescription ?? "";

        _objHandler = OnObjectEvent;
        _stateHandler = OnStateEvent;
        _propHandler = OnPropertyEvent;
        // The handlers are registered before the session opens, and the delegate fields keep them
        // alive for as long as the SDK may call them.
        EDSDK.EdsSetObjectEventHandler(_camera, EDSDK.ObjectEvent_All, _objHandler, nint.Zero);
        EDSDK.EdsSetCameraStateEventHandler(_camera, EDSDK.StateEvent_All, _stateHandler, nint.Zero);
        EDSDK.EdsSetPropertyEventHandler(_camera, EDSDK.PropertyEvent_All, _propHandler, nint.Zero);

        uint seErr = EDSDK.EdsOpenSession(_camera);
        // On failure, _camera and the handlers stay set while _connected stays false, so a later
        // DoDisconnect releases the handle without closing a session.
        if (seErr != EDSDK.EDS_ERR_OK)
        { ReportError("canon_session_failed", $"EdsOpenSession fallito (0x{seErr:X8})"); return false; }

        // Salva le foto scattate su disco host (non dentro il corpo).
        EDSDK.EdsSetPropertyData(_camera, EDSDK.PropertyID_SaveTo, 0, 4, SaveTo_Host);
        // Reports free space on the host to the camera: int.MaxValue clusters at 0x1000 bytes each
        // is a very large amount.
        var cap = new EDSDK.EdsCapacity { NumberOfFreeClusters = int.MaxValue, BytesPerSector = 0x1000, Reset = 1 };
        EDSDK.EdsSetCapacity(_camera, cap);

        // Set only after the session opened, so IsConnected never reports a camera that is only
        // half set up.
        _connected = true;
        AppLogger.Info("Canon SDK: fotocamera connessa");
        return true;
    }

    void DoDisconnect()
    {
        if (_camera != nint.Zero)
        {
            // After a shutdown warning _connected is already false, so the session is not closed
            // and only the handle is released.
            if (_connected) { try { EDSDK.EdsCloseSession(_camera); } catch { } }
            try { EDSDK.EdsRelease(_camera); } catch { }
            _camera = nint.Zero;
        }
        _connected = false;
    }

    void DoStartEvf()
    {
        uint evf = EDSDK.EvfOutputDevice_PC;
        EDSDK.EdsSetPropertyData(_camera, EDSDK.PropertyID_Evf_OutputDevice, 0, 4, evf);
    }

    /// <summary>
    /// Writes 0 to the same property that DoStartEvf set, and returns the SDK result to the caller.
    /// </summary>
    uint DoStopEvf() => EDSDK.EdsSetPropertyData(_camera, EDSDK.PropertyID_Evf_OutputDevice, 0, 4, 0);

    // Scatto: pressione completa con AF; se fallisce, senza AF; se fallisce ancora, TakePicture.
    bool DoShutter()
    {
        // 1) Pressione completa con AF, poi rilascio.
        uint err = EDSDK.EdsSendCommand(_camera, EDSDK.CameraCommand_PressShutterButton,
            (int)EDSDK.EdsShutterButton.CameraCommand_ShutterButton_Completely);
        // The release is sent whether or not the press succeeded, so the button is never left
        // held; only the press result decides.
        EDSDK.EdsSendCommand(_camera, EDSDK.CameraCommand_PressShutterButton,
            (int)EDSDK.EdsShutterButton.CameraCommand_ShutterButton_OFF);
        if (err == EDSDK.EDS_ERR_OK) return true;
        AppLogger.Warn($"Scatto: pressione completa fallita (0x{err:X8}), live view={_evfRunning}");

        // 2) Pressione completa senza AF, poi rilascio.
        err = EDSDK.EdsSendCommand(_camera, EDSDK.CameraCommand_PressShutterButton,
            (int)EDSDK.EdsShutterButton.CameraCommand_ShutterButton_Completely_NonAF);
        EDSDK.EdsSendCommand(_camera, EDSDK.CameraCommand_PressShutterButton,
            (int)EDSDK.EdsShutterButton.CameraCommand_ShutterButton_OFF);
        if (err == EDSDK.EDS_ERR_OK) return true;
        AppLogger.Warn($"Scatto: pressione senza AF fallita (0x{err:X8}), provo TakePicture");

        // 3) TakePicture.
        err = EDSDK.EdsSendCommand(_camera, EDSDK.CameraCommand_TakePicture, 0);
        // This is the last fallback, and its result becomes the method's result.
        if (err != EDSDK.EDS_ERR_OK)
            AppLogger.Warn($"Scatto: TakePicture fallito (0x{err:X8}), live view={_evfRunning}");
        return err == EDSDK.EDS_ERR_OK;
    }

    // Registra il dettaglio e notifica sul thread UI il messaggio tradotto.
    void ReportError(string key, string detail)
    {
        // The detail goes only to the log; subscribers get the translated message for the key.
        AppLogger.Warn("Canon SDK errore: " + detail);
        var msg = AppConfig.Tr(key);
        // The message is translated on the calling thread and delivered on the UI thread.
        _ui.BeginInvoke(() => Errore?.Invoke(msg));
    }

    public void Dispose()
    {
        // Disconnect still needs the SDK dispatcher, so it must run before the shutdown.
        try { Disconnect(); } catch { }
        // Ends Dispatcher.Run in PumpMain, whose finally then calls EdsTerminateSDK on the pump
        // thread.
        try { _sdkDispatcher?.InvokeShutdown(); } catch { }
        // Waits up to 2 s for the pump thread to finish terminating the SDK.
        try { _pump?.Join(2000); } catch { }
        _pump = null;
        _sdkDispatcher = null;
        // Disposed last because PumpMain may still set it until the pump thread has ended.
        _ready.Dispose();
    }
}
