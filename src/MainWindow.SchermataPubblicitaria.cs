using System;
using System.IO;
using System.Windows;
using static Photobooth.AppConfig;
using Photobooth.Services;
namespace Photobooth;

public partial class MainWindow
{
    // =====================================================================
    // SCHERMATA DATI PUBBLICITARI
    // =====================================================================

    private void BtnApriDatiPub_Click(object? s, RoutedEventArgs e)
    {
        // The flag stays set while the boxes are filled so change handlers can tell programmatic
        // loads from user edits; it is cleared before AggiornaEsempioFirma() and showing the page.
        _ospiteCaricando = true;

        // Info + contatti
        TxtAdNome.Text        = _adNome;
        TxtAdWhatsApp.Text    = _adWhatsApp;
        TxtAdInstagram.Text   = _adInstagram;
        TxtAdFacebook.Text    = _adFacebook;
        TxtAdTikTok.Text      = _adTikTok;
        TxtAdSitoWeb.Text     = _adSitoWeb;
        TxtAdRecensioni.Text  = _adRecensioni;

        // Caption pubblicitaria: frase/ringraziamento/CTA effettivi
        TxtAdFrase.Text       = Loc(_adFrase,     BG.tg);
        TxtAdGrazie.Text      = Loc(_adGrazie,    BG.tH);
        TxtAdCtaFrase.Text    = Loc(_adCtaFrase,  BG.th);

        // Comportamento
        ChkQrCta.IsChecked    = _qrShowCta;
        ChkQrWm.IsChecked     = _qrShowWm;
        // Any gate value other than BG.jF counts as checked; saving writes BG.tI, so other stored
        // values are normalized on the next save.
        ChkQrSegui.IsChecked  = _adGate != BG.jF;

        AggiornaAnteprimaLogoQr();

        // Carica firma esistente nell'anteprima
        var pathFirma = PercorsoLogoFirma();
        // A missing signature clears the preview rather than leaving a stale image from an earlier
        // opening.
        ImgEsFirma.Source = pathFirma != null
            ? Photobooth.Services.BitmapHelper.CaricaThumbnail(pathFirma, 400) : null;
        PnlQrProva.Visibility = Visibility.Collapsed;

        _ospiteCaricando = false;
        AggiornaEsempioFirma();
        PageDatiPubblicitari.Visibility = Visibility.Visible;
        PianificaAggiornamentoFesta();
    }

    // Vuoto → placeholder localizzato
    private string Loc(string value, string resKey) =>
        string.IsNullOrWhiteSpace(value) ? Traduci(resKey) : value;

    /// <summary>
    /// Estrae il valore reale da una casella della schermata Sponsor:
    /// se il testo coincide col placeholder lo rende vuoto
    /// → verrà salvato come vuoto.
    /// </summary>
    private string Val(string ui, string resKey)
    {
        // Text equal to the placeholder after trimming is saved as empty, so an untouched box
        // never persists the placeholder as a real caption.
        var t = ui.Trim();
        return t == Traduci(resKey) ? "" : t;
    }

    // Cattura i valori correnti dalla UI
    private void LeggiDatiPubDaUi()
    {
        _adNome       = TxtAdNome.Text.Trim();
        _adWhatsApp   = TxtAdWhatsApp.Text.Trim();
        // Instagram and TikTok handles are stored without leading '@' characters; TrimStart
        // removes all of them, so "@@name" becomes "name".
        _adInstagram  = TxtAdInstagram.Text.Trim().TrimStart('@');
        _adFacebook   = TxtAdFacebook.Text.Trim();
        _adTikTok     = TxtAdTikTok.Text.Trim().TrimStart('@');
        _adSitoWeb    = TxtAdSitoWeb.Text.Trim();
        _adRecensioni = TxtAdRecensioni.Text.Trim();
        _adFrase      = Val(TxtAdFrase.Text,    BG.tg);
        _adGrazie     = Val(TxtAdGrazie.Text,   BG.tH);
        _adCtaFrase   = Val(TxtAdCtaFrase.Text, BG.th);
        _qrShowCta    = ChkQrCta.IsChecked == true;
        _qrShowWm     = ChkQrWm.IsChecked == true;
        _adGate       = ChkQrSegui.IsChecked == true ? BG.tI : BG.jF;
        // Share and copy-tag are forced on here with no control on this screen, so every save
        // writes them as enabled.
        _qrShowShare  = true;
        _qrCopyTag    = true;
    }

    // Salva i dati pubblicitari e chiude la schermata
    private void BtnSalvaDatiPub_Click(object s, RoutedEventArgs e)
    {
        // Values are read from the UI before writing so the files and the in-memory fields match.
        LeggiDatiPubDaUi();
        // One try covers all writes: a failure stops the remaining files, leaving earlier ones
        // already updated, and is only logged.
        try
        {
            File.WriteAllText(AdNomeFile,       _adNome);
            File.WriteAllText(AdWhatsAppFile,   _adWhatsApp);
            File.WriteAllText(AdIgFile,         _adInstagram);
            File.WriteAllText(AdFacebookFile,   _adFacebook);
            File.WriteAllText(AdTikTokFile,     _adTikTok);
            File.WriteAllText(AdFraseFile,      _adFrase);
            File.WriteAllText(AdGateFile,       _adGate);
            File.WriteAllText(AdGrazieFile,     _adGrazie);
            File.WriteAllText(AdSitoFile,       _adSitoWeb);
            File.WriteAllText(AdRecensioniFile, _adRecensioni);
            File.WriteAllText(AdQrShareFile,    _qrShowShare ? BG.CI : BG.Cw);
            File.WriteAllText(AdQrCtaFile,      _qrShowCta   ? BG.CI : BG.Cw);
            File.WriteAllText(AdQrWmFile,       _qrShowWm    ? BG.CI : BG.Cw);
            File.WriteAllText(AdQrCopyTagFile,  _qrCopyTag   ? BG.CI : BG.Cw);
            File.WriteAllText(AdCtaFraseFile,   _adCtaFrase);
        }
        catch (Exception ex)
        {
            AppLogger.Warn(BG.ti + ex.Message);
        }
        // InviaProfiloAsync() and closing run even when saving failed, using the values captured by LeggiDatiPubDaUi().
        InviaProfiloAsync();
        PageDatiPubblicitari.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Closing without saving leaves the fields untouched; unsaved edits are reloaded from the
    /// fields on the next opening.
    /// </summary>
    private void BtnChiudiDatiPub_Click(object s, RoutedEventArgs e)
    {
        PageDatiPubblicitari.Visibility = Visibility.Collapsed;
    }
}
