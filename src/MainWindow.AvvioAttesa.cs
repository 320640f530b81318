using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using Photobooth.Services;

namespace Photobooth;

// Le scene d'attesa: quella del video (la foto con lo zoom, la luce che passa e il filmato di
// sfondo) e quella dell'elaborazione AI (la foto che si scioglie in particelle e torna nuova).
public partial class MainWindow
{
    // ── scena del video ──
    /// <summary>La foto per cui la scena e' aperta; null = scena chiusa.</summary>
    private string? _attVideoFoto;
    private double _attVideoT;
    private TimeSpan _attVideoUltimo;
    /// <summary>Il fotogramma di sfondo da mostrare (arriva quando il filmato e' letto).</summary>
    private BitmapSource? _attSfondoBmp;
    /// <summary>La lettura del filmato di sfondo: parte una volta sola e si riusa.</summary>
    private Task<List<byte[]>>? _attVideoCaricamento;
    /// <summary>I fotogrammi del filmato di sfondo in JPEG, letti una volta per tutto il processo.</summary>
    private static List<byte[]>? _attVideoFotogrammi;

    // ── scena dell'elaborazione AI ──
    private bool _attAttiva;
    private bool _attPreparata;
    private bool _attRitorno;
    private bool _attDopoVisibile;
    private bool _attTitoloVisibile;
    /// <summary>Quanta parte della foto si e' gia' staccata, da 0 a 1.</summary>
    private double _attProgresso;
    private double _attT;
    private double _attTRitorno;
    private TimeSpan _attUltimo;
    /// <summary>Lo strato della luce (a meta' risoluzione) e il foglio della foto.</summary>
    private WriteableBitmap? _attLuce;
    private WriteableBitmap? _attFoglio;
    /// <summary>Colonne e righe delle celle e lato di una cella in pixel.</summary>
    private int _attCo;
    private int _attRi;
    private int _attPasso;
    /// <summary>Il riquadro del foglio nella scena.</summary>
    private System.Windows.Rect _attBox;
    /// <summary>I colori BGRA delle celle, prima (foto originale) e dopo (risultato).</summary>
    private byte[]? _attColPrima;
    private byte[]? _attColDopo;
    /// <summary>L'ordine in cui le celle si staccano, e quante se ne sono staccate.</summary>
    private int[]? _attOrdine;
    private int _attRilasciate;
    /// <summary>Si completa quando il ritorno delle particelle e' finito.</summary>
    private TaskCompletionSource<bool>? _attFine;
    /// <summary>Durata del ritorno: particelle, foto nuova (da 2 s) e titolo (da 2,3 s per 0,6 s).</summary>
    private const double AttesaRitornoSecondi = 3.0;

    /// <summary>
    /// Il tempo della scena: sullo sfondo va il fotogramma del filmato che gli corrisponde, in
    /// ciclo, appena il filmato e' stato letto.
    /// </summary>
    private void AggiornaSfondoAttesa(double t)
    {
        if (_attVideoCaricamento is not { IsCompletedSuccessfully: true } lettura) return;
        List<byte[]> fotogrammi = lettura.Result;
        if (fotogrammi.Count == 0) return;
        int indice = (int)(t * AttesaVideoFps) % fotogrammi.Count;
        if (indice == _attSfondoIdx) return;
        _attSfondoIdx = indice;
        _attSfondoBmp = BitmapHelper.DaDati(fotogrammi[indice]);
    }

    /// <summary>
    /// Legge il filmato e ne tiene i fotogrammi in JPEG, al massimo 960 px di larghezza; un file
    /// che manca o non si apre da' un elenco vuoto.
    /// </summary>
    private static List<byte[]> LeggiFotogrammiVideo(string video)
    {
        var fotogrammi = new List<byte[]>();
        if (!File.Exists(video)) return fotogrammi;
        try
        {
            using var lettore = new VideoCapture(video);
            using var fotogramma = new Mat();
            using var ridotto = new Mat();
            while (lettore.Read(fotogramma) && !fotogramma.Empty())
            {
                Mat daScrivere = fotogramma;
                if (fotogramma.Width > 960)
                {
                    Cv2.Resize(fotogramma, ridotto, new OpenCvSharp.Size(960, fotogramma.Height * 960 / fotogramma.Width), 0, 0, InterpolationFlags.Area);
                    daScrivere = ridotto;
                }
                Cv2.ImEncode(".jpg", daScrivere, out byte[] jpeg, new ImageEncodingParam(ImwriteFlags.JpegQuality, 85));
                fotogrammi.Add(jpeg);
            }
        }
        catch (Exception ex) { AppLogger.Silent("scena attesa: lettura del filmato", ex); }
        return fotogrammi;
    }

    /// <summary>
    /// La scena AI parte quando l'attesa dell'elaborazione compare e si ferma quando sparisce: il
    /// foglio si prepara al primo fotogramma che ha una misura.
    /// </summary>
    private void ScenaAttesaAI_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        CompositionTarget.Rendering -= AttesaAI_Rendering;
        if (!ScenaAttesaAI.IsVisible)
        {
            _attAttiva = false;
            _attFine?.TrySetResult(true);
            _attPart.Clear();
            _attFoglio = null;
            _attLuce = null;
            AttesaFoglio.Source = null;
            AttesaLuce.Source = null;
            AttesaDopo.Source = null;
            return;
        }
        _attAttiva = true;
        _attPreparata = false;
        _attRitorno = false;
        _attDopoVisibile = false;
        _attTitoloVisibile = false;
        _attProgresso = 0;
        _attT = 0;
        _attUltimo = TimeSpan.Zero;
        _attColDopo = null;
        _attFine = null;
        _attPart.Clear();
        AttesaFoglio.Visibility = Visibility.Visible;
        AttesaOmbra.Visibility = Visibility.Visible;
        AttesaDopo.BeginAnimation(UIElement.OpacityProperty, null);
        AttesaDopo.Opacity = 0;
        AttesaTitolo.BeginAnimation(UIElement.OpacityProperty, null);
        AttesaTitolo.Opacity = 0;
        AttesaGrana.Fill ??= CreaTramaGrana();
        CompositionTarget.Rendering += AttesaAI_Rendering;
    }
}
