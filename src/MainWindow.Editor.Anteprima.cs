using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using Photobooth.Services;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace Photobooth;

public partial class MainWindow
{
    // ===== Editor cornice: anteprima, logo e maniglie =====

    /// <summary>Il riquadro massimo dell'anteprima, in unità dello schermo.</summary>
    private const double EcAnteprimaMaxW = 900, EcAnteprimaMaxH = 600;

    /// <summary>Di che cosa è l'anteprima mostrata: la cornice (proposta o PNG), la forma e il passo.</summary>
    private object? _ecAnteprimaDi;
    private FormaCornice? _ecAnteprimaForma;
    private int _ecAnteprimaPasso;

    /// <summary>Ricompone l'anteprima: la cornice (la proposta regolata, il PNG in ritocco o,
    /// al passo 1 e senza proposta, la sagoma della forma) con la foto nelle finestre, il logo
    /// e le maniglie.</summary>
    private void AggiornaAnteprimaEc()
    {
        var forma = _ecForma;
        bool vera = _ecGrezza != null && _ecPasso != 1 || InPngEc;
        _ecAnteprimaDi = (object?)_ecGrezza ?? _ecPng;
        _ecAnteprimaForma = forma;
        _ecAnteprimaPasso = _ecPasso;
        try
        {
            using Mat cornice = vera ? CorniceServerAttuale() : EditorCornice.CorniceDiProva(forma, true);
            using Mat anteprima = EditorCornice.Anteprima(cornice, vera ? _ecFinestre : forma.Finestre, _ecFoto);
            // The preview keeps the sheet proportions inside the box; the Mat is scaled to the
            // same size so the bitmap stays small.
            double k = Math.Min(EcAnteprimaMaxW / forma.W, EcAnteprimaMaxH / forma.H);
            GridEcAnteprima.Width = forma.W * k;
            GridEcAnteprima.Height = forma.H * k;
            using var mini = new Mat();
            var misura = new OpenCvSharp.Size(Math.Max(1, (int)GridEcAnteprima.Width), Math.Max(1, (int)GridEcAnteprima.Height));
            Cv2.Resize(anteprima, mini, misura, 0, 0, InterpolationFlags.Area);
            var bmp = mini.ToBitmapSource();
            bmp.Freeze();
            ImgEcAnteprima.Source = bmp;
        }
        catch (Exception ex) { AppLogger.Error("anteprima dell'editor cornice", ex); }

        CanvasEcLogo.Children.Clear();
        _ecLogoImg = null;
        if (vera && _ecLogoOn && _ecLogo != null) AggiornaEcLogo();
        // Windows are dragged on the shape in step 1 (not on a ready-made PNG shape) and on the
        // frame once there is one.
        bool maniglie = _ecPasso == 1 && !InPngEc && _ecForma.Png == null || vera && (_ecPasso == 3 || InPngEc);
        if (maniglie) CreaEcManiglie();
        AggiornaPannelliPng();
    }

    /// <summary>Il logo preso col mouse si trascina sul foglio.</summary>
    private void EcLogoDown(object sender, MouseButtonEventArgs e)
    {
        if (_ecLogoImg == null || _ecLavoro) return;
        _ecLogoPresa = e.GetPosition(GridEcAnteprima);
        _ecLogoPartenza = EcLogoRegola();
        _ecLogoImg.CaptureMouse();
        e.Handled = true;
    }

    private void EcLogoMove(object sender, MouseEventArgs e)
    {
        if (_ecLogoImg == null || !_ecLogoImg.IsMouseCaptured) return;
        double sc = GridEcAnteprima.Width / _ecForma.W;
        var pos = e.GetPosition(GridEcAnteprima);
        // The move is the total offset from the grab point, turned into sheet pixels; the logo
        // stays whole inside the sheet.
        var p0 = _ecLogoPartenza;
        int x = Math.Clamp(p0.X + (int)Math.Round((pos.X - _ecLogoPresa.X) / sc), 0, Math.Max(0, _ecForma.W - p0.Width));
        int y = Math.Clamp(p0.Y + (int)Math.Round((pos.Y - _ecLogoPresa.Y) / sc), 0, Math.Max(0, _ecForma.H - p0.Height));
        _ecLogoPos = new OpenCvSharp.Rect(x, y, p0.Width, p0.Height);
        Canvas.SetLeft(_ecLogoImg, x * sc);
        Canvas.SetTop(_ecLogoImg, y * sc);
    }

    private void EcLogoUp(object sender, MouseButtonEventArgs e)
    {
        if (_ecLogoImg == null || !_ecLogoImg.IsMouseCaptured) return;
        _ecLogoImg.ReleaseMouseCapture();
        SalvaEcLogoRegola();
    }

    /// <summary>Una maniglia presa: si ricordano la finestra, il lato e le finestre di partenza.</summary>
    private void ManigliaDown(int idx, string lato, Border maniglia, MouseButtonEventArgs e)
    {
        if (_ecLavoro) return;
        _ecManIdx = idx;
        _ecManLato = lato;
        _ecManStart = e.GetPosition(GrigliaManiglieEc);
        _ecManPartenza = (OpenCvSharp.Rect[])FinestreRegolabiliEc.Clone();
        // On the certificate the windows stay left of the sheet that holds the writing.
        _ecManLimiteX = CertRegolabileEc && EditorCornice.FoglioCertificato(_ecCertGrezza!) is { } foglio ? foglio.Left : int.MaxValue;
        maniglia.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>Il mouse si muove su una maniglia: conta solo mentre la si trascina.</summary>
    private void ManigliaMove(MouseEventArgs e)
    {
        if (_ecManIdx < 0 || e.LeftButton != MouseButtonState.Pressed) return;
        ManigliaMove(e.GetPosition(GrigliaManiglieEc));
    }

    /// <summary>Maniglia lasciata: la forma ritoccata si salva, la cornice si ricompone.</summary>
    private void ManigliaUp()
    {
        if (_ecManIdx < 0) return;
        _ecManIdx = -1;
        Mouse.Capture(null);
        // Sul certificato le finestre regolate vanno subito nella sua grafica.
        if (CertRegolabileEc) { ApplicaGraficaAi(); return; }
        if (_ecPasso == 1 && !InPngEc) ProvocaProposteForma(_ecForma.Finestre);
        else AggiornaAnteprimaEc();
    }

    /// <summary>La misura dell'inchiostro delle due righe impilate, dall'origine della prima.</summary>
    private static Rect MisuraScritta(FormattedText ft1, FormattedText? ft2)
    {
        Rect r = ft1.BuildGeometry(new Point(0, 0)).Bounds;
        if (ft2 != null) r.Union(ft2.BuildGeometry(new Point(0, ft1.Height)).Bounds);
        // Blank text has no ink: the layout boxes stand in for it.
        return r.IsEmpty ? new Rect(0, 0, ft1.Width, ft1.Height + (ft2?.Height ?? 0)) : r;
    }

    /// <summary>Dove sta la scritta in una fascia orizzontale: 0 al centro; su una fascia
    /// spessa la metà lontana dalle finestre, 1 verso il basso e -1 verso l'alto.</summary>
    private static int CaricaSensoScritta(FormaCornice forma)
    {
        if (forma.Verticale || forma.Scritta.Height < 2 * SpessoreMinimoScritta(forma)) return 0;
        return forma.Scritta.Y <= 0 ? -1 : 1;
    }

    /// <summary>Una decorazione dell'anteprima delle scelte: un tondo o un rombo del colore
    /// di turno, centrato in (x, y) del foglio.</summary>
    private static void DisegnaDecoro(Canvas dove, double k, double opacita, Color[] colori, ref int n, int x, int y, int lato)
    {
        double d = lato * k * 0.7;
        Shape forma = n % 2 == 0
            ? new Ellipse { Width = d, Height = d }
            : new Rectangle { Width = d * 0.75, Height = d * 0.75, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(45) };
        forma.Fill = new SolidColorBrush(colori[n % colori.Length]);
        forma.Opacity = opacita;
        forma.IsHitTestVisible = false;
        Canvas.SetLeft(forma, x * k - forma.Width / 2);
        Canvas.SetTop(forma, y * k - forma.Height / 2);
        dove.Children.Add(forma);
        n++;
    }
}
