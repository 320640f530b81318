using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Windows.Devices.Enumeration;

namespace Photobooth.Services;

// I nomi delle webcam negli elenchi dei backend di OpenCV: DirectShow e Media Foundation
// numerano i dispositivi ciascuno a modo suo, e la lista di Windows non coincide con nessuno
// dei due. Le mappe nome → indice si ricostruiscono quando la lista delle fotocamere cambia.
public sealed partial class CameraService
{
    private static readonly object _mappeLock = new();
    private static List<string> _nomiDShow = new();
    private static List<string> _nomiMsmf = new();

    /// <summary>Webcam viste da DirectShow all'ultima ricostruzione delle mappe.</summary>
    public static int DShowDeviceCount { get { lock (_mappeLock) return _nomiDShow.Count; } }
    /// <summary>Webcam viste da Media Foundation all'ultima ricostruzione delle mappe.</summary>
    public static int MsmfDeviceCount { get { lock (_mappeLock) return _nomiMsmf.Count; } }

    /// <summary>
    /// Indice OpenCV della webcam col nome dato nell'elenco di DirectShow o di Media Foundation;
    /// -1 se il nome non c'e'. Il confronto ignora maiuscole e spazi ai bordi.
    /// </summary>
    public static int GetOpenCvIndexPerNome(string nome, bool isDShow)
    {
        lock (_mappeLock) return IndicePerNome(isDShow ? _nomiDShow : _nomiMsmf, nome);
    }

    internal static int IndicePerNome(IReadOnlyList<string> nomi, string nome)
    {
        string cercato = nome.Trim();
        for (int i = 0; i < nomi.Count; i++)
            if (string.Equals(nomi[i].Trim(), cercato, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>Rilegge i nomi delle webcam nei due elenchi; un elenco illeggibile resta vuoto.</summary>
    public static void RicostruisciMappeIndiciOpenCv()
    {
        var dshow = new List<string>();
        var msmf = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            try { dshow = NomiDirectShow(); }
            catch (Exception ex) { AppLogger.Silent("Webcam: elenco DirectShow", ex); }
            try
            {
                // Media Foundation numera le webcam nell'ordine dell'enumerazione di Windows.
                var trovati = DeviceInformation.FindAllAsync(DeviceClass.VideoCapture).AsTask().GetAwaiter().GetResult();
                msmf = trovati.Where(d => d.IsEnabled).Select(d => d.Name).ToList();
            }
            catch (Exception ex) { AppLogger.Silent("Webcam: elenco Media Foundation", ex); }
        }
        lock (_mappeLock) { _nomiDShow = dshow; _nomiMsmf = msmf; }
        AppLogger.Info($"Webcam: {dshow.Count} in DirectShow, {msmf.Count} in Media Foundation");
    }

    // ─── elenco DirectShow (COM) ─────────────────────────────────

    private static readonly Guid ClsidSystemDeviceEnum = new("62BE5D10-60EB-11d0-BD3B-00A0C911CE86");
    private static readonly Guid CategoriaVideoInput = new("860BB310-5D01-11d0-BD3B-00A0C911CE86");
    private static readonly Guid IidPropertyBag = new("55272A00-42CB-11CE-8135-00AA004BB851");

    [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICreateDevEnum
    {
        [PreserveSig]
        int CreateClassEnumerator([In] ref Guid categoria, out IEnumMoniker? elenco, int flag);
    }

    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyBag
    {
        [PreserveSig]
        int Read([MarshalAs(UnmanagedType.LPWStr)] string nome, out object? valore, nint registroErrori);
        [PreserveSig]
        int Write([MarshalAs(UnmanagedType.LPWStr)] string nome, ref object valore);
    }

    /// <summary>I nomi nell'ordine in cui DirectShow (e quindi OpenCV con CAP_DSHOW) li numera.</summary>
    private static List<string> NomiDirectShow()
    {
        var nomi = new List<string>();
        var tipo = Type.GetTypeFromCLSID(ClsidSystemDeviceEnum);
        if (tipo == null || Activator.CreateInstance(tipo) is not ICreateDevEnum enumeratore) return nomi;
        var categoria = CategoriaVideoInput;
        // S_FALSE (1) significa categoria vuota: nessun enumeratore.
        if (enumeratore.CreateClassEnumerator(ref categoria, out var elenco, 0) != 0 || elenco == null) return nomi;
        var moniker = new IMoniker[1];
        while (elenco.Next(1, moniker, 0) == 0)
        {
            object? borsa = null;
            try
            {
                var iid = IidPropertyBag;
                moniker[0].BindToStorage(null!, null, ref iid, out borsa);
                if (borsa is IPropertyBag proprieta && proprieta.Read("FriendlyName", out var valore, 0) == 0)
                    nomi.Add(valore as string ?? "");
                else
                    nomi.Add("");
            }
            finally
            {
                if (borsa != null) Marshal.ReleaseComObject(borsa);
                Marshal.ReleaseComObject(moniker[0]);
            }
        }
        Marshal.ReleaseComObject(elenco);
        return nomi;
    }
}
