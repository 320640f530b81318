using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Photobooth.Services;

namespace Photobooth;

/// <summary>MainWindow — certificato: i tasti delle scelte fisse, l'anteprima e gli avvisi del foglio guidato.</summary>
public partial class MainWindow
{
    // ── Tasti delle scelte fisse (fatti in RiempiPannelliCertificato) ──

    /// <summary>Preset: testi ed etichette del preset, tutti i campi di nuovo accesi.</summary>
    private void CertPreset_Click(object s, RoutedEventArgs e)
    {
        if (_certInCarica || _certWiz is not { } c || s is not Button { Tag: string preset }) return;
        ApplicaPreset(c, preset);
        // The preset turns every field back on, so the uniformed rows are laid out again.
        if (c.AdattaAlleFrasi) c.UniformaRighe();
        CertCaricaUi();
        _ = CertAggiornaAnteprima(true);
    }

    /// <summary>Tono dei testi dell'IA.</summary>
    private void CertTono_Click(object s, RoutedEventArgs e)
    {
        if (_certInCarica || _certWiz is not { } c || s is not Button { Tag: string tono }) return;
        c.Tono = tono;
        CertCaricaUi();
    }

    /// <summary>
    /// Il modo del certificato: su ogni scatto, sulla prima foto, o spento sugli scatti
    /// ("Acceso" e' la scelta evidenziata quando il certificato non e' attivo).
    /// </summary>
    private void CertModo_Click(object s, RoutedEventArgs e)
    {
        if (_certInCarica || _certWiz is not { } c || s is not Button { Tag: string modo }) return;
        c.Attivo = modo != ValoreModoAutomatico;
        c.OgniScatto = modo == ValoreModoTutto;
        EvidenziaScelta(PnlCertModo, modo);
    }

    /// <summary>Il campo scelto acceso o spento sul certificato.</summary>
    private void CertCampoAcceso_Click(object s, RoutedEventArgs e)
    {
        if (_certWiz is not { } c || s is not Button { Tag: string valore }) return;
        c.Campi[_certCampoSel].Attivo = valore == "Acceso";
        CertCaricaCampo();
        _ = CertAggiornaAnteprima(true);
    }

    /// <summary>La scritta della grafica AI su una riga o su due.</summary>
    private void CertRigheAi_Click(object s, RoutedEventArgs e)
    {
        if (s is not Button { Tag: string righe }) return;
        _certUnaRiga = righe == _iti_CertInstruzione1_Testo;
        EvidenziaScelta(PnlCertRigheAi, righe);
    }

    private void CertMaiuscolo_Click(object s, RoutedEventArgs e) => CertApplicaStile(c => c.Maiuscolo = true);

    private void CertMinuscolo_Click(object s, RoutedEventArgs e) => CertApplicaStile(c => c.Maiuscolo = false);

    /// <summary>Le frecce: il campo scelto si sposta nella direzione del tasto.</summary>
    private void CertFreccia_Click(object s, RoutedEventArgs e)
    {
        if (s is Button { Tag: string passo }) CertSpostaCampo(passo);
    }

    // Allineamento dei campi: stessa X, stessa larghezza, righe distribuite in altezza.
    private void CertUguagliaX_Click(object s, RoutedEventArgs e) => CertAllineaCampi(CertNessuna);

    private void CertUguagliaLarghezza_Click(object s, RoutedEventArgs e) => CertAllineaCampi(CertFotoRiprendi);

    private void CertDistribuisciY_Click(object s, RoutedEventArgs e) => CertAllineaCampi(CertFotoResetCorrente);

    private void CertImpagina_Click(object s, RoutedEventArgs e) => ReimpaginaCertificato();

    private void CertAdatta_Click(object s, RoutedEventArgs e) => AlternaAdatta();

    /// <summary>Logo del certificato: «Il mio logo» o «Senza logo», secondo il tasto.</summary>
    private void CertLogo_Click(object s, RoutedEventArgs e)
    {
        if (s is Button { Tag: string scelta }) CertImpostaLogo(scelta == "Il mio logo");
    }

    // ── Anteprima ──

    /// <summary>L'anteprima della cornice, con o senza il certificato, e quella della scheda Certificato.</summary>
    private void AggiornaAnteprimeCertificato()
    {
        AggiornaPreviewCertificato();
        AggiornaAnteprimaCornice();
    }

    /// <summary>
    /// Il riquadro del logo sull'anteprima (k = pixel dell'anteprima per pixel della grafica): si
    /// trascina, e al rilascio il logo resta dove lo si è messo.
    /// </summary>
    private void CertDisegnaCaselle(double k)
    {
        if (_certWiz is not { } c || LogoCertificato(c) is not { } logo) return;
        var riquadro = new Border
        {
            Width = Math.Max(8, logo.area.Width * k),
            Height = Math.Max(8, logo.area.Height * k),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xD2, 0x7A)),
            BorderThickness = new Thickness(1.5),
            Background = new SolidColorBrush(Color.FromArgb(0x10, 0xFF, 0xD2, 0x7A)),
            Cursor = System.Windows.Input.Cursors.SizeAll,
        };
        Canvas.SetLeft(riquadro, logo.area.X * k);
        Canvas.SetTop(riquadro, logo.area.Y * k);
        CanvasCertCaselle.Children.Add(riquadro);
        AbilitaTrascinamentoLogo(riquadro, c, logo.area, k);
    }

    /// <summary>Doppio clic su un campo: il suo stile nel pannello, in vista.</summary>
    private void CtVaiAStile()
    {
        CertCaricaCampo();
        PnlCertCardTesto.BringIntoView();
    }

    /// <summary>Il campo che si ridimensiona dalla sua maniglia (null se nessuno).</summary>
    private CampoCertificato? _certRidim;
    /// <summary>L'ultima posizione del mouse nello spostamento di un campo; X a 0 nel ridimensionamento.</summary>
    private Point _certOffDrag;

    /// <summary>
    /// La dimensione del testo che riempie una casella alta <paramref name="altezza"/>: come per i
    /// tasti della dimensione, la casella è alta una riga e mezza del carattere scelto più 8.
    /// </summary>
    private static double CtFontDaAltezza(string font, double altezza)
        => Math.Round(Math.Clamp((altezza - 8) / (1.5 * CertificatoRenderer.Font(font).LineSpacing), 12, 400));

    /// <summary>
    /// Le larghezze delle copie della grafica: la sua intera (che si salva comunque), quella
    /// dell'anteprima e quella delle miniature.
    /// </summary>
    private List<int> MakeSizes(Certificato c) => [MisureGraficaCertificato().dim.Width, 1520, 160];

    private void SalvaCertificato()
    {
        if (_certWiz is not { } c) return;
        try { c.Salva(); }
        catch (Exception ex) { AppLogger.Warn("Certificato non salvato: " + ex.Message); }
    }

    /// <summary>Un foglio bianco di larghezza×altezza pixel a 96 dpi.</summary>
    private static BitmapSource CartaBianca(int larghezza, int altezza)
    {
        int passo = larghezza * 4;
        var pixel = new byte[passo * altezza];
        Array.Fill(pixel, (byte)0xFF);
        var carta = BitmapSource.Create(larghezza, altezza, 96, 96, PixelFormats.Bgra32, null, pixel, passo);
        carta.Freeze();
        return carta;
    }

    // ── Avvisi ──

    /// <summary>
    /// Un avviso in basso sulla finestra, che sparisce da solo (lo stesso delle altre parti: uno
    /// nuovo prende il posto di quello ancora visibile, «key» compresa).
    /// </summary>
    private void Toast(string messaggio, bool ok = false, string? key = null) => MostraToast(messaggio, ok ? 3000 : 5000);

    // ── Licenza e rinnovo della grafica festa ──

    /// <summary>I campi della richiesta della licenza: la verifica, la chiave e la macchina.</summary>
    private static Dictionary<string, string> ParametriRichiestaLicenza() => new()
    {
        [apa.bgt.LX()] = apa.bgt.Lx(),
        [apa.bgt.LY()] = AppConfig.LicenzaKey,
        [apa.bgt.Ly()] = AppConfig.MachineId,
    };

    /// <summary>Il certificato spento resta da rifare: via l'anteprima live e la sua cornice, il foglio di nuovo libero.</summary>
    private void SbloccaUiPerRinnovoCertificato()
    {
        ChiudiAnteprimaLive();
        SincronizzaCorniceCertificato();
        AggiornaUiCertificato();
    }

    /// <summary>Il bollino del certificato nella scheda Stampa, secondo lo stato del certificato.</summary>
    private void DisegnaBollino() => AggiornaCorniceAiScatto(false);
}
