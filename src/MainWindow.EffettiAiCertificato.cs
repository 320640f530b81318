using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using Photobooth.Services;

namespace Photobooth;

// La generazione del certificato con l'IA, anteprime della foto, e i piccoli passi che le pagine vicine richiamano.
public partial class MainWindow
{
    /// <summary>Una foto (congelata) in PNG base64 per il worker; null se non c'e' una bitmap.</summary>
    private static string? imgToPng(ImageSource? sorgente)
    {
        if (sorgente is not BitmapSource bmp) return null;
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>Il certificato generato diventa la foto mostrata, con l'inserto dell'originale pronto.</summary>
    private void FinalizzaGenerazione()
    {
        if (File.Exists(_session.PathFinale)) ImgFinale.Source = BitmapHelper.CaricaSafe(_session.PathFinale);
        BtnInsetOriginale.Visibility = _pathFinaleBase != null ? Visibility.Visible : Visibility.Collapsed;
        AggiornaUIInset();
        AggiornaPulsanteCreaVideo();
    }

    /// <summary>Si completa quando la foto di uscita e' stata disegnata sullo schermo.</summary>
    private Task FotoUscitaVisibile()
        => Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render).Task;

    /// <summary>La schermata del risultato col suo contenuto e il pannello a destra, i tasti di nuovo attivi.</summary>
    private void ApriContenutoSchermata4() => MostraRisultatoFinale();

    /// <summary>Torna alla foto finale mostrata, quando il Party ID vi e' gia' applicato.</summary>
    private void RicaricaFotoFinale()
    {
        if (File.Exists(_session.PathFinale)) ImgFinale.Source = BitmapHelper.CaricaSafe(_session.PathFinale);
    }

    /// <summary>Campi del certificato riportati alla disposizione e allo stile della grafica.</summary>
    private void RiportaCampiAllaGrafica()
    {
        var c = _certWiz;
        if (c == null) return;
        MisureGraficaCertificato();
        c.DisponiCampi(_certDim.Width, _certDim.Height, 1d);
        c.StileDaGrafica();
    }

    /// <summary>
    /// Vero se il colore (esadecimale) si legge sullo sfondo: scuro su chiaro, chiaro su scuro. Un
    /// colore non leggibile come tale non si legge.
    /// </summary>
    private static bool ColoreLeggibile(string colore, bool sfondoChiaro)
    {
        try
        {
            var c = (Color)ColorConverter.ConvertFromString(colore);
            double luma = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255d;
            return sfondoChiaro ? luma < 0.45 : luma > 0.55;
        }
        catch (FormatException) { return false; }
        catch (NotSupportedException) { return false; }
    }

    /// <summary>Anteprima del certificato ridisegnata dopo un cambio di campi o colori.</summary>
    private void CertRidisegnaAnteprima() => _ = CertAggiornaAnteprima(true);

    /// <summary>Le immagini gia' disegnate per la grafica precedente non valgono piu'.</summary>
    private void SvuotaCacheCertificato() => _certCache.Clear();

    // ── Foto mostrata ──

    /// <summary>Recupera l'ultima foto scattata per l'evento e la mostra come risultato.</summary>
    private Task RecuperaUltimaFotoAsync()
    {
        string cartella = _session.CartellaOut;
        var ultima = Directory.Exists(cartella)
            ? new DirectoryInfo(cartella).EnumerateFiles("*.jpg").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()
            : null;
        if (ultima == null)
        {
            MostraOverlayErrore(AppConfig.Tr("Nessuna foto da recuperare"), null);
            return Task.CompletedTask;
        }
        MostraRisultato(ultima.FullName);
        MostraPagina(PageRisultato);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Anteprima in bianco e nero: una copia grigia del finale, accanto ad esso, diventa la foto
    /// mostrata.
    /// </summary>
    private async Task ConvertiFinaleBiancoNeroAsync()
    {
        string? finale = _session.PathFinale;
        if (string.IsNullOrEmpty(finale) || !File.Exists(finale)) return;
        string grigio = Path.Combine(Path.GetDirectoryName(finale)!, Path.GetFileNameWithoutExtension(finale) + "_bn" + Path.GetExtension(finale));
        await Task.Run(() =>
        {
            using var colore = new Mat(finale, ImreadModes.Color);
            using var bn = new Mat();
            Cv2.CvtColor(colore, bn, ColorConversionCodes.BGR2GRAY);
            bn.SaveImage(grigio);
        });
        _session.PathFinale = grigio;
        ImgFinale.Source = BitmapHelper.CaricaSafe(grigio);
    }

    /// <summary>Identificativo da un testo: solo lettere e cifre minuscole, senza accenti.</summary>
    private static string IdentificativoDaTesto(string? testo)
    {
        if (string.IsNullOrWhiteSpace(testo)) return "";
        var sb = new StringBuilder();
        foreach (char c in testo.Normalize(NormalizationForm.FormD))
            if (char.IsAsciiLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    /// <summary>Ripristino differito: riparte l'ultima modalita' usata.</summary>
    private void AvviaRipristinoUltimaModalita() => _ = RipristinaUltimaModalitaAsync();

    /// <summary>Tasti dell'esportazione: spenti durante l'esportazione, poi di nuovo secondo il riepilogo.</summary>
    private void AbilitaTastiEsportazione(bool abilita)
    {
        if (BtnStatEsporta != null) BtnStatEsporta.IsEnabled = abilita;
        if (BtnStatElimina != null) BtnStatElimina.IsEnabled = abilita;
        if (abilita) AggiornaRiepilogo();
    }

    /// <summary>Ctrl+Alt+H: allontana lo zoom della fotocamera motorizzata.</summary>
    private void AllontanaZoomPtz(object? sender, RoutedEventArgs? e) => ZoomPtz(-PassoZoomPtz);
}
