using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using Photobooth.Services;

namespace Photobooth;

public partial class MainWindow
{
    // ===== Editor cornice: lo stato =====

    /// <summary>La proposta dell'AI su cui si lavora (BGR), null finché non ce n'è una.</summary>
    private OpenCvSharp.Mat? _ecGrezza;
    /// <summary>L'ultima foto scattata, messa nelle finestre dell'anteprima.</summary>
    private OpenCvSharp.Mat? _ecFoto;
    /// <summary>La grafica AI del certificato (BGR).</summary>
    private OpenCvSharp.Mat? _ecCertGrezza;
    /// <summary>Il logo dell'editor (BGRA) e la sua bitmap per lo schermo.</summary>
    private OpenCvSharp.Mat? _ecLogo;
    private BitmapSource? _ecLogoBmp;
    private System.Windows.Controls.Image? _ecLogoImg;
    private string? _ecLogoPercorso;
    private bool _ecLogoOn;
    /// <summary>Il rettangolo del logo in pixel del foglio; vuoto finché non lo si calcola.</summary>
    private OpenCvSharp.Rect _ecLogoPos;
    private double _ecLogoAngolo;
    /// <summary>Alzato mentre il cursore della misura del logo si imposta da codice.</summary>
    private bool _ecLogoSync;
    /// <summary>Dove è partito il trascinamento del logo: il punto sullo schermo e il rettangolo.</summary>
    private Point _ecLogoPresa;
    private OpenCvSharp.Rect _ecLogoPartenza;

    /// <summary>La cornice PNG in ritocco (BGRA); null fuori dal ritocco dei PNG.</summary>
    private OpenCvSharp.Mat? _ecPng;
    private string _ecPngOrigine = "";
    private bool _ecPngPulito;
    /// <summary>Il colore dei buchi non usati scelto col contagocce, in ordine OpenCV.</summary>
    private OpenCvSharp.Scalar? _ecVuotoMio;
    private bool _ecContagocce;

    /// <summary>Decorazioni sopra le foto: quella scelta e quella della proposta in lavoro.</summary>
    private bool _ecSopra;
    private bool _ecPropSopra;
    /// <summary>Su una forma verticale la scritta si legge dall'alto in basso.</summary>
    private bool _ecAltoBasso;
    private CancellationTokenSource? _ecCts;
    private int _ecPagina;
    private int _ecCertPagina;
    /// <summary>La galleria del passo 3 mostra le cornici salvate invece delle proposte.</summary>
    private bool _ecMie;
    /// <summary>Lo stile com'era quando lo si è pianificato l'ultima volta.</summary>
    private string? _ecStileChiave;
    /// <summary>L'immagine di stile caricata, in base64 JPEG.</summary>
    private string? _ecStileB64;
    /// <summary>Il trascinamento di una maniglia: il punto di partenza e la finestra presa (-1: nessuna).</summary>
    private Point _ecManStart;
    private int _ecManIdx = -1;

    // Impostati nel costruttore statico.
    private static readonly string[] EcOccasioni;
    private static readonly string[] EcScritte;
    private static readonly string FormeRitoccateFile;
    private static readonly string GlifoSalva;
    private static readonly string GlifoCestino;
    private static readonly string UltimaFormaEcFile;
    private static readonly string LogoEditorFile;
    /// <summary>I nomi dei layout di serie, che non si ritoccano come PNG.</summary>
    private static readonly string[] LayoutDiFabbrica;

    /// <summary>Le cornici salvate dall'editor: la cartella e i nomi dei file.</summary>
    private static readonly string _bgCornice = Testi.CartellaCornici();
    private static readonly string _bgCarta = Testi.PrefissoCornice() + "*" + Testi.EstensionePng();
    private readonly string _logProposta = "anteprima della proposta";
    private readonly string _stTua = "ec.stato.tua";

    // ===== Misure =====

    /// <summary>Venti: il lato tondo, il margine e il carattere standard dei piccoli elementi.</summary>
    private const int FpsMinimi = 20;
    /// <summary>Il lato dei tasti tondi sopra le schede e il margine dell'anteprima del video.</summary>
    private const int VpMargine = 36;
    /// <summary>Il lato della maniglia che sposta una finestra.</summary>
    private const int AttesaColonne = 44;

    // ===== Testi e chiavi =====

    private const string Vuota = "";
    private const string Sp = " ";
    private const string SepPagine = " / ";
    private const string SepNomeFile = "_";
    private const string PuroNome = "cornice";
    private const string ImgPng = ".png";
    private const string FiltroPngFile = "PNG|*.png";
    /// <summary>I tipi delle proposte salvate.</summary>
    private const string TagCornice = "cornici";
    private const string TagCert = "certificato";
    /// <summary>Le due viste della galleria delle proposte.</summary>
    private const string EcVistaCorniceProposte = "proposte";
    private const string EcVistaMieProposte = "mie";
    /// <summary>Le due scelte delle righe del certificato.</summary>
    private const string EcCertUnaRiga = "Una riga";
    private const string EcCertDueRighe = "Due righe";
    /// <summary>Le chiavi di stili e pennelli cercati nelle risorse.</summary>
    private const string StileGhostIcona = "StileGhostIcona";
    private const string ChiaveGradienteAccento = "GradienteAccento";
    private const string GlyphFallback = "Segoe MDL2 Assets";

    // Righe del log.
    private const string LogTagCert = "certificato";
    private const string LogPngSalvato = "PNG salvato: ";
    private const string LogPngPercorso = " in ";
    private const string ErrSalvaPng = "salvataggio del PNG";
    private const string ErrScanSfondi = "elenco delle cornici salvate";
    private const string TagCardSfondo = "anteprima della cornice salvata";
    private const string ErrProposta = "apertura della proposta";
    private const string ErrLastEcShape = "ultima forma dell'editor";

    // Chiavi dei testi tradotti.
    private const string OvSalva = "ec.ov.salva";
    private const string OvCancellaProposta = "ec.ov.cancellaproposta";
    private const string OvCancellaSfondo = "ec.ov.cancellasfondo";
    private const string EcProposteCert = "ec.proposte.cert";
    private const string EcProposteLista = "ec.proposte.lista";
    private const string EcSalvaCertTitolo = "ec.salva.cert";
    private const string MsgCertSalvato = "ec.msg.certsalvato";
    private const string MsgCorniceSalvata = "ec.msg.cornicesalvata";
    private const string ErrSalvaCert = "ec.err.salvacert";
    private const string ErrSalvaCornice = "ec.err.salvacornice";
    private const string ErrPropoNonLetta = "ec.err.proposta";
    private const string EcStileCorniceTipo = "ec.vista.proposte";
    private const string EcStilePersoTipo = "ec.vista.mie";
    private const string EcStileCorniceNome = "ec.proposte.titolo";
    private const string EcStilePersoNome = "ec.mie.titolo";
    private const string EcChiediIA = "ec.stato.chiedi";
    private const string EcCambiaScritteRigen = "ec.stato.scrittecambiate";
    private const string NameSito = "ec.nome.manca";
    private const string EcPasso1Titolo = "ec.passo1";
    private const string EcPasso2Titolo = "ec.passo2";
    private const string EcPasso3Titolo = "ec.passo3";
    private const string EcPasso1Desc = "ec.passo1.desc";
    private const string EcPasso2Desc = "ec.passo2.desc";
    private const string EcPasso3DescPronta = "ec.passo3.desc.pronta";
    private const string EcPasso3DescVuota = "ec.passo3.desc.vuota";
    private const string EcAvantiTxt = "ec.avanti";
    private const string EcSalvaTxt = "ec.salva";
    private const string EcRifaiTxt = "ec.rifai";
    private const string EcCreaTxt = "ec.crea";
    private const string EcAltreCosiTxt = "ec.altrecose";
    private const string EcPngNuovaDesc = "ec.png.nuova.desc";
    private const string EcStatoStile = "ec.stato.stile";
    private const string EcStatoControllo = "ec.stato.controllo";
    private const string EcScrittaDaControllare = "ec.stato.scritta";
    private const string EcErrGenerazione = "ec.err.generazione";
    private const string EcErrPng = "ec.err.png";
    private const string EcFormaTuaScegli = "ec.formatua.scegli";

    /// <summary>La scritta automatica: la prima delle scelte.</summary>
    private static string EcScrittaAuto => EcScritte[0];

    /// <summary>Un testo tradotto dalla sua chiave.</summary>
    private static string Txt(string chiave) => AppConfig.Tr(chiave);

    /// <summary>Le scritte rimaste in sospeso alla chiusura dell'editor.</summary>
    private sealed record EcBozza(string Occasione, string Tema, string Nome, string Sotto, bool UnaRiga, string Testo);

    /// <summary>Dove si tiene la bozza delle scritte.</summary>
    private static string BozzaEcFile => AppPaths.Combine("ec_bozza.json");

    // ===== Crediti =====

    /// <summary>Crediti (o usi di prova) che non bastano per una proposta dell'AI.</summary>
    private bool CreditiInsufficientiEc
        => _isTrial ? _trialAiRemaining <= 0 : _creditiTotali >= 0 && _creditiTotali < CreditiCostoScheda;

    /// <summary>Il prezzo da mettere dopo il testo dei tasti che chiedono una proposta.</summary>
    private string PrezzoTastoEc
        => _isTrial || _creditiTotali < 0 ? Vuota : string.Format(Strings.L(" · {0} crediti", " · {0} credits"), CreditiCostoScheda);

    /// <summary>La riga col costo di una proposta, finché non c'è quello dell'ultima fatta.</summary>
    private string EcCostoInfo()
        => _isTrial
            ? string.Format(Strings.L("Prova: {0} proposte ancora", "Trial: {0} proposals left"), _trialAiRemaining)
            : _creditiTotali < 0 ? Vuota
            : string.Format(Strings.L("Ogni proposta costa {0} crediti; ne hai {1}.", "Each proposal costs {0} credits; you have {1}."),
                CreditiCostoScheda, _creditiTotali);
}
