/*
 * Turns a montage photo into a saved certificate JPEG and lets the user restyle certificate fields
 * from the preview. Style buttons and size steps all pass a change to CertApplicaStile, which
 * receives the certificate's style object. Selecting a field reloads its settings and redraws the
 * field boxes. Dragging the logo moves it on the preview canvas and stores its position on the
 * certificate.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ctrl = System.Windows.Controls;
using SD = System.Drawing;
using Photobooth.Services;
using System.Text.Json;
using WPoint = System.Windows.Point;

namespace Photobooth;

public partial class MainWindow : Window
{
    /// <summary>Compone il certificato sulla foto del montaggio e lo salva come JPEG.</summary>
    private void ScriviCertificato(byte[] composta, Certificato cert, Dictionary<string, string> testi, string path)
    {
        // The montage bytes are decoded and drawn on at the certificate width, together with the
        // field texts and the certificate's logo.
        var certificato = CertificatoRenderer.Disegna(CertificatoRenderer.DaBytes(composta), cert, testi,
            _certDim.Width, false, null, LogoCertificato(cert));
        // The rendered image is encoded as JPEG at quality 93 and replaces any file already at the
        // path.
        File.WriteAllBytes(path, CertificatoRenderer.Jpeg(certificato, 93));
    }

    /// <summary>
    /// Each style handler reads the chosen value from the clicked Button's Tag as a string, so
    /// every such button needs a string Tag.
    /// </summary>
    private void CertFont_Click(object s, RoutedEventArgs e)
        => CertApplicaStile(c => c.Font = (string)((Button)s).Tag);

    private void CertFontEtichetta_Click(object s, RoutedEventArgs e)
        => CertApplicaStile(c => c.FontEtichetta = (string)((Button)s).Tag);

    private void CertPeso_Click(object s, RoutedEventArgs e)
        => CertApplicaStile(c => c.Peso = (string)((Button)s).Tag);

    private void CertColore_Click(object s, RoutedEventArgs e)
        => CertApplicaStile(c => c.Colore = (string)((Button)s).Tag);

    private void CertColoreEtichetta_Click(object s, RoutedEventArgs e)
        => CertApplicaStile(c => c.ColoreEtichetta = (string)((Button)s).Tag);

    private void CertContorno_Click(object s, RoutedEventArgs e)
        => CertApplicaStile(c => c.Contorno = (string)((Button)s).Tag);

    private void CertAllinea_Click(object s, RoutedEventArgs e)
        => CertApplicaStile(c => c.Allinea = (string)((Button)s).Tag);

    private void CertPosizioneEtichetta_Click(object s, RoutedEventArgs e)
        => CertApplicaStile(c => c.PosizioneEtichetta = (string)((Button)s).Tag);

    private void CertIcona_Click(object s, RoutedEventArgs e)
        => CertApplicaStile(c => c.Icona = (string)((Button)s).Tag);

    /// <summary>Etichetta fra 8 e 300; senza valore parte da 3/4 della dimensione del testo.</summary>
    private void CambiaDimEtichetta(double delta)
        => CertApplicaStile(c =>
            c.DimEtichetta = Math.Clamp(Math.Round(c.DimEtichetta ?? c.Dim * 0.75) + delta, 8, 300));

    /// <summary>Testo fra 12 e 400.</summary>
    private void CambiaDim(double delta)
        => CertApplicaStile(c => c.Dim = Math.Clamp(c.Dim + delta, 12, 400));

    private void SelezionaCampoCertificato(int idx)
    {
        // The index is set first because CertCaricaCampo and CertDisegnaRiquadri work from the
        // selected field.
        _certCampoSel = idx;
        CertCaricaCampo();
        CertDisegnaRiquadri();
    }

    /// <summary>Trascinamento del logo sull'anteprima: la posizione resta entro il certificato e
    /// viene salvata in <see cref="Certificato.LogoPos"/>.</summary>
    private void AbilitaTrascinamentoLogo(Border b, Certificato c, Rect partenza, double k)
    {
        // k is the preview scale, in canvas pixels per certificate pixel; inizio holds the canvas
        // point where the drag began.
        var inizio = new WPoint();
        b.MouseLeftButtonDown += (_, e) =>
        {
            inizio = e.GetPosition(CanvasCertCaselle);
            // The logo's current rectangle is re-read on each press, so a second drag starts from
            // where the first one ended; the passed rectangle is kept if no logo is returned.
            partenza = LogoCertificato(c)?.Item2 ?? partenza;
            // Capturing the mouse keeps MouseMove events arriving while the pointer is outside the
            // border, and the captured state also tells the handlers whether a drag is active.
            b.CaptureMouse();
            e.Handled = true;
        };
        b.MouseMove += (_, e) =>
        {
            if (!b.IsMouseCaptured) return;
            var p = e.GetPosition(CanvasCertCaselle);
            // Canvas movement is divided by k to get certificate pixels: with k 0.5, a 20 px move
            // shifts the logo by 40 px, clamped so its right edge stays inside the width.
            double x = Math.Clamp(partenza.X + (p.X - inizio.X) / k, 0, _certDim.Width - partenza.Width);
            double y = Math.Clamp(partenza.Y + (p.Y - inizio.Y) / k, 0, _certDim.Height - partenza.Height);
            // The logo width is stored with the position and does not change while dragging.
            c.LogoPos = new[] { x, y, partenza.Width };
            Canvas.SetLeft(b, x * k);
            Canvas.SetTop(b, y * k);
        };
        b.MouseLeftButtonUp += (_, _) =>
        {
            if (!b.IsMouseCaptured) return;
            b.ReleaseMouseCapture();
            // The full preview is refreshed only once, on release, and is not awaited.
            _ = CertAggiornaAnteprima(true);
        };
    }
}
