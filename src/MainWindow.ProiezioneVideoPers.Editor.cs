/*
 * Drives the custom-video editor page and the projection settings. Opening the page copies the
 * saved video settings into the working copy _vp. Every control handler edits only that copy and
 * then calls AggiornaVpAnteprima, which redraws the logo preview and, through AggiornaFinaleVp,
 * the end screen. Save copies the working copy back onto AppConfig.Video and persists it.
 * _vpCaricando is raised while code pushes values into sliders and the text box, so their change
 * handlers don't write half-loaded values back. The projection helpers keep a cached on/off flag
 * and per-key preferences in small text files, and choose the folder and request parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Photobooth.Services;
using Photobooth.Models;
using QRCoder;

namespace Photobooth
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Snapshots fifteen overlay fields into a tuple and then runs LeggiOverlayDemo. Anything
        /// that call writes into those fields is seen only by CostruisciLinkVisualizzatore. The
        /// finally block restores the originals, even if building the link throws.
        /// </summary>
        private string LeggiOverlayAnteprima(string manifestUrl = "https://pellerio.ai/img/editor/emma.jpg") {
            (string nome,string wa,string ig,string fb,string tt,string web,string rec, (string frase, string grazie, string cta, bool qrCta, bool qrWm, string gate, bool qrShare, bool copyTag)) = (_adNome,_adWhatsApp,_adInstagram,_adFacebook,_adTikTok,_adSitoWeb,_adRecensioni,(_adFrase,_adGrazie,_adCtaFrase,_qrShowCta,_qrShowWm,_adGate,_qrShowShare,_qrCopyTag));
            LeggiOverlayDemo();
            try { return CostruisciLinkVisualizzatore(manifestUrl, null, false); }
            finally { _adNome=nome;_adWhatsApp=wa;_adInstagram=ig;_adFacebook=fb;_adTikTok=tt;_adSitoWeb=web;_adRecensioni=rec;_adFrase=frase;_adGrazie=grazie;_adCtaFrase=cta;_qrShowCta=qrCta;_qrShowWm=qrWm;_adGate=gate;_qrShowShare=qrShare;_qrCopyTag=copyTag; }
        }

        /// <summary>
        /// Sets the guest-preview and QR hint texts through T. It then refreshes the preview
        /// synchronously and starts the async initializer.
        /// </summary>
        private void AggiornaHintsTogliNomeEvento()
        {
            LblAnteprimaOspite.Text = T("Anteprima per l'ospite");
            TxtAnteprimaOspiteNota.Text = T("Così l'ospite vedrà la pagina dopo aver inquadrato il QR.");
            TxtAnteprimaOspiteVuota.Text = T("Nessuna anteprima disponibile.");
            LblQrCtaHint.Text = T("Frase mostrata sotto il QR.");
            LblQrWmHint.Text = T("Scritta sulla foto condivisa.");
            LblAdGateHint.Text = T("Cosa deve fare l'ospite prima di scaricare la foto.");
            LblAdGrazieHint.Text = T("Messaggio di ringraziamento per gli ospiti.");
            LblEsFirma.Text = T("Esempio di firma");
            TxtQrProva.Text = T("Prova il QR");
            TxtQrProvaTitolo.Text = T("Prova il QR");
            TxtQrProvaDesc.Text = T("Inquadra il codice con il telefono per vedere la pagina dell'ospite.");
            TxtQrProvaChiudi.Text = T("Chiudi");
            AggiornaAnteprimaOspite();
            // The task is discarded, so this method returns without waiting for the initialization
            // to finish.
            _ = InizializzaAnteprimaOspiteAsync();
        }

        private void btnVideoPers_Click(object sender, MouseButtonEventArgs e)
        {
            // Edits work on a copy, so AppConfig.Video stays unchanged until Save and closing
            // without saving drops them.
            _vp = AppConfig.Video.Copia();
            // Resetting the touched flag makes the drag hint reappear each time the page opens.
            _vpToccato = false;
            MostraSfondoVideoPers();
            MostraVideoPers();
            PageVideoPers.Visibility = Visibility.Visible;
        }

        private void btnVpChiudi_Click(object sender, RoutedEventArgs e)
        {
            // The preview is stopped before the page is hidden, and Save reuses this handler so it
            // is stopped there too.
            PreviewStop();
            PageVideoPers.Visibility = Visibility.Collapsed;
        }

        private void btnVpSalva_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed box text overrides whatever txtVpScritta_Changed last stored untrimmed.
            _vp.ScrittaMia = TxtVpScritta.Text.Trim();
            var destinazione = AppConfig.Video;
            // Reflection copies each public property of VideoPersonalizzato onto the existing
            // AppConfig.Video instance, so holders of that instance see the new values. Properties
            // added to the type later are included without touching this loop.
            foreach (var proprieta in typeof(VideoPersonalizzato).GetProperties())
            {
                proprieta.SetValue(destinazione, proprieta.GetValue(_vp));
            }
            AppConfig.SalvaVideo();
            // P0 renders a fraction such as 0.15 as a whole percentage like 15%.
            AppLogger.Info($"Personalizzazione salvata — logo: {(destinazione.LogoAcceso ? "acceso" : "spento")} ({destinazione.LogoGrandezza:P0}), " +
                           $"finale: {(destinazione.FinaleAcceso ? destinazione.FinaleSecondi + "s" : "spento")}, scritte: {ScritteVp(destinazione).Count}");
            btnVpChiudi_Click(sender, e);
        }

        private void btnVpRipristina_Click(object sender, RoutedEventArgs e)
        {
            // Solo il form: la configurazione salvata cambia soltanto con Salva.
            _vp = new VideoPersonalizzato();
            // Only the form is reloaded from fresh defaults, and AppConfig.Video keeps its saved
            // values.
            MostraVideoPers();
        }

        /// <summary>Ultima foto dell'evento sullo sfondo; se non ce ne sono, il primo sfondo esistente del template.</summary>
        private void MostraSfondoVideoPers()
        {
            // A null path clears the background image instead of leaving the previous one.
            ImgVpSfondo.Source = PercorsoSfondoVideoPers() is { } percorso
                ? BitmapHelper.CaricaThumbnail(percorso, 1080)
                : null;
        }

        /// <summary>
        /// Finds the background path. It prefers the newest JPEG of the current event and otherwise
        /// uses the first template background present on disk; it returns null when neither exists.
        /// </summary>
        private string? PercorsoSfondoVideoPers()
        {
            string? ultima = null;
            try
            {
                // Uses the session output folder when it exists, otherwise the event folder
                // derived from the trimmed event name.
                string cartella = Directory.Exists(_session.CartellaOut)
                    ? _session.CartellaOut
                    : EventStore.CartellaEvento(TxtNomeEvento.Text.Trim());
                // Picks the newest JPEG by last write time, searching only the top level of the
                // folder.
                if (Directory.Exists(cartella))
                    ultima = new DirectoryInfo(cartella).GetFiles("*.jpg")
                        .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()?.FullName;
            }
            catch { }
            // Any IO error in the block above leaves ultima null, so the template fallback is
            // used.
            return ultima ?? _session.SfondiPercorso.FirstOrDefault(File.Exists);
        }

        private void MostraVideoPers()
        {
            // The guard stops Vp_DoppioColore and txtVpScritta_Changed from writing back while the
            // controls are being filled.
            _vpCaricando = true;
            ChkVpLogo.IsChecked = _vp.LogoAcceso;
            // The model keeps sizes as fractions from 0 to 1, while the sliders show percentages,
            // so 0.2 becomes 20.
            SldVpGrandezza.Value = _vp.LogoGrandezza * 100;
            SldVpTrasparenza.Value = _vp.LogoTrasparenza * 100;
            ChkVpFinale.IsChecked = _vp.FinaleAcceso;
            SldVpDurata.Value = _vp.FinaleSecondi;
            SldVpFinTesto.Value = _vp.FinaleTestoScala * 100;
            ChkVpNero.IsChecked = !_vp.FinaleBianco;
            ChkVpBianco.IsChecked = _vp.FinaleBianco;
            // Each contact checkbox is enabled only when its contact field is non-blank. Its
            // checked state still comes from _vp.
            ChkVpInstagram.IsEnabled = _adInstagram.Trim() != "";
            ChkVpSito.IsEnabled = _adSitoWeb.Trim() != "";
            ChkVpTelefono.IsEnabled = _adWhatsApp.Trim() != "";
            ChkVpInstagram.IsChecked = _vp.ScrittaInstagram;
            ChkVpSito.IsChecked = _vp.ScrittaSito;
            ChkVpTelefono.IsChecked = _vp.ScrittaTelefono;
            ChkVpScrivi.IsChecked = _vp.ScrittaMiaAccesa;
            TxtVpScritta.Text = _vp.ScrittaMia;
            _vpCaricando = false;
            AggiornaVpAnteprima();
        }

        /// <summary>
        /// Recomputes the whole preview from _vp. It covers the logo texts and image, panel
        /// enabling, percentage labels, the logo position on the canvas and finally the end screen.
        /// </summary>
        private void AggiornaVpAnteprima()
        {
            string? logo = LogoVpEffettivo(_vp);
            // True only for a custom logo file that still exists. LogoVpEffettivo may return a
            // logo even when this is false.
            bool logoDiniei = _vp.LogoFile != "" && File.Exists(_vp.LogoFile);
            var immagineLogo = logo == null ? null : BitmapHelper.CaricaThumbnail(logo, 400);
            ImgVpLogoMini.Source = immagineLogo;
            ImgVpLogo.Source = immagineLogo;
            TxtVpLogoTitolo.Text = T(logo == null ? "Logo PelleRio" : "Il tuo logo");
            TxtVpLogoDesc.Text = T(logo == null ? "Carica il pacchetto del creatore QR per usarlo." :
                logoDiniei ? "Login, pulsanti, cornice e QR verranno \"tagliati\" automaticamente."
                           : "Testo, confini bianchi e QR vengono eliminati automaticamente.");
            TxtVpCambiaLogo.Text = T(logo == null ? "Seleziona pacchetto del creatore QR" : "Cambia pacchetto");

            // The logo setup button works only for a custom logo file.
            BtnVpLogoSetup.IsEnabled = logoDiniei;
            PnlVpLogoOpzioni.IsEnabled = _vp.LogoAcceso;
            // Disabled option panels are dimmed to 45% opacity.
            PnlVpLogoOpzioni.Opacity = _vp.LogoAcceso ? 1 : 0.45;
            PnlVpFinaleOpzioni.IsEnabled = _vp.FinaleAcceso;
            PnlVpFinaleOpzioni.Opacity = _vp.FinaleAcceso ? 1 : 0.45;
            TxtVpGrandezza.Text = $"{Math.Round(_vp.LogoGrandezza * 100)}%";
            TxtVpTrasparenza.Text = $"{Math.Round(_vp.LogoTrasparenza * 100)}%";
            TxtVpDurata.Text = _vp.FinaleSecondi.ToString("0.0") + "s";
            TxtVpFinTesto.Text = $"{Math.Round(_vp.FinaleTestoScala * 100)}%";
            PnlVpScritta.Visibility = _vp.ScrittaMiaAccesa ? Visibility.Visible : Visibility.Collapsed;

            // The logo is drawn only when it is switched on and an image was actually loaded.
            bool mostraLogo = _vp.LogoAcceso && immagineLogo != null;
            BrdVpLogo.Visibility = mostraLogo ? Visibility.Visible : Visibility.Collapsed;
            // The drag hint disappears once the user has grabbed the logo in this session.
            BrdVpTrascina.Visibility = mostraLogo && !_vpToccato ? Visibility.Visible : Visibility.Collapsed;
            if (mostraLogo)
            {
                // Height is a fraction of the preview height, and width keeps the image aspect
                // ratio. With LogoGrandezza 0.2 the height is a fifth of VpH, and a 400×200 image
                // gets twice that as width.
                double altezza = VpH * _vp.LogoGrandezza;
                double larghezza = altezza * immagineLogo!.PixelWidth / immagineLogo.PixelHeight;
                ImgVpLogo.Width = larghezza;
                ImgVpLogo.Height = altezza;
                ImgVpLogo.Opacity = 1 - _vp.LogoTrasparenza;
                // LogoX maps 0–1 across the free width VpW − width − 72, offset by VpMargine.
                // Padding is subtracted so the image, not the border, lands at that point. At 0
                // the image starts at VpMargine; at 1 its right edge sits at VpMargine + VpW − 72.
                Canvas.SetLeft(BrdVpLogo, VpMargine + _vp.LogoX * (VpW - larghezza - 72) - BrdVpLogo.Padding.Left);
                Canvas.SetTop(BrdVpLogo, VpMargine + _vp.LogoY * (VpH - altezza - 72) - BrdVpLogo.Padding.Top);
            }
            AggiornaFinaleVp(logo);
        }

        private void chkVpLogo_Changed(object sender, RoutedEventArgs e)
        {
            _vp.LogoAcceso = ChkVpLogo.IsChecked == true;
            AggiornaVpAnteprima();
        }

        private void chkVpFinale_Changed(object sender, RoutedEventArgs e)
        {
            _vp.FinaleAcceso = ChkVpFinale.IsChecked == true;
            AggiornaVpAnteprima();
        }

        /// <summary>
        /// One handler serves five sliders. Events are ignored while loading and before the window
        /// is loaded, because sliders fire during initialization.
        /// </summary>
        private void Vp_DoppioColore(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_vpCaricando || !IsLoaded) return;
            if (sender == SldVpGrandezza) _vp.LogoGrandezza = SldVpGrandezza.Value / 100;
            else if (sender == SldVpTrasparenza) _vp.LogoTrasparenza = SldVpTrasparenza.Value / 100;
            else if (sender == SldVpDurata) _vp.FinaleSecondi = SldVpDurata.Value;
            else if (sender == SldVpFinLogo) _vp.FinaleLogoGrandezza = SldVpFinLogo.Value / 100;
            else if (sender == SldVpFinTesto) _vp.FinaleTestoScala = SldVpFinTesto.Value / 100;
            // Only the property of the slider that raised the event changes. The preview is then
            // rebuilt.
            AggiornaVpAnteprima();
        }

        private void chkVpFinaleColore_Changed(object sender, RoutedEventArgs e)
        {
            // The two checkboxes act as a radio pair. Whichever raised the event is selected, even
            // when it was clicked to uncheck it, and both are then reset so exactly one is
            // checked.
            _vp.FinaleBianco = sender == ChkVpBianco;
            ChkVpNero.IsChecked = !_vp.FinaleBianco;
            ChkVpBianco.IsChecked = _vp.FinaleBianco;
            AggiornaVpAnteprima();
        }

        private void chkVpScritte_Changed(object sender, RoutedEventArgs e)
        {
            _vp.ScrittaInstagram = ChkVpInstagram.IsChecked == true;
            _vp.ScrittaSito = ChkVpSito.IsChecked == true;
            _vp.ScrittaTelefono = ChkVpTelefono.IsChecked == true;
            _vp.ScrittaMiaAccesa = ChkVpScrivi.IsChecked == true;
            // Turning on free text with an empty box prefills the event name. That assignment goes
            // through txtVpScritta_Changed, which stores it in _vp.
            if (sender == ChkVpScrivi && _vp.ScrittaMiaAccesa && TxtVpScritta.Text.Trim() == "") TxtVpScritta.Text = TxtNomeEvento.Text.Trim();
            AggiornaVpAnteprima();
        }

        private void txtVpScritta_Changed(object sender, TextChangedEventArgs e)
        {
            if (_vpCaricando || !IsLoaded) return;
            _vp.ScrittaMia = TxtVpScritta.Text;
            AggiornaVpAnteprima();
        }

        private void btnVpPulisciScritta_Click(object sender, RoutedEventArgs e)
        {
            MostraConfermaTestoBreve(TxtVpScritta, false);
        }

        private void btnVpScegliLogo_Click(object sender, RoutedEventArgs e)
        {
            // The filter accepts a zip package as well as PNG and JPEG images.
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = T("Pacchetto QR PelleRio (logo.zip)"), Filter = "Pacchetto logo|*.zip;*.png;*.jpg;*.jpeg" };
            if (dialog.ShowDialog() != true) return;
            // Stores whatever path SalvaImmagineVp returns for the chosen file, not the dialog
            // path itself.
            _vp.LogoFile = SalvaImmagineVp(Path.GetFullPath(dialog.FileName), "logo");
            AggiornaVpAnteprima();
        }

        private void btnVpLogoPredefinito_Click(object sender, RoutedEventArgs e)
        {
            _vp.LogoFile = "";
            AggiornaVpAnteprima();
        }

        private void BrdVpLogo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Remembers where inside the border the click landed, so the logo does not jump to the
            // cursor when dragging starts.
            _vpPresa = e.GetPosition(BrdVpLogo);
            _vpToccato = true;
            // Capture keeps move and up events arriving while the cursor leaves the small border
            // during a fast drag.
            BrdVpLogo.CaptureMouse();
            e.Handled = true;
        }

        private void BrdVpLogo_MouseMove(object sender, MouseEventArgs e)
        {
            // A null grab point means no drag is in progress.
            if (_vpPresa is not { } presa) return;
            var cursore = e.GetPosition(CnvVpAnteprima);
            double larghezza = ImgVpLogo.Width, altezza = ImgVpLogo.Height;
            // Adds the padding back to get the image left edge, which is the inverse of the
            // placement in AggiornaVpAnteprima.
            double sx = cursore.X - presa.X + BrdVpLogo.Padding.Left;
            double sy = cursore.Y - presa.Y + BrdVpLogo.Padding.Top;
            // Converts the position back to a 0–1 fraction of the free width, clamped to that
            // range. Math.Max(1, …) avoids dividing by zero or a negative number when the logo
            // fills the preview. For example, a free width of 200 with the image 50 past the
            // margin gives LogoX 0.25.
            _vp.LogoX = Math.Clamp((sx - VpMargine) / Math.Max(1, VpW - larghezza - 72), 0, 1);
            _vp.LogoY = Math.Clamp((sy - VpMargine) / Math.Max(1, VpH - altezza - 72), 0, 1);
            AggiornaVpAnteprima();
        }

        private void BrdVpLogo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clearing the grab point ends the drag, so later moves without a button are ignored.
            _vpPresa = null;
            BrdVpLogo.ReleaseMouseCapture();
        }

        private void AggiornaLinguaVpDinamico()
        {
            // Returns early when the controls don't exist yet, which can happen if the language
            // changes before the page is built.
            if (TxtVpTitolo == null) return;
            TxtVpTitolo.Text = T("Video personalizzato");
            TxtVpSottotitolo.Text = T("I video divertenti del photobooth, firmati col vostro evento: slideshow animato, sonoro del template all'800%. Le modifiche valgono per tutti e si applicano ai video da qui in poi.");
            TxtVpTrascina.Text = T("Trascina il logo con il mouse");
            TxtVpLogoVideo.Text = T("Logo nel video");
            TxtVpLogoVideoDesc.Text = T("Nell'angolo scelto, per tutta la durata.");
            TxtVpLogoSetup.Text = T("LOGO");
            TxtVpGrandezzaLbl.Text = T("Grandezza");
            TxtVpTrasparenzaLbl.Text = T("Trasparenza");
            TxtVpFinale.Text = T("Finale");
            TxtVpFinaleDesc.Text = T("Un secondo schermo animato a fine video: logo al centro, sottolineato dalla stessa piccola onda rossa dell'animazione su Instagram.");
            TxtVpDurataLbl.Text = T("Durata");
            TxtVpFondoLbl.Text = T("Sfondo");
            ChkVpNero.Content = T("Nero");
            ChkVpBianco.Content = T("Bianco");
            TxtVpScritteLbl.Text = T("Scritte");
            ChkVpInstagram.Content = "Instagram";
            ChkVpSito.Content = T("Indirizzo web");
            ChkVpTelefono.Content = T("Numero da chiamare");
            ChkVpScrivi.Content = T("Scrivi liberamente");
            TxtVpRipristina.Text = T("Ripristina");
            TxtVpSalva.Text = T("Salva");
            TxtVpFinTrascina.Text = T("Trascina il logo e la testata con il mouse");
            TxtVpFinCentro.Text = T("Centra");
            TxtVpFinLogoLbl.Text = T("Logo");
            TxtVpFinTestoLbl.Text = T("Testata");
            // The preview is redrawn only when the page is visible, since it depends on loaded
            // images.
            if (PageVideoPers.Visibility == Visibility.Visible) AggiornaVpAnteprima();
        }

        // Schermata finale di un video personalizzato, in anteprima e nel video vero:
        // logo e testata trascinabili nel riquadro, con dimensioni indipendenti.
        // L'immagine è generata a 880×704 e mostrata a metà scala.
        private void AggiornaFinaleVp(string? logo)
        {
            Rect spazioLogo = default, spazioTesto = default;
            // The renderer works at 880×704 and reports the logo and header rectangles in that
            // space through the out parameters.
            var img = _vp.FinaleAcceso ? CreaSchermataFinaleVp(_vp, logo, 880, 704, out spazioLogo, out spazioTesto) : null;
            ImgVpFinale.Source = img;
            // Rectangles are halved into preview coordinates. A logo at (440,200) sized 200×100
            // becomes (220,100) sized 100×50. A missing image or empty area gives Rect.Empty.
            _vpFinLogoR = img == null || spazioLogo.IsEmpty ? Rect.Empty
                : new Rect(spazioLogo.X / 2, spazioLogo.Y / 2, spazioLogo.Width / 2, spazioLogo.Height / 2);
            _vpFinTestoR = img == null || spazioTesto.IsEmpty ? Rect.Empty
                : new Rect(spazioTesto.X / 2, spazioTesto.Y / 2, spazioTesto.Width / 2, spazioTesto.Height / 2);
            Canale(BrdVpFinLogo, _vpFinLogoR);
            Canale(BrdVpFinTesto, _vpFinTestoR);
            if (!_vpFinLogoR.IsEmpty)
            {
                // Raising the guard keeps this programmatic slider change from writing
                // FinaleLogoGrandezza back through Vp_DoppioColore.
                _vpCaricando = true;
                // The slider shows the logo height as a percentage of VpFinH, clamped to the
                // slider range.
                SldVpFinLogo.Value = Math.Clamp(_vpFinLogoR.Height / VpFinH * 100, SldVpFinLogo.Minimum, SldVpFinLogo.Maximum);
                _vpCaricando = false;
            }
            TxtVpFinLogo.Text = $"{Math.Round(SldVpFinLogo.Value)}%";
        }

        private void Finale_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var bordo = (Border)sender;
            // A Tag of "logo" selects the logo. Any other tag drags the header.
            _vpFinPresa = (string)bordo.Tag;
            var corpo = _vpFinPresa == "logo" ? _vpFinLogoR : _vpFinTestoR;
            var cursore = e.GetPosition(CnvVpFinale);
            // Stores the cursor offset from the rectangle centre, so the centre follows the cursor
            // without jumping.
            _vpFinOffset = new Point(cursore.X - (corpo.X + corpo.Width / 2), cursore.Y - (corpo.Y + corpo.Height / 2));
            bordo.CaptureMouse();
            e.Handled = true;
        }

        private void Finale_MouseMove(object sender, MouseEventArgs e)
        {
            // An empty string means no end-screen element is being dragged.
            if (_vpFinPresa == "") return;
            var cursore = e.GetPosition(CnvVpFinale);
            // The centre is stored as a fraction of the preview size, clamped between 0.05 and
            // 0.95 so it never reaches the edge.
            double x = Math.Clamp((cursore.X - _vpFinOffset.X) / VpFinW, 0.05, 0.95);
            double y = Math.Clamp((cursore.Y - _vpFinOffset.Y) / VpFinH, 0.05, 0.95);
            if (_vpFinPresa == "logo") { _vp.FinaleLogoX = x; _vp.FinaleLogoY = y; }
            else { _vp.FinaleTestoX = x; _vp.FinaleTestoY = y; }
            // Only the end screen is rebuilt, not the whole preview.
            AggiornaFinaleVp(LogoVpEffettivo(_vp));
        }

        private void Finale_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _vpFinPresa = "";
            ((Border)sender).ReleaseMouseCapture();
        }

        private void btnVpFinaleCentro_Click(object sender, RoutedEventArgs e)
        {
            // Null clears all four dragged positions at once.
            _vp.FinaleLogoX = _vp.FinaleLogoY = _vp.FinaleTestoX = _vp.FinaleTestoY = null;
            AggiornaVpAnteprima();
        }

        private bool ProiezioneAttiva
        {
            get
            {
                try
                {
                    // The file is read once and the result is cached. It counts as active only if
                    // the file exists and its trimmed text is "1", so later changes to the file
                    // are not seen.
                    _proAttivaCache ??= File.Exists(ProiezioneAttivaFile) && File.ReadAllText(ProiezioneAttivaFile).Trim() == "1";
                }
                catch
                {
                    // A read error is cached as inactive.
                    _proAttivaCache = false;
                }
                return _proAttivaCache.Value;
            }
            set
            {
                // The cache is set before writing, so the new state holds in memory even when
                // saving fails, and the failure is only logged.
                _proAttivaCache = value;
                try
                {
                    File.WriteAllText(ProiezioneAttivaFile, value ? "1" : "0");
                }
                catch (Exception ex)
                {
                    AppLogger.Warn("Impossibile salvare lo stato della proiezione: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Looks up the in-memory cache, then pro_&lt;key&gt;.txt, then the built-in default, which
        /// is "" for unknown keys. A blank file or read error falls back to the default. The result
        /// is cached, so each key touches disk at most once.
        /// </summary>
        private string LeggiImpostazione(string chiave)
        {
            if (_proPref.TryGetValue(chiave, out var valore)) return valore;
            string predefinito = ProPredefiniti.GetValueOrDefault(chiave, "");
            try
            {
                string file = AppPaths.Combine("pro_" + chiave + ".txt");
                valore = File.Exists(file) ? File.ReadAllText(file).Trim() : predefinito;
            }
            catch
            {
                valore = predefinito;
            }
            if (valore == "") valore = predefinito;
            _proPref[chiave] = valore;
            return valore;
        }

        private void SalvaImpostazione(string chiave, string valore)
        {
            // Memory is updated first, so reads return the new value even if the file write fails.
            _proPref[chiave] = valore;
            try
            {
                File.WriteAllText(AppPaths.Combine("pro_" + chiave + ".txt"), valore);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Impossibile salvare la preferenza " + chiave + ": " + ex.Message);
            }
        }

        private void AvviaTimerProiezione()
        {
            // Calling this again is harmless because only one timer is ever created.
            if (_proTimer != null) return;
            _proTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _proTimer.Tick += ProiezioneTimer_Tick;
            _proTimer.Start();
        }

        /// <summary>
        /// Returns the session output folder if it exists. Otherwise it ensures the current event
        /// folder. An empty string means no folder, either because there is no event name or
        /// because creating the folder failed.
        /// </summary>
        private string CartellaProiezione()
        {
            string cartella = _session.CartellaOut ?? "";
            if (cartella != "" && Directory.Exists(cartella)) return cartella;
            if (string.IsNullOrWhiteSpace(_nomeEventoCorrente)) return "";
            try
            {
                return EventStore.AssicuraCartellaEvento(_nomeEventoCorrente);
            }
            catch (Exception ex)
            {
                AppLogger.Silent("Cartella evento non disponibile per la proiezione", ex);
                return "";
            }
        }

        /// <summary>
        /// Only the photo file name is sent, not its path. Most values go through
        /// LeggiImpostazione, so defaults apply, and "effetto" is read from the "effetto_foto"
        /// preference.
        /// </summary>
        private Dictionary<string, object> ParametriProiezione(string percorsoFoto, string destinazione, string logo)
        {
            return new Dictionary<string, object>
            {
                ["licenza"] = _chiaveLicenza,
                ["file"] = Path.GetFileName(percorsoFoto),
                ["nome"] = _adNome,
                ["logo"] = logo,
                ["lingua"] = _lingua,
                ["stile"] = LeggiImpostazione("stile"),
                ["colore"] = LeggiImpostazione("colore"),
                ["cornice"] = LeggiImpostazione("cornice"),
                ["testo"] = LeggiImpostazione("testo"),
                ["qr"] = ValoreQrProiezione(),
                ["effetto"] = LeggiImpostazione("effetto_foto"),
                ["durata"] = LeggiImpostazione("durata"),
                ["transizione"] = LeggiImpostazione("transizione"),
                ["proiezione"] = "1",
                ["musica"] = LeggiImpostazione("musica"),
                ["velocita"] = LeggiImpostazione("velocita"),
                ["sfondo"] = LeggiImpostazione("sfondo"),
                ["video"] = LeggiImpostazione("video"),
                ["destinazione"] = destinazione
            };
        }

        private static IEnumerable<string> FotoProiezione(string cartella, bool conVideo)
        {
            // GetFiles without a search option returns only the top-level JPEGs.
            string[] foto = Directory.GetFiles(cartella, "*.jpg");
            string sottocartella = Path.Combine(cartella, "c");
            // Videos are added only when asked for and only if the event's "c" video subfolder exists.
            // Otherwise only the top-level JPEGs are returned.
            if (!conVideo || !Directory.Exists(sottocartella)) return foto;
            // Photos come first, followed by the MP4 files of the subfolder.
            return foto.Concat(Directory.GetFiles(sottocartella, "*.mp4"));
        }
    }
}
