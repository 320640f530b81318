namespace Photobooth.Services;

public sealed partial class CameraService
{
    /// <summary>Attesa dopo l'apertura della webcam prima di usarla: i primi frame sono scuri.</summary>
    public const int OpenWarmupDelayMs = 400;

    private static readonly object _lockNomi = new();
    // I nomi dei dispositivi nell'ordine degli indici di OpenCV, per DirectShow e per Media Foundation.
    private static List<string> _nomiDShow = new();
    private static List<string> _nomiMsmf = new();

    /// <summary>Dispositivi video visti da DirectShow.</summary>
    public static int DShowDeviceCount { get { lock (_lockNomi) return _nomiDShow.Count; } }

    /// <summary>Dispositivi video visti da Media Foundation.</summary>
    public static int MsmfDeviceCount { get { lock (_lockNomi) return _nomiMsmf.Count; } }

    /// <summary>Registra i nomi dei dispositivi, nell'ordine in cui OpenCV li numera per ciascun backend.</summary>
    internal static void ImpostaNomiDispositivi(IEnumerable<string> dshow, IEnumerable<string> msmf)
    {
        lock (_lockNomi)
        {
            _nomiDShow = dshow.ToList();
            _nomiMsmf = msmf.ToList();
        }
    }

    /// <summary>
    /// L'indice OpenCV del dispositivo con quel nome (uguale, senza badare alle maiuscole; se non
    /// c'e', il primo che lo contiene), o -1.
    /// </summary>
    public static int GetOpenCvIndexPerNome(string nome, bool isDShow)
    {
        if (string.IsNullOrWhiteSpace(nome)) return -1;
        lock (_lockNomi)
        {
            List<string> nomi = isDShow ? _nomiDShow : _nomiMsmf;
            int indice = nomi.FindIndex(n => string.Equals(n, nome, StringComparison.OrdinalIgnoreCase));
            return indice >= 0 ? indice : nomi.FindIndex(n => n.Contains(nome, StringComparison.OrdinalIgnoreCase));
        }
    }
}
