using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Photobooth.Services;

namespace Photobooth;

// Effetti AI e cambio sfondo: stato della pagina effetti, costanti e piccoli aiuti comuni.
public partial class MainWindow
{
    // ── Percorsi (assegnati dal costruttore statico) ──
    private static readonly string AppDir;
    private static readonly string UltimaCartellaCorniciFile;
    private static readonly string LastFrameFile;
    private static readonly string LastLogoFile;
    private static readonly string LastLogoStandbyFile;
    private static readonly string EffettiEventoFile;

    // ── Pagina effetti: vista compatta (*24), pagine dei preferiti, pack acquistati ──
    private bool _aiVistaCompatta;
    private bool _vista24Sospesa;          // vista compatta sospesa dal pack 9
    private int _pagPreferitiCompatta;     // 0 = prima pagina dei preferiti, 1 = seconda
    private bool _bottoniInterleaved;
    private int _gestBrowserGen;
    private bool _packEffetti2Acquistato;
    private bool _packEffetti3Acquistato;
    private bool _packEffetti4Acquistato;
    private bool _packEffetti5Acquistato;
    private bool _packEffetti6Acquistato;
    private bool _packEffetti11Acquistato;

    // ── Elaborazione AI ──
    private bool _proModeAttivo;
    private string? _motoreRipiego;        // motore di riserva per il solo tentativo successivo
    private bool _aiPersaRete;             // la rete e' caduta durante l'elaborazione
    private bool _candidataUsata;          // lo scatto corrente ha gia' un risultato salvato

    // ── Sfondi e inserto ──
    private bool _sfondiAMano;             // sfondi scelti a mano: resistono alla grafica evento
    private double? _insetSavedRelX;
    private double? _insetSavedRelY;

    // ── Certificato ──
    private bool _certGraficaCambiata;
    private string? _certHolesKey;
    private int _certRigenerazioni;
    private string? _certUltimoMsg;
    private bool _certRiprovabile;

    // ── Tocco sulla griglia effetti e sulla barra dei pack ──
    private Point _effettiTouchStart;
    private bool _effettiTouchSwiped;
    private bool _effettiTouchMoved;
    private double _packTouchStartX;
    private double _packTouchLastX;
    private bool _packTouchScrolling;

    /// <summary>Spostamento minimo (px) perche' un trascinamento sia uno swipe.</summary>
    private const double EffettiSwipeMinX = 45;
    /// <summary>Quanto lo spostamento orizzontale deve superare quello verticale.</summary>
    private const double EffettiSwipeRatio = 1.5;

    /// <summary>Indice del primo bottone del secondo blocco (13 su 24): vale quanto la costante Win32 omonima.</summary>
    private const int WH_KEYBOARD_LL = 13;

    // ── Pack: testi e colori ──
    private const string CartellaAnteprimeDefault = "anteprime";
    private const string EstensioneAnteprima = ".jpg";
    private const string IconLock = "🔐 ";
    private const string NomeLockPrefix = "🔒 ";
    private const string NomeSelPrefix = "● ";
    private const string NomeUseBullet = "";
    private const string SimboloSelezione = "✓";
    private const string PrefissoBtnGestPack = "BtnGestPack";
    private const string ColoreAccentoHex = "#00F2CC";
    private const string ColoreSfondoGestPackHex = "#1A1D26";
    private const string ColoreTestoGestPackSelHex = "#0B0D12";
    private const string ChiaveStileBrowserGest = "StileCellaBrowserGest";
    /// <summary>Il carattere del browser cornici: quello di sistema dei messaggi.</summary>
    private static readonly object ChiaveFontBrowserGest = SystemFonts.MessageFontFamilyKey;

    // ── Stringhe nascoste (stand-in: ogni membro restituisce il proprio nome) ──
    private const string LS_002C79FC2CE120F9 = nameof(LS_002C79FC2CE120F9);
    private const string LS_00BD1ABD3E7F509C = nameof(LS_00BD1ABD3E7F509C);
    private const string LS_09E3475B4D4BE9EE = nameof(LS_09E3475B4D4BE9EE);
    private const string LS_192160E975DA1E0F = nameof(LS_192160E975DA1E0F);
    private const string LS_AE034693B35A0635 = nameof(LS_AE034693B35A0635);
    private const string LS_C65023DBC7AA9CB7 = nameof(LS_C65023DBC7AA9CB7);
    private const string LS_F3A4E48CBAD9CCEC = nameof(LS_F3A4E48CBAD9CCEC);
    private const string app_name = nameof(app_name);

    private static class vU
    {
        public const string D = nameof(D);
    }

    /// <summary>Testo tradotto per una chiave di risorsa.</summary>
    private static string Loc(string resKey) => AppConfig.Tr(resKey);

    private static void ScriviFileAtomico(string percorso, string contenuto) => AppPaths.ScriviAtomico(percorso, contenuto);

    /// <summary>Un'impostazione per sezione e chiave, il predefinito se non e' mai stata salvata.</summary>
    private static string Cfg(string sezione, string chiave, string predefinito) => AppConfig.LeggiVoce(sezione, chiave, predefinito);

    /// <summary>Testo su una riga sola, senza spazi ai bordi; vuoto se manca.</summary>
    private static string Sanitizza(string? testo)
        => string.IsNullOrWhiteSpace(testo) ? "" : string.Join(" ", testo.Split(new[] { '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)).Trim();

    /// <summary>Fila decorativa di tre puntini per il bottone del pack segreto.</summary>
    private static StackPanel NewStack(VerticalAlignment allineamento)
    {
        var fila = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = allineamento,
            Margin = new Thickness(0, 6, 0, 6),
            IsHitTestVisible = false
        };
        for (int i = 0; i < 3; i++)
            fila.Children.Add(new Ellipse { Width = 6, Height = 6, Margin = new Thickness(3, 0, 3, 0), Fill = new SolidColorBrush(Color.FromRgb(78, 141, 245)) });
        return fila;
    }

    /// <summary>
    /// L'anteprima ridotta alla larghezza chiesta (mai ingrandita), proporzioni mantenute; null se
    /// il file non si legge.
    /// </summary>
    private static System.Drawing.Bitmap? OptimizeIn540(string percorso, int larghezza)
    {
        try
        {
            using var sorgente = System.Drawing.Image.FromFile(percorso);
            int w = Math.Max(1, Math.Min(larghezza, sorgente.Width));
            int h = Math.Max(1, (int)Math.Round((double)sorgente.Height * w / sorgente.Width));
            var ridotta = new System.Drawing.Bitmap(w, h);
            using (var g = System.Drawing.Graphics.FromImage(ridotta))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(sorgente, 0, 0, w, h);
            }
            return ridotta;
        }
        catch (Exception ex)
        {
            AppLogger.Silent("Anteprima pack non leggibile: " + percorso, ex);
            return null;
        }
    }
}
