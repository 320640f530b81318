/*
 * Handles the certificate wizard in the main window. It lets the user drag or resize certificate
 * fields on the preview canvas, snapping them to the horizontal edges of the other active fields
 * and drawing a dashed guide line. It also moves between the three wizard pages, saves the
 * certificate, takes in AI proposals, and loads, applies or discards the AI graphic together with
 * its windows. A drag begins in IniziaTrascinamentoCampo, which stores a snapshot in the
 * _certDrag* fields. TrascinaCampo rebuilds the field from that snapshot on every move, and
 * FineTrascinamentoCampo ends the drag by setting _certDragIdx back to -1. Most commands do
 * nothing while _ecLavoro is set.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using Photobooth.Services;
using Photobooth.Models;

namespace Photobooth;

public partial class MainWindow
{
    /// <summary>Disegna sopra l'anteprima del certificato il riquadro della
    /// scheda, che si può trascinare col mouse.</summary>
    private void DisegnaCampoCertificato(double scala)
    {
        // Without an open wizard there is nothing to draw on.
        if (_certWiz is not { } c)
        { return; }
        (BitmapSource sfondo, System.Windows.Rect scheda)? a = LogoCertificato(c);
        // LogoCertificato can return no preview, and then no box is added.
        if (a is not { } anteprima)
        { return; }
        System.Windows.Media.Brush colore = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xD2, 0x7A));
        // The box size is the card size in image units times the scale, so a 600-unit-wide card at
        // scale 0.5 gives a 300-pixel box.
        Border riquadro = new()
        {
            Width = (anteprima.scheda.Width * scala),
            Height = (anteprima.scheda.Height * scala),
            Cursor = System.Windows.Input.Cursors.SizeAll,
            BorderBrush = colore,
            BorderThickness = new Thickness(2),
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x10, 0xFF, 0xD2, 0x7A)),
        };
        // Both locals are captured by the three handlers below. inizio is in canvas pixels, while
        // partenza is in image units and is updated on release so that the next drag starts where
        // the last one ended.
        System.Windows.Point inizio = default;
        System.Windows.Rect partenza = anteprima.scheda;
        riquadro.MouseLeftButtonDown += (_, e) =>
        {
            inizio = e.GetPosition(CanvasCertCaselle);
            // Capturing the mouse keeps move and release events arriving even when the pointer
            // leaves the box.
            riquadro.CaptureMouse();
            e.Handled = true;
        };
        riquadro.MouseMove += (_, e) =>
        {
            if (!riquadro.IsMouseCaptured)
            { return; }
            System.Windows.Point pos = e.GetPosition(CanvasCertCaselle);
            // The new left edge is the start position in pixels plus the pointer's travel. For
            // example, X 100 at scale 0.5 with a 30-pixel move to the right gives 80.
            System.Windows.Controls.Canvas.SetLeft(riquadro, partenza.X * scala + pos.X - inizio.X);
            System.Windows.Controls.Canvas.SetTop(riquadro, partenza.Y * scala + pos.Y - inizio.Y);
        };
        riquadro.MouseLeftButtonUp += (_, e) =>
        {
            if (!riquadro.IsMouseCaptured)
            { return; }
            riquadro.ReleaseMouseCapture();
            // The dropped position is converted back to image units by dividing by the scale. The
            // size is unchanged.
            partenza = new System.Windows.Rect(
                System.Windows.Controls.Canvas.GetLeft(riquadro) / scala,
                System.Windows.Controls.Canvas.GetTop(riquadro) / scala,
                partenza.Width,
                partenza.Height);
        };
        // The initial position uses the same scaling as the drag, so the box first appears over
        // the card.
        System.Windows.Controls.Canvas.SetLeft(riquadro, anteprima.scheda.X * scala);
        System.Windows.Controls.Canvas.SetTop(riquadro, anteprima.scheda.Y * scala);
        CanvasCertCaselle.Children.Add(riquadro);
    }

    /// <summary>Inizia a trascinare il campo «idx»: con «resize» lo si
    /// ridimensiona invece di spostarlo. Un campo non ancora selezionato
    /// diventa quello selezionato.</summary>
    private void IniziaTrascinamentoCampo(int idx, bool resize, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_certWiz is not { } c)
        { return; }
        // idx must be a valid index into Campi, otherwise the indexer throws.
        CampoCertificato campo = c.Campi[idx];
        // The original geometry is stored once here. TrascinaCampo then works from this snapshot
        // plus the total pointer travel, not step by step, so clamping or snapping on one move
        // never carries into the next.
        _certDragIdx = idx;
        _certDragResize = resize;
        _certDragStart = e.GetPosition(CanvasCertCaselle);
        _certDragX = campo.X;
        _certDragY = campo.Y;
        _certDragW = campo.W;
        _certDragH = campo.H;
        // Selecting a different field reloads its editor and redraws the boxes before the capture,
        // so the lookup below searches the redrawn children.
        if (_certCampoSel != idx)
        {
            _certCampoSel = idx;
            CertCaricaCampo();
            CertDisegnaRiquadri();
        }
        // The box is found by its integer Tag. If no Border carries this index, no capture happens
        // and TrascinaCampo ignores the moves.
        CanvasCertCaselle.Children.OfType<Border>().FirstOrDefault(r => r.Tag is int t && t == idx)?.CaptureMouse();
        e.Handled = true;
    }

    private void TrascinaCampo(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Moves only count while a drag is active and the sender box holds the capture.
        if (_certDragIdx < 0 || sender is not Border riquadro || !riquadro.IsMouseCaptured || _certWiz is not { } c)
        { return; }
        // The scale is preview pixels per image unit. With an 800-pixel preview of a 2000-unit
        // certificate it is 0.4, so a 20-pixel move becomes 50 units.
        double scala = CertAnteprimaW / _certDim.Width;
        System.Windows.Point pos = e.GetPosition(CanvasCertCaselle);
        double dx = (pos.X - _certDragStart.X) / scala;
        double dy = (pos.Y - _certDragStart.Y) / scala;
        CampoCertificato campo = c.Campi[_certDragIdx];
        // At scale 0.4 the threshold is 22.5 image units.
        double soglia = 9 / scala; // ~9 px sullo schermo
        // Riferimenti: i tre estremi orizzontali degli altri campi attivi.
        static IEnumerable<double> Riferimenti(CampoCertificato altro) =>
            new double[]
            {
                altro.X,
                altro.X + altro.W / 2,
                altro.X + altro.W,
            };
        // Each other active field, compared by reference, contributes its left edge, centre and
        // right edge, so two other fields give six lines.
        List<double> riferimenti = c.CampiAttivi
            .Where(f => !ReferenceEquals(f, campo))
            .SelectMany(Riferimenti)
            .ToList();
        // Linea di riferimento col trascinamento: il campo scatta
        // (magnetismo) contro il riferimento vicino; se il campo si
        // stacca, la linea sparisce.
        double? guida = null;
        if (_certDragResize)
        {
            // Ritocca larghezza e altezza e aggancia il lato destro alla
            // linea più vicina.
            double destra = campo.X + Math.Clamp(_certDragW + dx, 40, _certDim.Width - campo.X);
            // After sorting by distance, the first reference within the threshold is the nearest
            // one. If the nearest is too far, none qualify and NaN means no snap.
            double magnete = riferimenti.OrderBy(r => Math.Abs(r - destra)).FirstOrDefault(r => Math.Abs(r - destra) < soglia, double.NaN);
            if (!double.IsNaN(magnete))
            { destra = magnete; guida = magnete; }
            // Width never drops below 40 even after snapping to a line left of that limit.
            campo.W = Math.Max(40, destra - campo.X);
            // Height is clamped between AttesaVideoFps and the space below the field's top.
            campo.H = Math.Clamp(_certDragH + dy, AttesaVideoFps, _certDim.Height - campo.Y);
            riquadro.Width = campo.W * scala;
            riquadro.Height = campo.H * scala;
        }
        else
        {
            // Sposta: aggancia l'estremo più vicino (sinistro, centro, destro)
            // a una linea di riferimento.
            double x = Math.Clamp(_certDragX + dx, 0, _certDim.Width - campo.W);
            // The best distance starts at the threshold and shrinks with each closer match, so the
            // final choice is the single nearest pair over all three edges and all references.
            double migliore = soglia;
            // The offset turns a snapped edge back into a left coordinate. With W 200 and x 395,
            // the centre 495 snaps to a reference at 500 and gives x 400.
            foreach ((double estremo, double offset) in new[] { (x, 0d), (x + campo.W / 2, campo.W / 2), (x + campo.W, campo.W) })
            {
                foreach (double riferimento in riferimenti)
                {
                    if (Math.Abs(estremo - riferimento) < migliore)
                    {
                        migliore = Math.Abs(estremo - riferimento);
                        guida = riferimento;
                        x = riferimento - offset;
                    }
                }
            }
            // The snap can push the field past the border, so X is clamped again. Y is clamped but
            // never snapped.
            campo.X = Math.Clamp(x, 0, _certDim.Width - campo.W);
            campo.Y = Math.Clamp(_certDragY + dy, 0, _certDim.Height - campo.H);
            System.Windows.Controls.Canvas.SetLeft(riquadro, campo.X * scala);
            System.Windows.Controls.Canvas.SetTop(riquadro, campo.Y * scala);
        }
        // Called on every move, so the line follows the snap and disappears when no snap applies.
        MostraGuida(guida, scala);
    }

    /// <summary>Disegna (o riposiziona) la linea verticale di allineamento alla
    /// coordinata «guida»; se «guida» è nulla, la linea sparisce.</summary>
    private void MostraGuida(double? guida, double scala)
    {
        // A null guide removes the line and clears the reference.
        if (guida is not double g)
        {
            if (_certGuida is not null)
            { CanvasCertCaselle.Children.Remove(_certGuida); }
            _certGuida = null;
            return;
        }
        // A new line is made when there is none or when the stored one is no longer among the
        // canvas children.
        if (_certGuida is null || !CanvasCertCaselle.Children.Contains(_certGuida))
        {
            // Disabling hit testing stops the line from taking mouse events away from the box
            // underneath.
            _certGuida = new System.Windows.Shapes.Line
            {
                Stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x4D, 0x6D)),
                StrokeThickness = 1.5,
                StrokeDashArray = [4, 3],
                IsHitTestVisible = false,
            };
            CanvasCertCaselle.Children.Add(_certGuida);
        }
        // The guide is in image units, so it is scaled to pixels. The line runs vertically over
        // the whole height of the preview grid.
        _certGuida.X1 = _certGuida.X2 = g * scala;
        _certGuida.Y1 = 0;
        _certGuida.Y2 = GridCertAnteprima.Height;
    }

    private void FineTrascinamentoCampo(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A release without a drag in progress is ignored.
        if (_certDragIdx < 0)
        { return; }
        (sender as Border)?.ReleaseMouseCapture();
        // -1 is the no-drag marker that TrascinaCampo checks.
        _certDragIdx = -1;
        // The field already holds its new geometry from the moves, so only the commit is left.
        ApplicaModificaCertificato(true);
    }

    /// <summary>Passa alla pagina «pagina» del foglio guidato e aggiorna
    /// l'aspetto dei tre passi: il fumetto col numero, l'istruzione,
    /// l'anteprima totale e la riga dei tasti (compreso quello di
    /// salvataggio, più largo e chiaro sull'ultima pagina).</summary>
    private void VaiAlPasso(int pagina)
    {
        // Pages are numbered 1 to 3.
        _certPasso = pagina;
        ChiudiTastiera();
        // Sezione mostrata: una sola per volta.
        System.Windows.FrameworkElement[] sezioni =
            [PnlCertPassoFesta, PnlCertPassoGrafica, PnlCertPassoRighe];
        // Section i is shown when i equals pagina − 1. A page outside 1–3 hides all three
        // sections.
        for (int i = 0; i < sezioni.Length; i++)
        {
            sezioni[i].Visibility = i == pagina - 1
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }
        // Fumetto col numero del passo: tre pallini, quello corrente evidenziato.
        List<(int Numero, string Etichetta)> passi =
        [
            (1, Traduci(apa.bgt.FX())),
            (2, Traduci(apa.bgt.Fx())),
            (3, Traduci(apa.bgt.FY())),
        ];
        // VaiAlPasso is passed as the callback, so clicking a step bubble navigates to that step.
        DisegnaPassi(PnlCertFila, passi, pagina, VaiAlPasso);
        bool adattato = _certWiz?.AdattaAlleFrasi == true;
        // The page-3 instruction depends on whether the fields fit to the sentences.
        LblCertPassoDesc.Text = pagina switch
        {
            1 => Traduci(apa.bgt.Fy()),
            2 => Traduci(apa.bgt.FZ()),
            _ => Traduci(adattato ? apa.bgt.FI() : apa.bgt.Fh()),
        };
        // Back uses Hidden and keeps its space in the layout. Forward uses Collapsed and frees its
        // space on the last page.
        BtnCertIndietro.Visibility = pagina > 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
        BtnCertAvanti.Visibility = pagina < 3 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Pagina 3: il tasto di salvataggio è pieno; sulle altre pagine resta
        // sobrio, di lato.
        bool fine = pagina == 3;
        // FindResource throws if the resource is missing.
        var arancio = (Brush)FindResource("AccentPrimary");
        BtnCertSalva.Background = fine ? arancio : System.Windows.Media.Brushes.Transparent;
        BtnCertSalva.BorderBrush = fine ? System.Windows.Media.Brushes.Transparent : arancio;
        BtnCertSalva.BorderThickness = new Thickness(fine ? 0 : 1.5);
        BtnCertSalva.Foreground = fine
            ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x15, 0x11, 0x0E))
            : arancio;
        BtnCertSalva.Height = fine ? 72 : 66;
        BtnCertSalva.FontSize = fine ? 21 : 19;
        BtnCertSalva.Margin = new Thickness(0, 0, fine ? 0 : 14, 0);
        // L'anteprima totale col suo pulsante sta solo in fondo alla pagina 3.
        PnlCertAttrezzi.Visibility = pagina == 3 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Each page reloads only the data it shows. The button refresh and box redraw below run on
        // every page.
        if (pagina == 1)
        { CertCaricaUi(); }
        if (pagina == 2)
        { CertAggiornaInfoGrafica(); }
        if (pagina == 3)
        {
            CertAggiornaRiepilogo();
            CertCaricaCampo();
        }
        AggiornaTastiCertificato();
        CertDisegnaRiquadri();
    }

    private void BtnCertIndietro_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Navigation is blocked while a job runs.
        if (!_ecLavoro && _certPasso > 1)
        { VaiAlPasso(_certPasso - 1); }
    }

    /// <summary>Tasto «Avanti»: dalla pagina 2 non si prosegue finché non
    /// c'è l'immagine della grafica.</summary>
    private void BtnCertAvanti_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_ecLavoro)
        { return; }
        // Leaving page 2 requires the graphic file on disk.
        if (_certPasso == 2 && !File.Exists(Certificato.PercorsoGrafica))
        {
            MostraOverlayErrore(Traduci(apa.bgt.Fz()), null);
            return;
        }
        if (_certPasso < 3)
        { VaiAlPasso(_certPasso + 1); }
    }

    /// <summary>Salva il certificato composto e lo ricarica dall'archivio.</summary>
    private void BtnCertSalva_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_certWiz is not { } c || _ecLavoro)
        { return; }
        // The same check as on Avanti, because saving is possible from any page.
        if (!File.Exists(Certificato.PercorsoGrafica))
        {
            MostraOverlayErrore(Traduci(apa.bgt.Fz()), null);
            return;
        }
        try
        {
            // A failed save is logged and reported, and the page stays open with its state
            // untouched.
            c.Salva();
        }
        catch (Exception ex)
        {
            AppLogger.Error(apa.bgt.fA(), ex);
            MostraOverlayErrore(Traduci(apa.bgt.fa()), null);
            return;
        }
        // The changed-graphic flag is cleared only after a successful save.
        _certGraficaCambiata = false;
        // Riletto dall'archivio, così l'anteprima non si distingue da
        // un riavvio del programma.
        _certificato = Photobooth.Services.Certificato.Carica();
        AggiornaUiCertificato();
        AggiornaStatoCertificatoSetup();
        ChiudiPaginaCertificato_Click(sender, e);
    }

    /// <summary>Accoglie una proposta dell'IA: nome della festa e motto nel
    /// passo 2; se la festa cambia, torna al passo 1 con la nuova occasione.</summary>
    private void AccettaProposta(PropostaTestiCertificato prop)
    {
        // Relies on ApriCertificato leaving _certWiz set, because the next line assumes it is not
        // null.
        ApriCertificato(2);
        Photobooth.Services.Certificato c = _certWiz!;
        TxtCertNomeAi.Text = prop.Nome;
        TxtCertSottoAi.Text = prop.Sotto;
        _certUnaRiga = prop.UnaRiga;
        // The chosen line count is highlighted by its button label.
        EvidenziaScelta(PnlCertRigheAi, _certUnaRiga ? "Una riga" : "Due righe");
        // Stessa festa: la scritta della grafica è ancora giusta, niente
        // richiesta.
        if (string.Equals(c.FestaGrafica, prop.Festa, StringComparison.OrdinalIgnoreCase))
        { return; }
        // L'occasione della proposta, se è tra quelle previste; altrimenti
        // quella generica.
        string occasione = prop.Occasione is "Compleanno" or "Matrimonio" or "Laurea" or "Battesimo"
            ? prop.Occasione : "Festa/Evento";
        ApplicaPreset(c, occasione);
        CertCaricaUi();
        // Joins the occasion-and-party line and the theme with a newline, dropping empty parts, so
        // an empty theme leaves a single line.
        TxtCertDescrizione.Text = string.Join("\n", new[] { Traduci("Occasione: " + prop.Occasione) + " - " + prop.Festa, prop.Tema }.Where(s => s != ""));
        // VaiAlPasso sets its own instruction text, so the override on the next line has to come
        // after it.
        VaiAlPasso(1);
        LblCertPassoDesc.Text = Traduci(apa.bgt.fd());
        ApplicaModificaCertificato(true);
    }

    /// <summary>La cornice dell'edizione attiva, appiattita su sfondo bianco.</summary>
    private Mat? CorniceAppiattita()
    {
        string? cornice = _session.PercorsoCornice;
        // An empty path or a missing file gives no frame.
        if (string.IsNullOrEmpty(cornice) || !File.Exists(cornice))
        { return null; }
        try
        {
            // Il nome del file dice a quale proposta appartiene la cornice.
            Match m = Regex.Match(Path.GetFileNameWithoutExtension(cornice), @"_v(\d+)$");
            if (m.Success)
            {
                PropostaCornice? prop = PropostaCornice.Elenco("foto").FirstOrDefault(p => p.Id == m.Groups[1].Value);
                if (prop is not null)
                {
                    // Il PNG composto della proposta, se c'è.
                    Mat composto = Cv2.ImRead(prop.Immagine, ImreadModes.Color);
                    if (!composto.Empty())
                    { return composto; }
                    composto.Dispose();
                }
            }
            using Mat immagine = new(cornice, ImreadModes.Unchanged);
            // Only an image with four channels is searched for windows.
            List<OpenCvSharp.Rect> finestre = immagine.Channels() == 4
                ? TrovaDaCanaleAlpha(immagine)
                : new List<OpenCvSharp.Rect>();
            // Without windows there is nothing to flatten and the result is null. The caller owns
            // any Mat returned.
            return finestre.Count == 0
                ? null
                : Photobooth.Services.EditorCornice.Appiattita(immagine, finestre.ToArray());
        }
        catch (Exception ex)
        {
            // Read or processing errors become a warning and a null frame.
            AppLogger.Warn(apa.bgt.fF() + ex.Message);
            return null;
        }
    }

    /// <summary>Mostra il pannello d'attesa del certificato col testo dato.</summary>
    private void MostraAttesaCertificato(string testo)
    {
        TxtCertAttesa.Text = testo;
        PnlCertAttesa.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>Ricarica la grafica AI della proposta salvata col certificato,
    /// con le sue finestre e i suoi testi.</summary>
    private void CaricaPropostaCertificato()
    {
        // The previous graphic is discarded first, so every early return leaves no AI graphic
        // loaded.
        ScartaGraficaAi();
        Certificato? c = _certWiz;
        if (c is null || c.PropostaAi == apa.bgt.J() || !File.Exists(Certificato.PercorsoGrafica))
        { return; }
        try
        {
            PropostaCornice? prop = PropostaCornice.Elenco(apa.bgt.ff()).FirstOrDefault(p => p.Id == c.PropostaAi);
            if (prop is null)
            { return; }
            // Read in colour. An unreadable file gives an empty Mat, which is disposed.
            Mat grezza = Cv2.ImRead(prop.Immagine, ImreadModes.Color);
            if (grezza.Empty())
            {
                grezza.Dispose();
                return;
            }
            // The field takes ownership of the Mat, and ScartaGraficaAi disposes it.
            _ecCertGrezza = grezza;
            _ecCertFinestreAi = EcFinestreDaProposta(prop, grezza);
            (OpenCvSharp.Size dimensioni, List<OpenCvSharp.Rect> finestre) = MisureGraficaCertificato();
            // The stored windows are reused only if the image size and the window count both
            // match. Otherwise a copy of the AI windows is used, so editing never alters the
            // originals that the reset restores.
            _ecCertFinestre = dimensioni.Width == grezza.Width && dimensioni.Height == grezza.Height && finestre.Count == _ecCertFinestreAi.Length
                ? finestre.ToArray()
                : (OpenCvSharp.Rect[])_ecCertFinestreAi.Clone();
            _ecCertPropostaId = prop.Id;
            TxtCertNomeAi.Text = prop.Nome;
            TxtCertSottoAi.Text = prop.Sotto;
            // The one-line choice follows whether the proposal's subtitle equals apa.bgt.J().
            _certUnaRiga = prop.Sotto == apa.bgt.J();
        }
        catch (Exception ex)
        {
            AppLogger.Warn(apa.bgt.fG() + ex.Message);
            // On error any partly loaded state is cleared again.
            ScartaGraficaAi();
        }
    }

    /// <summary>Scrive la grafica AI regolata come grafica del certificato e
    /// adatta i campi alla sua area delle scritte.</summary>
    private void ApplicaGraficaAi()
    {
        Certificato? c = _certWiz;
        if (c is null || _ecCertGrezza is null)
        { return; }
        try
        {
            string festa;
            Photobooth.Services.FormaCornice forma;
            bool cambiata;
            OpenCvSharp.Rect? area;
            // The adjusted graphic is written and then disposed at the end of the block.
            using (Mat? grafica = this.GraficaRegolata())
            {
                // Makes sure the certificate folder exists before the write.
                Directory.CreateDirectory(Photobooth.Services.Certificato.Cartella);
                Cv2.ImWrite(Photobooth.Services.Certificato.PercorsoGrafica, grafica);
            }
            _certGraficaCambiata = true;
            _certHolesKey = null;
            _certBase = null;
            festa = (TxtCertNomeAi.Text.Trim() + apa.bgt.ao() + TxtCertSottoAi.Text.Trim()).Trim();
            forma = Photobooth.Services.EditorCornice.Certificato;
            // Change detection compares against the old value, so it must run before FestaGrafica
            // is overwritten.
            cambiata = c.FestaGrafica != festa;
            c.FestaGrafica = festa;
            c.PropostaAi = _ecCertPropostaId;
            area = Photobooth.Services.EditorCornice.AreaScritteCertificato(_ecCertGrezza);
            // The area is stored as X, Y, width, height, or null when none is found.
            c.AreaScritte = area is { } ai ? [ai.X, ai.Y, ai.Width, ai.Height] : null;
            c.ColoreNome = Photobooth.Services.EditorCornice.ColoreNomeCertificato(_ecCertGrezza) ?? apa.bgt.J();
            // The style is taken from the graphic only when the party changes.
            if (cambiata)
            { c.StileDaGrafica(); }
            // Con una grafica nuova i campi si reimpaginano nell'area delle
            // scritte; altrimenti vi restano soltanto dentro.
            if (area is { } riquadro)
            {
                // After a change the fields are laid out again inside the area. Otherwise they are
                // only kept within its left, top and right bounds.
                if (cambiata)
                { c.Impagina(riquadro.Left, riquadro.Top, riquadro.Right, riquadro.Bottom); }
                else
                { c.StaiDentro(riquadro.Left, riquadro.Top, riquadro.Right); }
            }
            // The fields are kept above the area's bottom or, without an area, above 64% of the
            // form height: 896 for a height of 1400.
            c.StaiSopra(area is { } bordo ? bordo.Bottom : forma.H * 0.64);
            // Colore dei campi secondo la luminosità media dell'area delle
            // scritte: i colori già leggibili restano.
            using (Mat notte = new(_ecCertGrezza, area ?? new OpenCvSharp.Rect(930, 110, 800, (int)(forma.H * 0.68) - 110)))
            {
                Scalar media = Cv2.Mean(notte);
                // OpenCV channels are in BGR order, so blue weighs 0.114 and red 0.299. A mean of
                // 200 on every channel gives 200, above 128, so the area counts as light.
                bool chiaro = media.Val0 * 0.114 + media.Val1 * 0.587 + media.Val2 * 0.299 > 128;
                foreach (CampoCertificato campo in c.Campi)
                {
                    // Only colours that are unreadable on this background are replaced, and their
                    // outline is reset.
                    if (!ColoreLeggibile(campo.Colore, chiaro))
                    {
                        campo.Colore = chiaro ? apa.bgt.fg() : apa.bgt.Ej();
                        campo.Contorno = apa.bgt.J();
                    }
                }
            }
            CertRidisegnaAnteprima();
            AppLogger.Info(apa.bgt.fH() + _ecCertPropostaId + apa.bgt.fh()
                + (area is { } a2 ? a2.Left + apa.bgt.fi() + a2.Right + apa.bgt.fJ() + a2.Top + apa.bgt.EN() + a2.Bottom : apa.bgt.fI())
                + apa.bgt.fj() + (cambiata ? apa.bgt.fk() : apa.bgt.fK()) + apa.bgt.fL() + festa + apa.bgt.fl());
            // Commits after the preview is redrawn and the change is logged.
            ApplicaModificaCertificato(false);
        }
        catch (Exception ex)
        {
            AppLogger.Error(apa.bgt.fM(), ex);
            MostraOverlayErrore(Traduci(apa.bgt.fa()), null);
        }
    }

    /// <summary>La grafica AI con le finestre regolate.</summary>
    private Mat? GraficaRegolata()
    {
        // Combines the raw image with the AI windows and the user-adjusted windows.
        return Photobooth.Services.EditorCornice.CorniceRegolata(_ecCertGrezza, _ecCertFinestreAi, _ecCertFinestre, false);
    }

    /// <summary>Scarta la grafica AI caricata e le sue finestre.</summary>
    private void ScartaGraficaAi()
    {
        // Disposes the image before dropping the reference.
        _ecCertGrezza?.Dispose();
        _ecCertGrezza = null;
        // Both window arrays point to the same empty array.
        _ecCertFinestre
            = _ecCertFinestreAi
            = [];
        _ecCertPropostaId = apa.bgt.J();
    }

    /// <summary>Aggiorna testi, visibilità e abilitazione dei comandi del
    /// foglio guidato.</summary>
    private void AggiornaTastiCertificato()
    {
        // Page 2 is the graphic step, and several controls exist only there.
        bool sx = _certPasso == 2;
        bool libero = !_ecLavoro;
        bool ritocco = _ecCertGrezza is not null;
        // The ?? keeps a null frame path from reaching File.Exists.
        bool busta = File.Exists(_session.PercorsoCornice ?? apa.bgt.J());
        TxtCertCardAiDesc.Text = Traduci(busta ? apa.bgt.fN() : apa.bgt.fm());
        BtnCertCreaAi.Visibility = sx ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Creating with AI needs a frame on disk, no running job, and enough credits.
        BtnCertCreaAi.IsEnabled = busta && libero && !CreditiInsufficientiEc;
        TxtBtnCertCreaAi.Text = Traduci(ritocco ? apa.bgt.fO() : apa.bgt.fn()) + PrezzoTastoEc;
        PnlCertRitocchi.Visibility = sx ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        PnlCertRitocchi.IsEnabled = libero;
        BtnCertFotoReset.Visibility = ritocco ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        BtnCertSalvaPc.Visibility = ritocco ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        BtnCertSalvaPc.IsEnabled = libero;
        // The cost text is filled only while it still equals apa.bgt.J().
        if (TxtCertAiCosto.Text == apa.bgt.J())
        { TxtCertAiCosto.Text = EcCostoInfo(); }
        // Durante un lavoro in corso i comandi restano bloccati.
        BtnCertIndietro.IsEnabled = BtnCertAvanti.IsEnabled = BtnCertSalva.IsEnabled = BtnCertScegliPng.IsEnabled = libero;
        TxtCertNomeAi.IsEnabled = TxtCertSottoAi.IsEnabled = PnlCertRigheAi.IsEnabled = PnlCertProposte.IsEnabled = libero;
        // La nota di stato in fondo all'anteprima dice a che passo si è.
        LblCertAnteprimaNota.Text = _certPasso switch
        {
            2 => Traduci(ritocco ? apa.bgt.fP() : apa.bgt.fo()),
            3 => Traduci(_certWiz?.AdattaAlleFrasi == true ? apa.bgt.FJ() : apa.bgt.Fi()),
            _ => Traduci(apa.bgt.fp()),
        };
        // The gallery refreshes only on the graphic page.
        if (sx)
        { EcMostraGalleria(true); }
    }

    private void BtnCertPagina_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The button Tag must be a string holding an integer step, such as "-1". The page is kept
        // at 0 or above, and any other Tag throws.
        _ecCertPagina = Math.Max(0, _ecCertPagina + int.Parse((string)((System.Windows.Controls.Button)sender).Tag));
        EcMostraGalleria(true);
    }

    private void BtnCertFotoReset_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_ecLavoro || _ecCertGrezza is null)
        { return; }
        // Reset restores a copy of the AI windows and writes the graphic again.
        _ecCertFinestre = (OpenCvSharp.Rect[])_ecCertFinestreAi.Clone();
        ApplicaGraficaAi();
    }

    private void BtnCertSalvaPc_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_ecLavoro || _ecCertGrezza is null)
        { return; }
        // The ! assumes GraficaRegolata returns a Mat.
        EcSalvaSuFile(() => GraficaRegolata()!, TxtCertNomeAi.Text + apa.bgt.ao() + TxtCertSottoAi.Text + apa.bgt.fQ(), _ecCertPropostaId, true);
    }

    /// <summary>
    /// The folder path is combined again on each read.
    /// </summary>
    private static string CartellaFormeEc { get => AppPaths.CombineDir(apa.bgt.fq()); }

    private void CertComando_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The value returned by EsiStile is discarded.
        _ = EsiStile();
    }
}
