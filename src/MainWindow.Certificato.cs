/*
 * Keeps the main window's certificate frame in step with the saved certificate settings, draws its
 * previews, and composes the Party ID code, graphic and logo onto a shot. `_certificato` is the
 * persisted settings object; every change to it is written back with `Salva()`. When the
 * certificate graphic is put into the session, `CornicePrecedente` remembers the frame it replaced
 * and `CorniceApplicata` records the path it set. Turning the certificate off later restores that
 * previous frame or removes the frame. `_certLiveAttivo` and `_certLivePrecedente` hold a
 * separate, temporary live preview on the Stampa tab. Heavy image work runs through `Task.Run`,
 * and the measurements of the graphic and the logo are cached under keys made of path plus
 * last-write ticks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using Rect = OpenCvSharp.Rect;
using Size = OpenCvSharp.Size;
using ModalitaFoto = Photobooth.Services.SessionState.Modalita;

namespace Photobooth;

/// <summary>MainWindow — certificato.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Keeps a rolling list of recent titles, dropping the oldest first, and rewrites the whole
    /// list to disk on every call; file errors are only logged silently, so a failed write never
    /// interrupts the caller.
    /// </summary>
    private void MemorizzaTitoloCertificato(string titolo)
    {
        _certTitoliRecenti.Add(titolo.Trim());
        // Example: adding the 61st title makes the count 61, so index 0 is removed and 60 entries
        // remain.
        if (_certTitoliRecenti.Count > 60) _certTitoliRecenti.RemoveAt(0);
        try
        {
            // The folder is created first because `File.WriteAllLines` does not create missing
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(TitoliRecentiCertFile)!);
            File.WriteAllLines(TitoliRecentiCertFile, _certTitoliRecenti);
        }
        catch (Exception ex) { Services.AppLogger.Silent("Memorizzazione titoli certificato", ex); }
    }

    /// <summary>
    /// Decides whether the session should carry the certificate graphic as its frame. The
    /// certificate counts as applied only when the session's current frame equals
    /// `CorniceApplicata`, compared without regard to case. When the certificate is ready and set
    /// for every shot, the graphic is applied. When that mode is off but its frame is still
    /// applied, the previous frame is restored. Any exception is logged as a warning and the
    /// session is left as it was at that point.
    /// </summary>
    private void SincronizzaCorniceCertificato()
    {
        var cert = _certificato;
        if (cert == null) return;
        try
        {
            string? corrente = _session.PercorsoCornice;
            // A null `CorniceApplicata` means the certificate never put its graphic into the
            // session, so `applicata` is false whatever the current frame is.
            bool applicata = cert.CorniceApplicata != null && string.Equals(corrente, cert.CorniceApplicata, StringComparison.OrdinalIgnoreCase);
            if (cert.Pronto && cert.OgniScatto)
            {
                // La stessa cornice già applicata: grafica esportata invariata
                bool graficaAggiornata = applicata && File.GetLastWriteTimeUtc(Services.Certificato.PercorsoGrafica) <=
                                         File.GetLastWriteTimeUtc(cert.CorniceApplicata!);
                // Fast path: the applied frame is current and the graphic file was not written
                // after it, so only the previews are refreshed. If the graphic was rewritten
                // later, its timestamp is newer and the graphic is applied again below.
                if (applicata && graficaAggiornata)
                {
                    AggiornaPreviewCertificato();
                    AggiornaAnteprimaCornice();
                    return;
                }
                // The previous frame is recorded only when replacing a frame the certificate did
                // not set. Re-applying after a graphic update therefore keeps the user's original
                // frame as the one to restore.
                if (!applicata) cert.CornicePrecedente = corrente;
                ImpostaCorniceInSession(Services.Certificato.PercorsoGrafica);
                // Stores the path the session actually holds after `ImpostaCorniceInSession`,
                // because every later "applied" check compares against `_session.PercorsoCornice`.
                cert.CorniceApplicata = _session.PercorsoCornice;
                cert.Salva();
                AggiornaPreviewCertificato();
                AggiornaAnteprimaCornice();
                Services.AppLogger.Info($"Certificato: «{Path.GetFileName(cert.CornicePrecedente)}» → cornice {Environment.StackTrace}");
            }
            else if (applicata)                       // modo spento con la sua cornice ancora applicata
            {
                // The remembered frame is restored only if its file still exists; otherwise the
                // session is left without a frame.
                if (cert.CornicePrecedente != null && File.Exists(cert.CornicePrecedente))
                    ImpostaCorniceInSession(cert.CornicePrecedente);
                else
                    RimuoviCornicePerSessioneLibera();
                Services.AppLogger.Info($"Certificato: precedente «{Path.GetFileName(cert.CornicePrecedente)}» ripristinata dopo spegnimento {Environment.StackTrace}");
                // Both paths are cleared and saved, so a later sync sees the certificate as not
                // applied and does not restore anything twice.
                cert.CorniceApplicata = null;
                cert.CornicePrecedente = null;
                cert.Salva();
            }
        }
        catch (Exception ex) { Services.AppLogger.Warn($"Sincronizzazione certificato: {ex.Message}"); }
    }

    /// <summary>
    /// Shows the session frame with the certificate logo drawn over it in `CorniceOverlay`. This
    /// happens only during the live preview or while the session frame is the one the certificate
    /// applied; otherwise the method returns without touching the overlay. If the frame cannot be
    /// loaded, nothing changes. If there is no logo, the bare frame is shown.
    /// </summary>
    private void AggiornaPreviewCertificato()
    {
        var cert = _certificato;
        string? curInterna = _session.PercorsoCornice;
        bool partyIdNelModo = _certLiveAttivo ||
            (cert?.CorniceApplicata is { Length: > 0 } ca2 && string.Equals(ca2, curInterna, StringComparison.OrdinalIgnoreCase));
        if (cert == null || curInterna == null || !partyIdNelModo) return;
        try
        {
            var interna = Services.BitmapHelper.CaricaSafe(curInterna);
            if (interna == null) return;
            var h = LogoCertificato(cert);
            // `LogoCertificato` returns null when the logo is disabled, has no file, or fails to
            // load; in all those cases the plain frame is the preview.
            if (h == null) { CorniceOverlay.Source = interna; return; }
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawImage(interna, new System.Windows.Rect(0, 0, interna.PixelWidth, interna.PixelHeight));
                dc.DrawImage(h.Value.img, h.Value.area);
            }
            // At 96 DPI one device-independent unit equals one pixel, so the pixel-sized
            // rectangles drawn above map one-to-one onto the bitmap.
            var rtb = new RenderTargetBitmap(interna.PixelWidth, interna.PixelHeight, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(visual);
            // Freezing makes the bitmap immutable before it is handed to the image control.
            rtb.Freeze();
            CorniceOverlay.Source = rtb;           // preview = la cornice con il logo
        }
        catch (Exception ex) { Services.AppLogger.Warn($"Preview certificato: {ex.Message}"); }
    }

    /// <summary>
    /// Switches off every-shot mode and forgets the applied and previous frames without changing
    /// the session frame itself. A failed save is only logged, and the UI is refreshed regardless.
    /// </summary>
    private void SpegniCertificatoOgniScatto()
    {
        var cert = _certificato;
        if (cert == null || !cert.OgniScatto) return;
        cert.OgniScatto = false;
        cert.CorniceApplicata = null;
        cert.CornicePrecedente = null;
        try { cert.Salva(); }
        catch (Exception ex) { Services.AppLogger.Warn($"Salvataggio certificato: {ex.Message}"); }
        AggiornaUiCertificato();
    }

    /// <summary>
    /// Refreshes every certificate control from `_certificato`. Pronto drives the toggle, the
    /// status line, the previews and the effect button.
    /// </summary>
    private void AggiornaUiCertificato()
    {
        bool pronto = _certificato?.Pronto == true;
        if (ChkCertificatoAttivo != null)
        {
            // While `_certToggleInCarica` is true, `CertificatoAttivo_Changed` returns at once, so
            // setting `IsChecked` from code does not rerun the toggle logic.
            _certToggleInCarica = true;
            ChkCertificatoAttivo.IsChecked = pronto;
            _certToggleInCarica = false;
        }
        AggiornaStatoCertificatoSetup();
        AggiornaAnteprimeCertificato();                                      // anteprima con o senza la cornice certificato
        if (BtnCertificatoEffetto != null)
        {
            // The `!` is safe here only because `pronto` being true implies `_certificato` is not
            // null. The button shows only when the certificate is ready, not set for every shot,
            // and not in strip mode.
            bool show = pronto && !_certificato!.OgniScatto && !_session.IsStripMode;
            BtnCertificatoEffetto.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // If rendering the thumbnail throws, the thumbnail is cleared instead of keeping a
            // stale image.
            if (show && ImgCertificatoEffetto != null)
                try { ImgCertificatoEffetto.Source = Services.CertificatoRenderer.DaFile(Services.Certificato.PercorsoGrafica, 160); }
                catch { ImgCertificatoEffetto.Source = null; }
        }
    }

    // ================ Party ID — cornice all'Ultimo Scatto ================

    private async void PartyIdUltimoScatto_Click(object sender, RoutedEventArgs e)
    {
        // Without a last shot there is nothing to apply the Party ID to.
        if (_session.UltimoOriginale == null) return;
        // The Processing window is owned by this window and stays open only for the duration of
        // the awaited composition.
        Processing p = new Processing(T("A1FMV/SUXTE7lUktSE03JC8=")) { Owner = this };
        p.Show();
        bool ok = await ApplicaPartyIdAsync(_session.UltimoOriginale);
        p.Close();
        // The final photo is reloaded only on success, before the toast, so the toast appears over
        // the updated image.
        if (ok) RicaricaFotoFinale();
        if (ok)
            Toast(T("eZUU+1zVo+lf3aZZ+dJk3W5m8HP6PGLJRcGiNJweb5wHghVJ16FsWJQNsUl/XJ/HeCjf4ZCxFuz7Y3+GAFjOSA=="), ok: true);
        else
            MostraOverlayErrore(T("YNBUxSJ0J+aU6mMn72D8Afotv4dje6Sp31cQ/XlOBIdAAYpnfDwOgFOvWRclNeN+xfqbbKlAuuFJYi0z"));
    }

    // ================ Metadato cornice: Party ID ================

    private string? CorniceDaRicordare => _certLiveAttivo ? _certLivePrecedente : _session.PercorsoCornice;
    /// <summary>La cornice «normale» della sessione (cosa spento/live devono ripristinare).</summary>
    private string? CorniceNormale
    {
        // Returns the frame the session should go back to. During the live preview that is the
        // stashed frame. While the certificate graphic is applied it is `CornicePrecedente`.
        // Otherwise it is the current session frame.
        get
        {
            if (_certLiveAttivo) return _certLivePrecedente;
            var c2 = _certificato;
            if (c2?.CorniceApplicata != null && string.Equals(c2.CorniceApplicata, _session.PercorsoCornice, StringComparison.OrdinalIgnoreCase))
                return c2.CornicePrecedente;
            return _session.PercorsoCornice;
        }
    }

    // Anteprima nella scheda Certificato: la cornice selezionata + i buchi della grafica.
    private void AggiornaAnteprimaCornice()
    {
        // Shows the normal frame in the Certificato tab, falling back to an empty image at a fixed
        // height of 200 when there is no frame file.
        string? cornice = CorniceNormale;
        if (string.IsNullOrEmpty(cornice) || !File.Exists(cornice))
        {
            SetupCornicePreview.Source = null;
            SetupCorniceGrid.Height = 200;
            return;
        }
        // For the session's own current frame no holes are passed; for any other file the holes
        // are measured from that file.
        bool interna = string.Equals(cornice, _session.PercorsoCornice, StringComparison.OrdinalIgnoreCase);
        try
        {
            var img = CaricaCorniceConNumeri(cornice, interna ? null : MisuraGrafica(cornice).holes);
            SetupCornicePreview.Source = img;
            if (img != null && img.Width > 0)
                SetupCorniceGrid.Height = Math.Round(SetupCorniceGrid.Width * img.Height / img.Width);
        }
        catch (Exception ex) { Services.AppLogger.Warn($"Anteprima certificato: {ex.Message}"); }
    }

    // Mini-anteprima della grafica + riga di stato, nella scheda Certificato.
    private void AggiornaStatoCertificatoSetup()
    {
        // Without the mini image control the tab is not built yet, so neither the thumbnail nor
        // the status line is touched.
        if (ImgCertSetupMini == null) return;
        var cert = _certificato;
        try
        { ImgCertSetupMini.Source = File.Exists(Services.Certificato.PercorsoGrafica)
            ? Services.CertificatoRenderer.DaFile(Services.Certificato.PercorsoGrafica, 160) : null; }
        catch { ImgCertSetupMini.Source = null; }
        // The status text has three cases: not ready, ready for every shot, or ready for single
        // use.
        TxtCertSetupStato.Text = cert?.Pronto != true
            ? T("I+SxlanD0uxz9g3HRuusL1xAigDxn6rECIvKsSDKh/SdJXpbPen4uC0TjhgZBB7qrGIuUvrmJCsDCrpFFtUdS8XxJkMbEqqXVKA3S+whUlFJ2g==")
            : T(cert.OgniScatto ? "TK3bmj8G8Vvn2xWvnZNTFMdSVc8qU5r0Y5zhfdHwnIdFfcX5nNG3fTZWhql+GLWmlcFOCqDxN7dcqFSM6LQW2PlXk3V4VQ==" : "TK3bmj8G8Vvn2xWvnZNTFHVGizlRdjmfBZKnncWyBiEn32UYHWjC9uaUXmwJqYh2hz7AzGpwXuMl/Otcmflpu+wr8s3PWunzTVDDPyKhBWH4fU6vrwftA2O+emU7K+JQ");
    }

    /// <summary>
    /// Clears the live preview flags without restoring the stashed frame, unlike
    /// `ChiudiAnteprimaLive`, which puts it back into the session.
    /// </summary>
    private void AnnullaAnteprimaLive()
    {
        if (!_certLiveAttivo) return;
        _certLiveAttivo = false;
        _certLivePrecedente = null;
        AggiornaAnteprimeCertificato();
    }

    /// <summary>
    /// Shows the Stampa tab panel only when it is not hidden, the mode is not Libera, and the
    /// certificate is ready but not applied to every shot.
    /// </summary>
    private void AggiornaCorniceAiScatto(bool nascondi)
    {
        // Anteprima nella scheda Stampa: il pulsante evidenziato, con la cornice che arriverà.
        if (PnlCorniceAiScatto == null) return;
        bool show = !nascondi && PartyIdNelModo && _certificato?.Pronto == true && !_certificato.OgniScatto;
        PnlCorniceAiScatto.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        try { ImgCorniceAiScatto.Source = Services.CertificatoRenderer.DaFile(Services.Certificato.PercorsoGrafica, 160); }
        catch { ImgCorniceAiScatto.Source = null; }
        // The accent brush colours both the label and the button border while the live preview is
        // on. When it is off, the label is grey and the border purple.
        var acc = new SolidColorBrush(Color.FromRgb(167, 123, GracePeriodOre));
        LblCorniceAiStato.Text = _certLiveAttivo
            ? T("N56XTqv2nnTZjH/LDerJ27GZZZYdMtAlUvz5kiPxwBVG+Zn9l7ahoFC6Wh1E9J5L/Goxyz4RO0Uauz5Sh/VAY2ciepJJZ6yu/OrKHeNrAig=")
            : T("jrkyWqKiL6uOlh6i1jOqX7GZZZYdMtAlUvz5kiPxwBVG+Zn9l7ahoFC6Wh1E9J5Lykf2cycFIZQ+tJuED4oOOlSsqqM8ZuZsI69QVfFLMVUu/KI1Tm8WiaBE");
        LblCorniceAiStato.Foreground = _certLiveAttivo ? acc : new SolidColorBrush(Color.FromRgb(136, 136, 136));
        BtnCorniceAiScatto.BorderBrush = _certLiveAttivo ? acc : new SolidColorBrush(Color.FromRgb(122, 63, 160));
    }

    /// <summary>
    /// Toggles a live preview of the certificate graphic: the first click stashes the session frame
    /// and applies the graphic, and a second click restores it.
    /// </summary>
    private void CorniceAiScatto_Click(object sender, RoutedEventArgs e)          // anteprima live della cornice certificato (scheda Stampa)
    {
        // Ignored while the certificate is not ready or a capture is in progress.
        if (_certificato?.Pronto != true || _session.IsCapturing) return;
        if (_certLiveAttivo) { ChiudiAnteprimaLive(); return; }                 // secondo clic: torna com'era

        // The current frame is stashed before it is overwritten, since `ChiudiAnteprimaLive`
        // restores exactly this value.
        _certLivePrecedente = _session.PercorsoCornice;
        _certLiveAttivo = true;                                  // prima dell'anteprima: la preview usa la cornice «fantasma»
        ImpostaCorniceInSession(Services.Certificato.PercorsoGrafica);
        AggiornaCorniceAiScatto(false);
        AggiornaAnteprimeCertificato();
    }

    // Un Party ID SOLO-Timer: il nome della foto finisce con il timestamp memorizzato.
    private bool IsPartyIdSoloTimer() => _partyIdSoloTs != null && !string.IsNullOrEmpty(_session.PathOriginale) &&
        Path.GetFileNameWithoutExtension(_session.PathOriginale).EndsWith(_partyIdSoloTs, StringComparison.Ordinal);

    /// <summary>
    /// Skips recomposition when the photo is the last original and the certificate is already
    /// applied to every shot outside strip mode; in that case it only reloads the final photo.
    /// Otherwise it composes, in code-only mode when the file name ends with the stored timer
    /// timestamp.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ApplicaPartyIdAsync(string foto)
    {
        if (foto == _session.UltimoOriginale && _certificato?.Pronto == true && _certificato.OgniScatto && !_session.IsStripMode && PartyIdApplicato())
        {
            // Il Party ID era già applicato a questo scatto (al volo): nulla da rifare.
            Services.AppLogger.Info($"Party ID: già sulla cornice di «{Path.GetFileName(foto)}», non riapplico {Environment.StackTrace}");
            RicaricaFotoFinale();
            return true;
        }
        return await ComponiCertificatoAsync(foto, soloPartyId: IsPartyIdSoloTimer());
    }

    /// <summary>
    /// Ends the live preview and puts the stashed frame back, or removes the frame when the stash
    /// is empty or its file is gone. A restore error is logged, and the stash and previews are
    /// reset either way.
    /// </summary>
    private void ChiudiAnteprimaLive()
    {
        if (!_certLiveAttivo) return;
        _certLiveAttivo = false;
        try
        {
            if (!string.IsNullOrEmpty(_certLivePrecedente) && File.Exists(_certLivePrecedente))
                ImpostaCorniceInSession(_certLivePrecedente);
            else
                RimuoviCornicePerSessioneLibera();
        }
        catch (Exception ex) { Services.AppLogger.Warn($"Ripristino anteprima: {ex.Message}"); }
        _certLivePrecedente = null;
        AggiornaCorniceAiScatto(false);
        AggiornaAnteprimeCertificato();
    }

    /// <summary>
    /// Reacts to the user's toggle. On the first enable with no saved certificate, it installs the
    /// default graphic and builds a default certificate with preset colours, then saves it. It then
    /// reloads the certificate from disk, so `_certificato` is what `Carica()` returns.
    /// </summary>
    private void CertificatoAttivo_Changed(object sender, RoutedEventArgs e)
    {
        if (_certToggleInCarica) return;
        bool attivo = ChkCertificatoAttivo.IsChecked == true;
        if (attivo && _certificato == null && Services.Certificato.Carica() == null)
        {
            InstallaGraficaPredefinita();
            if (File.Exists(Services.Certificato.PercorsoGrafica))
            {
                var c2 = CertificatoFactoryDefault(T("x6sZ+1GeCUnGuA=="));
                // The text area is recalculated before the field colours are set and the rows are
                // made uniform.
                RicalcolaAreaScritte(c2);
                foreach (var ca in c2.Campi)
                {
                    ca.Colore = ca.IsTitolo ? T("kQ4a+lX8vuDncYE8YU/52Q==") : T("pLirZPx9ANRuhgjXIpgayg==");
                    ca.Contorno = T("c+aCJuVO98afCikVs2UIYg==");
                    ca.ColoreEtichetta = T("kQ4a+lX8vuDncYE8YU/52Q==");
                }
                // Rows are made uniform only when the certificate adapts to the phrases.
                if (c2.AdattaAlleFrasi) c2.UniformaRighe();
                c2.Attivo = true;
                try { c2.Salva(); } catch (Exception cx) { Services.AppLogger.Warn($"Salvataggio certificato: {cx.Message}"); }
                // A failed save leaves `Carica()` returning null here, and the method then falls
                // into the no-certificate branch below.
                _certificato = Services.Certificato.Carica();
                Services.AppLogger.Info(T("em92WGyhJr6m8ybM/xlg6KtKAwHxkjMpBTIzYDjdVHc="));
            }
        }
        if (_certificato == null || !File.Exists(Services.Certificato.PercorsoGrafica))
        {
            // Because `Pronto` is not true here, the refresh leaves the checkbox unticked again;
            // enabling opens the editor on page 1 instead.
            AggiornaUiCertificato();                                  // spunta senza effetto: niente certificato pronto
            if (attivo) ApriCertificato(1);
            return;
        }
        _certificato.Attivo = attivo;
        Services.AppLogger.Info($"{T("cGsl0m4wcXgowJdt/iiVoC21wx7rfQbbO7ZtrEQt/8A=")}{(_certificato.Attivo ? T("ReuB6UNGo2Df7CO5bZ7KQQ==") : T("plvv74TEDVtb93N4QfKoPw=="))}");
        if (!attivo) ChiudiAnteprimaLive();                              // anteprima attiva: si chiude e torna la cornice normale della sessione
        try { _certificato.Salva(); }
        catch (Exception ex) { Services.AppLogger.Warn($"Salvataggio certificato: {ex.Message}"); }
        SincronizzaCorniceCertificato();                                          // sincronizza la cornice applicata
        AggiornaUiCertificato();
    }

    // Il Party ID è davvero applicato allo scatto corrente?
    private bool PartyIdApplicato() => _certificato?.Pronto == true && _certificato.OgniScatto && !_session.IsStripMode;
    // Modo Party ID attivo.
    private bool PartyIdNelModo => _session.ModoAttuale != ModalitaFoto.Libera;

    /// <summary>
    /// In a Party ID mode the certificate is synced with the session. In Libera mode the live
    /// preview is closed and an applied certificate frame is swapped back for the previous one.
    /// `CorniceApplicata` stays set, but after the swap it no longer matches the session frame.
    /// </summary>
    private void AggiornaCertificatoPerModo()
    {
        if (PartyIdNelModo) { SincronizzaCorniceCertificato(); AggiornaAnteprimeCertificato(); return; }    // in Party ID il certificato e la sessione collimano
        ChiudiAnteprimaLive();
        var c2 = _certificato;
        if (c2?.CorniceApplicata != null && string.Equals(c2.CorniceApplicata, _session.PercorsoCornice, StringComparison.OrdinalIgnoreCase))
        {
            if (c2.CornicePrecedente != null && File.Exists(c2.CornicePrecedente))
                ImpostaCorniceInSession(c2.CornicePrecedente);
            else
                RimuoviCornicePerSessioneLibera();
            AggiornaCorniceAiScatto(false);
        }
        AggiornaAnteprimeCertificato();
    }

    /// <summary>
    /// Same flow as the Party ID button, but it always composes the full certificate and never
    /// skips an already applied shot.
    /// </summary>
    private async void CertificatoUltimoScatto_Click(object sender, RoutedEventArgs e)
    {
        if (_session.UltimoOriginale == null) return;
        Processing p = new Processing(T("heiNCzatHNmPsDZTJpT3VyJoRT47tYHKPwXxhgyaqHgCRneXDojzU35vnMIFn2Yk")) { Owner = this };
        p.Show();
        bool ok = await ComponiCertificatoAsync(_session.UltimoOriginale);
        p.Close();
        if (ok) RicaricaFotoFinale();
        if (ok) Toast(T("Td32GeOmxv8czrJXdNI8nMKtUHlmoZ9SkPxeVW/yCuSOuUBZaU29KO1ujY/y9XBu"), ok: true);
        else MostraOverlayErrore(T("FJPB9olWwtGqeklMwd3MaQAb8P+acnnv7ESD5r00r7Ti+Hu8DLgHrE+5wlaiaaxFqzsOBbhIr3NGbgbN"));
    }

    // ================ Prove Certificato (miniature con la cornice) ================

    // «Rigenera» visibile finché la stessa foto non è stata rigenerata tre volte.
    private void AggiornaRigenera(string ts, bool rigenerato)
    {
        // A different photo timestamp resets the regeneration counter.
        if (ts != _certUltimoTs)                           // nuova foto: contatore azzerato
        { _certUltimoTs = ts; _certRigenerazioni = 0; }
        if (rigenerato) _certRigenerazioni++;
        // Example: regenerating the same photo three times makes the counter 1, 2, then 3, so the
        // button shows after the first two and hides after the third. It is also hidden whenever
        // `rigenerato` is false.
        if (BtnCertificatoRigenera != null)
            BtnCertificatoRigenera.Visibility = rigenerato && _certRigenerazioni < 3 ? Visibility.Visible : Visibility.Collapsed;
    }

    // Misura + buchi della grafica del certificato, con la cache (chiave = percorso + ora di modifica del file).
    private (Size dim, List<Rect> holes) MisureGraficaCertificato()
    {
        var gT = Services.Certificato.PercorsoGrafica;
        // The last-write ticks make a rewritten graphic at the same path miss the cache. Setting
        // `_certHolesKey` to null forces a new measurement.
        string gKey = gT + T("zzgaQsQKLwUWMvw2g8Bz0w==") + File.GetLastWriteTimeUtc(gT).Ticks;
        if (_certHolesKey != gKey)
        {
            var mis = MisuraGrafica(gT);
            // The shared `_certHoles` list is cleared and refilled in place, so callers hold the
            // same list instance, which changes on the next re-measure.
            _certDim = mis.dim; _certHoles.Clear(); _certHoles.AddRange(mis.holes); _certHolesKey = gKey;
        }
        return (_certDim, _certHoles);
    }

    /// <summary>
    /// A stored logo name is resolved inside the certificate folder and used only if that file
    /// exists.
    /// </summary>
    private static string? PercorsoLogo(Services.Certificato c)
    {
        if (c.LogoFile != null)
        {
            string p = Path.Combine(Services.Certificato.Cartella, c.LogoFile);
            if (File.Exists(p)) return p;
        }
        // With no stored logo, or a stored logo whose file is missing, the path comes from UltimoLogoSalvato().
        return UltimoLogoSalvato();
    }

    /// <summary>
    /// Returns the logo image and its area in graphic pixels, or null when `Logo` is false, no path
    /// resolves, or loading throws. The image is cached under its path plus last-write ticks, and
    /// its area is placed against the first hole of the graphic.
    /// </summary>
    private (BitmapSource img, System.Windows.Rect area)? LogoCertificato(Services.Certificato c)
    {
        if (c.Logo == false) return null;
        string? p = PercorsoLogo(c);
        if (p == null) return null;
        try
        {
            string key = p + T("zzgaQsQKLwUWMvw2g8Bz0w==") + File.GetLastWriteTimeUtc(p).Ticks;
            if (_certLogoCache?.Item1 != key)
                _certLogoCache = (key, Services.CertificatoRenderer.DaFile(p, 0));
            var img = _certLogoCache.Value.Item2;
            var (dim, holes) = MisureGraficaCertificato();
            return (img, PosizioneLogo(c.LogoPos, (double)img.PixelWidth / img.PixelHeight,
                dim.Width, dim.Height, holes[0]));
        }
        catch (Exception ex) { Services.AppLogger.Warn($"Anteprima logo certificato: {ex.Message}"); return null; }
    }

    /// <summary>
    /// With a three-value position, the values are x, y and width in graphic pixels. Example: in a
    /// 1200-wide graphic a width of 800 is clamped to 600, and an aspect ratio of 2 gives a height
    /// of 300. x and y are then clamped so the logo stays inside the graphic.
    /// </summary>
    private static System.Windows.Rect PosizioneLogo(double[]? pos, double rapporto, double larghezza, double altezza, Rect buco)
    {
        double[] valori;
        if (pos != null && pos.Length == 3)
        {
            valori = pos;
            double larg = Math.Clamp(valori[2], 40, larghezza / 2);         // larghezza in pixel
            double alt = larg / rapporto;
            return new System.Windows.Rect(Math.Clamp(valori[0], 0, Math.Max(0, larghezza - larg)), Math.Clamp(valori[1], 0, Math.Max(0, altezza - alt)), larg, alt);
        }
        // Default placement: one sixth of the shorter side, with the longer logo edge fitted to
        // it. Example: a 1200×1800 graphic gives side 200 and margin 40; a ratio of 2 gives
        // 200×100. In a hole at (100,100,1000,1000) the logo lands at (140,960).
        double lato = Math.Min(larghezza, altezza) / 6, margine = lato / 5, lw = rapporto >= 1 ? lato : lato * rapporto, lh = rapporto >= 1 ? lato / rapporto : lato;  // posizione iniziale: in basso a sinistra nel buco
        return new System.Windows.Rect(buco.X + margine, buco.Bottom - lh - margine, lw, lh);
    }

    // Dimensione e buchi trasparenti della grafica del certificato.
    private (Size dim, List<Rect> holes) MisuraGrafica(string percorso)
    {
        // The file is read unchanged so a fourth channel, if present, is kept for finding
        // transparent holes.
        using var green = new Mat(percorso, ImreadModes.Unchanged);
        var holes = new List<Rect>();
        if (green.Channels() >= 4)                          // con il canale alpha: i buchi trasparenti
            holes.AddRange(TrovaDaCanaleAlpha(green));
        // When no hole is found, the whole image becomes the hole, so `holes[0]` always exists for
        // the callers that index it.
        if (holes.Count == 0)
            holes.Add(new Rect(0, 0, green.Width, green.Height));
        return (green.Size(), holes);
    }

    // Il ritaglio della foto con le proporzioni del buco, centrato sulle persone trovate (o sulla foto).
    private Rect RitaglioFoto(Mat foto, string percorso, double rapporto)
    {
        // The result is cached by path only, so the same photo returns the same crop.
        if (_certRitagli.TryGetValue(percorso, out var salvato)) return salvato;   // stessa foto: stesso ritaglio
        int larghezza = foto.Width, altezza = foto.Height;
        int largRitaglio = larghezza, altRitaglio = altezza;
        // Takes the largest rectangle with the hole's ratio. Example: a 6000×4000 photo with ratio
        // 1 has 1.5 > 1, so the crop is 4000×4000.
        if ((double)larghezza / altezza > rapporto) largRitaglio = (int)Math.Round(altezza * rapporto);   // foto più larga del buco: ritaglio in orizzontale
        else altRitaglio = (int)Math.Round(larghezza / rapporto);                         // più alta: ritaglio in verticale
        double cx = larghezza / 2.0, cy = altezza / 2.0;                        // foto senza persona: centro del ritaglio = centro della foto
        var figure = Services.IntagliTesta.RiquadriPersone(foto);
        if (figure.Count > 0)
        {
            var area = figure[0];
            foreach (var f in figure) area |= f;                    // unione di tutte le persone
            cx = area.X + area.Width / 2.0;
            // Centres on the union of all detected people, raised by 8% of the crop height.
            // Without people the centre of a 6000×4000 photo gives a crop at (1000,0).
            cy = area.Y + area.Height / 2.0 - altRitaglio * 0.08;            // centro un po' più in alto
        }
        // Clamping keeps the crop inside the photo even when people sit near an edge.
        int ax = (int)Math.Round(Math.Clamp(cx - largRitaglio / 2.0, 0, larghezza - largRitaglio));
        int ay = (int)Math.Round(Math.Clamp(cy - altRitaglio / 2.0, 0, altezza - altRitaglio));
        var ritaglio = new Rect(ax, ay, largRitaglio, altRitaglio);
        // Clearing first keeps at most one cached crop.
        _certRitagli.Clear(); _certRitagli[percorso] = ritaglio;          // un solo ritaglio in memoria
        Services.AppLogger.Info($"Ritaglio codice {largRitaglio}×{altRitaglio} a ({ax},{ay}): {figure.Count} teste");
        return ritaglio;
    }

    // Il certificato pronto come immagine: la foto nel buco e la grafica disegnata sopra.
    // Se la foto non c'è il buco resta riempito di un colore fisso.
    private byte[] ImmagineCertificato(string? pathOriginale)
    {
        // Builds a canvas the size of the graphic filled with a constant colour. The photo crop is
        // resized into the first hole with Lanczos4, or the hole is filled with a fixed colour
        // when the photo is missing. The graphic is then overlaid on top, and the result is
        // encoded with JPEG quality 95.
        var (dim, holes) = MisureGraficaCertificato();
        using var full = new Mat(dim, MatType.CV_8UC3, new Scalar(SECONDI_MINIMI_PER_ANNULLA, SECONDI_MINIMI_PER_ANNULLA, SECONDI_MINIMI_PER_ANNULLA));
        var r0 = holes[0];
        if (pathOriginale != null && File.Exists(pathOriginale))
        {
            using var orig = new Mat(pathOriginale, ImreadModes.Color);
            using var sq = new Mat(orig, RitaglioFoto(orig, pathOriginale, (double)r0.Width / r0.Height));
            using var resized = new Mat();
            Cv2.Resize(sq, resized, r0.Size, 0, 0, InterpolationFlags.Lanczos4);   // ritaglio → buco
            // `new Mat(full, r0)` is a view onto the canvas pixels, so `CopyTo` writes directly
            // into `full`.
            using var dst = new Mat(full, r0);
            resized.CopyTo(dst);
        }
        else
        {
            using var dst = new Mat(full, r0);
            dst.SetTo(new Scalar(85, 75, 60));                     // riempimento quando manca la foto
        }
        ApplicaCorniceOverlay(full, Services.Certificato.PercorsoGrafica);
        Cv2.ImEncode(T("ivISkAFF1NlQcYH/wjU3VA=="), full, out var jpg, new[] { new ImageEncodingParam(ImwriteFlags.JpegQuality, 95) });
        return jpg;
    }

    // La foto ritagliata come nel certificato, ridotta e compressa per l'IA.
    private string FotoCertificatoBase64(string percorso)
    {
        // Uses the same hole and crop as the printed certificate, so the analysed framing matches
        // the output.
        var r0 = MisureGraficaCertificato().holes[0];
        using var orig = new Mat(percorso, ImreadModes.Color);
        using var sq = new Mat(orig, RitaglioFoto(orig, percorso, (double)r0.Width / r0.Height));
        // The scale never enlarges the image. It caps the longest side at 1568 and the area near
        // 1.15 million pixels. Example: a 4000×4000 crop gives min(0.392, 0.268) = 0.268, about
        // 1072×1072.
        double t = Math.Min(1.0, Math.Min(1568.0 / Math.Max(sq.Width, sq.Height), Math.Sqrt(1_150_000.0 / ((long)sq.Width * sq.Height))));
        using var img = new Mat();
        // Area interpolation is used because this branch only downsizes.
        if (t < 1.0) Cv2.Resize(sq, img, new OpenCvSharp.Size(), t, t, InterpolationFlags.Area);
        else sq.CopyTo(img);
        Cv2.ImEncode(T("ivISkAFF1NlQcYH/wjU3VA=="), img, out var buf, new[] { new ImageEncodingParam(ImwriteFlags.JpegQuality, ChiusuraCameraDifferitaSec) });
        Services.AppLogger.Info($"🪪 Certificato per l'IA: {img.Width}×{img.Height} → {buf.Length / 1024} KB");
        return Convert.ToBase64String(buf);
    }

    // Crea il certificato sullo scatto: foto nel buco + cornice + Party ID.
    // soloPartyId = un Party ID SOLO-Timer.
    private async System.Threading.Tasks.Task<bool> ComponiCertificatoAsync(string foto, bool soloPartyId = false)
    {
        // Composes the certificate onto the photo. It requires either a ready certificate or
        // code-only mode, plus an existing photo. The QR file is written and the composition runs
        // on the thread pool, and the temporary QR file is deleted in `finally`. On success the
        // title is remembered and the applied frame is recorded; any exception is logged and
        // returns false.
        var cert = _certificato;
        if ((cert?.Pronto != true && !soloPartyId) || !File.Exists(foto)) return false;
        try
        {
            using var pid = Services.PartyID.Crea();
            const double jitter = 0.06;
            try
            {
                string? percorso = null;
                if (cert != null) { percorso = await System.Threading.Tasks.Task.Run(() => ScriviQrPartyId(pid, cert.Colore, cert.Bordo,
                    jitter, 1.0, cert.Pianeta || cert.KeywordSfondo is { Length: > 0 })); if (percorso == null) return false; }
                // In code-only mode the person area stays an empty rectangle.
                Rect figura = new(0, 0, 0, 0);
                if (!soloPartyId)
                {
                    using Mat originalePerProporzioni = new Mat(foto, ImreadModes.ReducedColor2), fg = new Mat(foto, ImreadModes.Unchanged);
                    // People are searched only in the top-left region of at most 2048×2048 of the
                    // full-size read.
                    using var crt = new Mat(fg, new Rect(0, 0, Math.Min(2048, fg.Width), Math.Min(2048, fg.Height)));
                    if (crt.Channels() >= 4)
                    {
                        var figure = Services.IntagliTesta.RiquadriPersone(crt, 0.30);
                        if (figure.Count > 0)
                        {
                            figura = figure[0];
                            // All detected people are merged into one bounding rectangle; with
                            // none found, the whole searched region is used.
                            for (int i = 1; i < figure.Count; i++) figura = figura.Union(figure[i]);
                        }
                        else figura = new Rect(0, 0, crt.Width, crt.Height);
                        // The area is measured on the full-size photo; the compose takes it on the half-size read.
                        figura = new Rect(figura.X / 2, figura.Y / 2, figura.Width / 2, figura.Height / 2);
                    }
                    // Without alpha the compose receives the full bounds of the half-size read.
                    else
                        figura = new Rect(0, 0, originalePerProporzioni.Width, originalePerProporzioni.Height);
                }
                // The graphic is passed only in every-shot mode; otherwise it is null.
                string? grafica = cert?.OgniScatto == true ? Services.Certificato.PercorsoGrafica : null;
                string? logo = cert != null && cert.Logo != false ? PercorsoLogo(cert) : null;       // logo esplicitamente disattivato = nessuno
                double[]? logoPos = cert?.LogoPos;
                bool cybenexOns = Services.Cybenex.GodMode;
                await System.Threading.Tasks.Task.Run(() => { Services.PartyID.ComponiCornice(percorso, heldaImg: foto, composite: TargetPath, redOrange: InLandscape, cert: cert, partyID: pid.PartyID, banner: cert?.Banner ?? 0, interni: cert?.Interni ?? BaseFrom, messaggi: cert?.Messaggi, logo: logo, logoPos: logoPos, hashtag: cert?.Hashtag, logoEffetto: cert?.LogoEffetto ?? 0, raggioArrotondamento: InLandscape ? (int)RaggioContornoCantiere : 0, branca: cert?.Branca ?? true, figura: figura, senzaSfondo: cert?.SenzaSfondo == true, foglioBianco: cert?.GraficaFoglioBianco == true, cybenex: cybenexOns, percorsoGrafica: grafica); });
                // With no certificate, the fixed pink colour is used for the code.
                if (cert?.Pronto != true)      // senza certificato pronto: solo il codice sopra la foto
                    await System.Threading.Tasks.Task.Run(() => Services.PartyID.ComponiSoloCodice(foto, TargetPath, pid.PartyID, figura,
                        cert == null ? Color.FromRgb(252, 0, 121) : Color.FromRgb(cert.Colore.R, cert.Colore.G, cert.Colore.B)));
            }
            finally { try { File.Delete(pid.Percorso); } catch (Exception ex) { Services.AppLogger.Silent("Pulizia QR temporaneo — UI", ex); } }
            // The session frame is removed after composing. In every-shot mode, `CorniceApplicata`
            // then records whatever session frame remains.
            RimuoviCornicePerSessioneLibera();
            MemorizzaTitoloCertificato(pid.TitoloFoto!);               // memorizza il titolo dopo creazione QR
            if (cert?.OgniScatto == true)
            {
                cert.CorniceApplicata = _session.PercorsoCornice;   // la stessa cornice applicata per capire quando il certificato viene disattivato
                try { cert.Salva(); } catch (Exception ex) { Services.AppLogger.Warn($"Certificato applicato: {ex.Message}"); }
            }
            Services.AppLogger.Info($"🪪 Cornice con il certificato: {Path.GetFileName(foto)} (Certificato Party ID {pid.PartyID})");
            // Only when there is no certificate is the QR path stored in the session.
            if (cert == null) _session.QRFintoPath = pid.Percorso!;
            return true;
        }
        catch (Exception ex) { Services.AppLogger.Warn($"Party ID fallito: {ex.Message}"); return false; }
    }

    private void ModificaCertificato_Click(object sender, RoutedEventArgs e)
    {
        ApriCertificato(1);   // lì si modifica tutto
    }

    /// <summary>
    /// Cancels pending work from `_ecCts`, hides the page and clears its caches. If the graphic was
    /// changed but not confirmed, it writes back the saved bytes, or deletes the file when no
    /// graphic existed before.
    /// </summary>
    private void ChiudiPaginaCertificato_Click(object sender, RoutedEventArgs e)
    {
        _ecCts?.Cancel(); ChiudiTastiera();
        PageCertificato.Visibility = Visibility.Collapsed;
        CanvasCertCaselle.Children.Clear();
        SvuotaCacheCertificato();
        if (_certGraficaCambiata)        // grafica cambiata e non confermata: torna quella di prima
        {
            try
            {
                if (_certGraficaPrima != null) File.WriteAllBytes(Services.Certificato.PercorsoGrafica, _certGraficaPrima);
                else File.Delete(Services.Certificato.PercorsoGrafica);
                Services.AppLogger.Info(T("X8DaAY9VjypVI5unclh2xGjCDIv2lwQbiFNj6YZYXCh5fZO/5dWQuYPsvFCaIO+9"));
            }
            catch (Exception ex) { Services.AppLogger.Warn($"Grafica del certificato non ripristinata: {ex.Message}"); }
            _certHolesKey = null; _certBase = null;     // si rileggerà dal ripristino
        }
        _certGraficaCambiata = false; _certGraficaPrima = null;           // nessun ripristino aggiuntivo (modifica salvata o nessuna modifica)
    }

}
