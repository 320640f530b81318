using System.Net.Http;
using System.Windows.Media;

namespace Photobooth;

// Valori fissi e file della finestra. I percorsi e i colori li assegna il costruttore statico.
public partial class MainWindow
{
    // ─── costanti ────────────────────────────────────────────────
    /// <summary>Quanti titoli recenti di cornici si ricordano; il numero compare anche come margine e spessore in pixel.</summary>
    private const int CorniciRecentiMax = 12;
    /// <summary>Ore di tolleranza della licenza; il valore e' anche il canale pieno dei colori (255).</summary>
    private const int GracePeriodOre = 255;
    /// <summary>I pack normali, da 1 a 10 (l'11 e' a parte).</summary>
    private const int MaxPackNormali = 10;
    /// <summary>Larghezza dell'anteprima del certificato nel wizard, in pixel dello schermo.</summary>
    private const double CertAnteprimaW = 760;

    // ─── crediti (dal server, con questi valori iniziali) ────────
    private static int CreditiCostoEffettoAi;
    private static int CreditiCostoSfondo;
    private static int CreditiCostoVideo;

    /// <summary>HttpClient per i caricamenti e le chiamate al server.</summary>
    private static readonly HttpClient _uploadHttp;

    // ─── colori della barra "pronto" ─────────────────────────────
    private static readonly Color ProntoVerde;
    private static readonly Color ProntoGiallo;
    private static readonly Color ProntoRosso;
    private static readonly Color ProntoGrigio;

    // ─── file nella cartella dati ────────────────────────────────
    private static readonly string TitoliRecentiCertFile;
    private static readonly string LastRotazioneFile;
    private static readonly string LastCorniceLiveFile;
    private static readonly string ProfiloDaInviareFile;
    private static readonly string BestShotEventoFile;
    private static readonly string FotoEventoFile;
    private static readonly string ChiaveLicenzaFile;
    private static readonly string PendingKeyFile;
    private static readonly string TrialFile;
    private static readonly string AdNomeFile;
    private static readonly string AdWhatsAppFile;
    private static readonly string AdIgFile;
    private static readonly string AdFacebookFile;
    private static readonly string AdTikTokFile;
    private static readonly string AdFraseFile;
    private static readonly string AdGateFile;
    private static readonly string AdGrazieFile;
    private static readonly string AdSitoFile;
    private static readonly string AdRecensioniFile;
    private static readonly string AdLogoUrlFile;
    private static readonly string AdQrShareFile;
    private static readonly string AdQrCtaFile;
    private static readonly string AdQrWmFile;
    private static readonly string AdQrCopyTagFile;
    private static readonly string AdCtaFraseFile;

    /// <summary>Dove le fotocamere SDK salvano gli scatti e la webcam le foto singole.</summary>
    private static string CameraTempDir => Services.AppPaths.CombineDir("scatti_fotocamera");
    /// <summary>Gli scatti della raffica del Best Shot.</summary>
    private static string BestShotTempDir => Services.AppPaths.CombineDir("best_shot");
}
