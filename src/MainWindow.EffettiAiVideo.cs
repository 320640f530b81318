using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Photobooth.Services;

namespace Photobooth;

// Video di trasformazione dopo il finale: il pulsante che lo crea, il QR che lo condivide.
public partial class MainWindow
{
    /// <summary>La foto mostrata: il finale se c'e', altrimenti l'originale.</summary>
    private string FotoAttuale()
        => !string.IsNullOrEmpty(_session.PathFinale) ? _session.PathFinale : _session.PathOriginale ?? "";

    /// <summary>
    /// Gli altri file dello stesso scatto gia' nel registro dei QR (originale, stampe, varianti)
    /// prendono il collegamento della foto corrente, cosi' ogni QR porta anche al video; poi il
    /// registro si salva.
    /// </summary>
    private void SincronizzaQrVideoFileCollegati()
    {
        string foto = FotoAttuale();
        if (string.IsNullOrEmpty(foto)) return;
        string chiave = Path.GetFullPath(foto);
        if (!_qrDB.TryGetValue(chiave, out string? url) || string.IsNullOrEmpty(url)) return;
        string nucleo = Path.GetFileNameWithoutExtension(_session.PathOriginale ?? "").Replace("raw_", "");
        if (nucleo.Length == 0) return;
        foreach (string altro in _qrDB.Keys.ToList())
        {
            if (altro == chiave || altro.StartsWith("vf_", StringComparison.Ordinal)) continue;
            if (Path.GetFileNameWithoutExtension(altro).Contains(nucleo, StringComparison.OrdinalIgnoreCase))
                _qrDB[altro] = url;
        }
        SalvaQrDB();
    }

    /// <summary>Testo e disponibilita' del pulsante del video secondo il video in lavorazione.</summary>
    private void AggiornaStatoPulsanteCreaVideo()
    {
        if (BtnCreaVideo == null) return;
        bool inLavorazione = StkBtnCreaVideoProgress?.Visibility == Visibility.Visible;
        BtnCreaVideo.IsEnabled = !inLavorazione;
        // Un video gia' pronto tiene il suo testo («riapri»); senza video il testo e' quello di creazione.
        if (!inLavorazione && TxtBtnCreaVideo != null && string.IsNullOrEmpty(_ultimoVideoLocale))
            TxtBtnCreaVideo.Text = TestoBtnCreaVideo();
    }

    /// <summary>
    /// Una foto in sola lettura sul disco (archivio chiuso, chiavetta protetta) non si cancella:
    /// il tasto elimina si spegne.
    /// </summary>
    private void AggiornaFooterPageSaveSolaLettura()
    {
        if (BtnEliminaFoto == null) return;
        string foto = FotoAttuale();
        bool solaLettura = foto.Length > 0 && File.Exists(foto) && new FileInfo(foto).IsReadOnly;
        BtnEliminaFoto.IsEnabled = !solaLettura;
        BtnEliminaFoto.Opacity = solaLettura ? 0.4 : 1.0;
    }

    /// <summary>Aggiunge la riga solo se la scritta e' accesa e il testo non e' vuoto.</summary>
    private static void AggiungiRiga(bool accesa, string testo, ref List<string> righe)
    {
        if (accesa && !string.IsNullOrWhiteSpace(testo)) righe.Add(testo.Trim());
    }

    private static FormattedText CreaTestoFormattato(string testo, Brush colore, double dimensione, Typeface carattere, double pixelPerDip)
        => new(testo, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, carattere, Math.Max(1, dimensione), colore, pixelPerDip);
}
