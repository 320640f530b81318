/*
 * Drives the frame editor's proposal gallery and its three-step wizard. EcMostraGalleria pages
 * either the AI proposals or the user's saved frame files, four cards at a time. It clamps the
 * shared page counters that EcPaginaLista only moves. Clicking a proposal goes through
 * EcAiSingola, which loads its image and metadata into the editor state (or the certificate state)
 * and then redraws the gallery. EcVaiPasso, EcAvanti and EcIndietro move between the steps, and
 * EcAggVisibilita recomputes every button and panel from _ecPasso, _ecLavoro and whether a raw
 * frame (_ecGrezza) exists. EcSalvaSuFile is the single PNG export path for proposals and the
 * current frame.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Photobooth.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
namespace Photobooth;

public partial class MainWindow : System.Windows.Window
{

    /// <summary>
    /// Returns the full paths of files matching _bgCarta in the frame folder, newest first by last
    /// write time. Any failure, such as a missing folder, is logged silently and yields an empty
    /// list, which the gallery treats as "no saved frames".
    /// </summary>
    private static List<string> EcSfondi()
    {
        try
        {
            return new DirectoryInfo(AppPaths.CombineDir(_bgCornice))
               .GetFiles(_bgCarta).OrderByDescending(a => a.LastWriteTimeUtc).Select(a => a.FullName).ToList();
        }
        catch (Exception ex)
        {
            AppLogger.Silent(ErrScanSfondi, ex);
            return [];
        }
    }

    /// <summary>
    /// Builds a gallery card for one saved frame file. If the thumbnail cannot be decoded, the card
    /// is still created, just with an empty image.
    /// </summary>
    private Button EcCartaDi(string f, double w, double h)
    {
        BitmapSource? img = null;
        try { img = CertificatoRenderer.DaFile(f, (int)w + MaxPackNormali); }
        catch (Exception ex) { AppLogger.Silent(TagCardSfondo, ex); }

        // The path goes to BottoneScelta as its second argument, the same value EcMostraGalleria
        // later hands to EvidenziaScelta to mark the card of the frame in use.
        var b = BottoneScelta(Vuota, f, (_, _) => UsaCorniceRecente(f), w, h, GalSpazio);
        b.Width = w;
        b.Padding = new Thickness(4);
        var gr = new Grid();
        gr.Children.Add(new System.Windows.Controls.Image { Source = img, Stretch = System.Windows.Media.Stretch.Uniform });
        gr.Children.Add(BottoniSovrapposizione((GlifoCestino, OvCancellaSfondo, () => EliminaCornice(f))));
        b.Content = gr;
        AutomationProperties.SetName(b, System.IO.Path.GetFileNameWithoutExtension(f));
        return b;
    }

    /// <summary>
    /// Normalises the session's frame path so it can be compared case-insensitively with the full
    /// paths from EcSfondi. An empty path, or one GetFullPath rejects, gives Vuota, which matches
    /// no card.
    /// </summary>
    private string EcSfondoAttivo()
    {
        try { return string.IsNullOrEmpty(_session.PercorsoCornice) ? Vuota : System.IO.Path.GetFullPath(_session.PercorsoCornice); }
        catch { return Vuota; }
    }

    private void EcPaginaLista(object sender, RoutedEventArgs e)
    {
        // The button Tag holds a signed step as text (for example "-1" or "1"). Only the lower
        // bound is clamped here; EcMostraGalleria clamps the upper bound against the real page
        // count.
        _ecPagina = Math.Max(0, _ecPagina + int.Parse((string)((Button)sender).Tag));
        EcMostraGalleria(false);
    }

    /// <summary>
    /// Redraws one gallery: the certificate gallery when cert is true, otherwise the frame gallery,
    /// which can switch between AI proposals and the user's saved files.
    /// </summary>
    private void EcMostraGalleria(bool cert)
    {
        var pnl = cert ? PnlCertProposte : PnlEcProposte;
        var pager = cert ? PnlCertPagine : PnlEcPagine;
        var lbl = cert ? TxtCertPagina : TxtEcPagina;
        var lblN = cert ? LblCertProposte : LblEcProposte;
        pnl.Children.Clear();
        var elenco = PropostaCornice.Elenco(cert ? TagCert : TagCornice);
        var sf = cert ? [] : EcSfondi();
        // With no saved files left, the "mine" view is forced off so the gallery cannot stay on an
        // empty list.
        if (!cert && sf.Count == 0) _ecMie = false;
        var mieAtt = !cert && _ecMie;
        if (!cert)
        {
            PnlEcProposteVista.Children.Clear();
            // The two view-switch buttons only exist when there are saved files; their captions
            // include the counts of proposals and of saved files.
            if (sf.Count > 0)
            {
                PnlEcProposteVista.Children.Add(BottoneScelta(
                    string.Format(Txt(EcStileCorniceTipo), elenco.Count), EcVistaCorniceProposte, EcMostraGalleriaIstantanea, 0, 34, 13));
                PnlEcProposteVista.Children.Add(BottoneScelta(
                    string.Format(Txt(EcStilePersoTipo), sf.Count), EcVistaMieProposte, EcMostraMieCornici, 0, 34, 13));
                foreach (var b in PnlEcProposteVista.Children.OfType<Button>())
                    b.Margin = new Thickness(8, 0, 0, 0);
                EvidenziaScelta(PnlEcProposteVista, mieAtt ? EcVistaMieProposte : EcVistaCorniceProposte);
            }
            PnlEcProposteVista.Visibility = sf.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            lblN.Text = Txt(mieAtt ? EcStilePersoNome : EcStileCorniceNome);
        }
        const int perPag = 4;
        double w = cert ? 176 : 170, h = cert ? 120 : 114;
        int tot = mieAtt ? sf.Count : elenco.Count;
        // Ceiling division with at least one page: 9 items give (9+3)/4 = 3 pages, 0 items give 1
        // page.
        int pagine = Math.Max(1, (tot + perPag - 1) / perPag);
        // The stored page is clamped to the last page and written back, so deleting items or
        // switching views never leaves a page past the end.
        int pg = Math.Min(cert ? _ecCertPagina : _ecPagina, pagine - 1);
        if (cert) _ecCertPagina = pg; else _ecPagina = pg;
        lblN.Visibility = tot > 0 || sf.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (!cert)
            PnlEcCardProposte.Visibility = lblN.Visibility;
        pager.Visibility = pagine > 1 ? Visibility.Visible : Visibility.Collapsed;
        // Shown one-based, e.g. "2" SepPagine "3" for the second of three pages.
        lbl.Text = pg + 1 + SepPagine + pagine;
        // The "mine" view shows file cards and highlights the one whose path equals the session
        // frame. If none matches, Vuota is passed so no card is highlighted.
        if (mieAtt)
        {
            foreach (var f in sf.Skip(pg * perPag).Take(perPag))
                pnl.Children.Add(EcCartaDi(f, w, h));
            var attiva = EcSfondoAttivo();
            EvidenziaScelta(pnl, sf.FirstOrDefault(f => string.Equals(attiva, f, StringComparison.OrdinalIgnoreCase)) ?? Vuota);
            return;
        }
        // Proposal cards open the proposal via EcAiSingola, and each carries overlay buttons to
        // export it as PNG or remove it.
        foreach (var p in elenco.Skip(pg * perPag).Take(perPag))
        {
            BitmapSource? img = null;
            try { img = CertificatoRenderer.DaFile(p.Immagine, (int)w + MaxPackNormali); }
            catch (Exception ex) { AppLogger.Silent(_logProposta, ex); }
            var b = BottoneScelta(Vuota, p.Id, (_, _) => EcAiSingola(p), w, h, GalSpazio);
            b.Width = w;
            b.Padding = new Thickness(4);
            var gr = new Grid();
            gr.Children.Add(new System.Windows.Controls.Image { Source = img, Stretch = System.Windows.Media.Stretch.Uniform });
            gr.Children.Add(BottoniSovrapposizione(
                (GlifoSalva, OvSalva, () => SalvaProposta(p)),
                (GlifoCestino, OvCancellaProposta, () => EliminaPropostaBacheca(p))));
            b.Content = gr;
            AutomationProperties.SetName(b, Txt(cert ? EcProposteCert : EcProposteLista) + Sp + p.Id);
            pnl.Children.Add(b);
        }
        // Highlights by proposal id, so the proposal currently loaded in the editor stays marked
        // across page changes.
        EvidenziaScelta(pnl, cert ? _ecCertPropostaId : _ecPropostaId);
    }

    /// <summary>
    /// Lays out small centred icon buttons over a card. Each tuple is (glyph, text key, action),
    /// and the text key supplies both the tooltip and the accessible name.
    /// </summary>
    private StackPanel BottoniSovrapposizione(params (string, string, Action)[] tasti)
    {
        var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        foreach (var (g, t, azione) in tasti)
        {
            // Focusable is false so clicking an overlay icon does not move keyboard focus.
            var b = new Button { Width = VpMargine, Height = VpMargine, Padding = new Thickness(0), Margin = new Thickness(5, 0, 5, 0), Focusable = false, Style = (Style)FindResource(StileGhostIcona), ToolTip = Txt(t), Background = new SolidColorBrush(Color.FromArgb(224, 16, 18, 30)), BorderBrush = new SolidColorBrush(Color.FromRgb(42, 45, 62)), BorderThickness = new Thickness(1) };
            // The trash glyph is drawn in red to set delete apart from the other actions.
            b.Content = new TextBlock { Text = g, FontFamily = new System.Windows.Media.FontFamily(GlyphFallback), FontSize = GalSpazio, Foreground = g == GlifoCestino ? new SolidColorBrush(Color.FromRgb(255, 138, 138)) : Brushes.White };
            AutomationProperties.SetName(b, Txt(t)); b.Click += (_, _) => azione(); sp.Children.Add(b);
        }
        return sp;
    }

    /// <summary>
    /// Works out the transparent windows for a proposal image. When the shape is unknown or its
    /// size differs from the image, the rectangles stored with the proposal are used as they are.
    /// Otherwise the windows are detected with EditorCornice.FinestreDellAi, seeded with the
    /// predicted rectangles when there are any.
    /// </summary>
    private OpenCvSharp.Rect[] EcFinestreDaProposta(PropostaCornice p, Mat img)
    {
        var f = p.Tipo == TagCert ? EditorCornice.Certificato : FormaDaId(p.Forma);
        if (f == null || f.W != img.Width || f.H != img.Height) return p.Rettangoli;
        var prev = p.RettangoliPrevisti;
        return EditorCornice.FinestreDellAi(img, prev.Length > 0 ? EditorCornice.ConFinestre(f, prev) : f);
    }

    /// <summary>
    /// Exports a proposal's image to a PNG the user picks, named from its name, subtitle and id.
    /// Nothing runs while the editor is busy.
    /// </summary>
    private void SalvaProposta(PropostaCornice p)
    {
        if (_ecLavoro) return;
        Mat img = Cv2.ImRead(p.Immagine, ImreadModes.Color);
        try
        {
            if (img.Empty()) { MostraOverlayErrore(Txt(ErrPropoNonLetta)); return; }
            OpenCvSharp.Rect[] fin = EcFinestreDaProposta(p, img);
            EcSalvaSuFile(() => img, p.Nome + Sp + p.Sotto, p.Id, false);
        }
        finally { img.Dispose(); }
    }

    /// <summary>
    /// Exports the frame currently in the editor. It does nothing without a raw frame or while work
    /// is in progress.
    /// </summary>
    private void EcApriDaGalleria(object sender, RoutedEventArgs e)
    {
        if (_ecLavoro || _ecGrezza == null) return;
        EcSalvaSuFile(EcCorniceAttualeGrezza, TxtEcNome.Text + Sp + TxtEcSotto.Text, _ecPropostaId, false);
    }

    /// <summary>
    /// Shared PNG export. prepara is only called after the user confirms the dialog, so cancelling
    /// never builds the image; any failure is logged and shown as a save error.
    /// </summary>
    private void EcSalvaSuFile(Func<Mat> prepara, string stem, string id, bool cert)
    {
        try
        {
            // Splits on invalid file-name characters and spaces, drops empty parts and joins the
            // rest with SepNomeFile, so "Bar  Centrale/" becomes "Bar" SepNomeFile "Centrale".
            string nome = string.Join(SepNomeFile, stem.Split(System.IO.Path.GetInvalidFileNameChars().Append(' ').ToArray(), StringSplitOptions.RemoveEmptyEntries));
            var d = new Microsoft.Win32.SaveFileDialog
            {
                Title = Txt(cert ? EcSalvaCertTitolo : OvSalva),
                Filter = FiltroPngFile,
                DefaultExt = ImgPng,
                FileName = (nome == Vuota ? PuroNome : nome) + (id == Vuota ? Vuota : SepNomeFile + id.Substring(0, Math.Min(15, id.Length))) + ImgPng,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            };
            if (d.ShowDialog(this) != true) return;
            Mat m = prepara();
            try
            {
                Cv2.ImEncode(ImgPng, m, out byte[] arr);
                File.WriteAllBytes(d.FileName, arr);
                AppLogger.Info($"{LogPngSalvato}{(cert ? LogTagCert : TagCornice)}{Sp}{id}{LogPngPercorso}{d.FileName}");
                MostraAvviso(string.Format(Txt(cert ? MsgCertSalvato : MsgCorniceSalvata), System.IO.Path.GetFileName(d.FileName)), 6);
            }
            finally { m?.Dispose(); }
        }
        catch (Exception ex)
        {
            AppLogger.Error(ErrSalvaPng, ex);
            MostraOverlayErrore(Txt(cert ? ErrSalvaCert : ErrSalvaCornice));
        }
    }

    /// <summary>
    /// Loads a proposal into the editor. Certificate proposals fill only the certificate state and
    /// return early; frame proposals replace the whole frame editor state.
    /// </summary>
    private void EcAiSingola(PropostaCornice p)
    {
        if (_ecLavoro) return;
        try
        {
            Mat img = Cv2.ImRead(p.Immagine, ImreadModes.Color);
            // An unreadable file is disposed and reported before any editor state is touched.
            if (img.Empty()) { img.Dispose(); MostraOverlayErrore(Txt(ErrPropoNonLetta)); return; }
            if (p.Tipo == TagCert)
            {
                // The previous certificate image is disposed before it is replaced, since the
                // field owns its Mat.
                _ecCertGrezza?.Dispose();
                _ecCertGrezza = img;
                _ecCertFinestre = EcFinestreDaProposta(p, img);
                // A separate array copy of the windows is kept as the AI baseline, so later edits
                // to the working windows do not change it.
                _ecCertFinestreAi = (OpenCvSharp.Rect[])_ecCertFinestre.Clone();
                _ecCertPropostaId = p.Id;
                TxtCertNomeAi.Text = p.Nome; TxtCertSottoAi.Text = p.Sotto;
                // A proposal without a subtitle switches the certificate to the single-line
                // layout.
                _certUnaRiga = p.Sotto == Vuota;
                EvidenziaScelta(PnlCertRigheAi, _certUnaRiga ? EcCertUnaRiga : EcCertDueRighe);
                AgCertVcore();
                TxtCertAiStato.Text = Txt(_stTua);
                TxtCertAiCosto.Text = Vuota;
                AggiornaTastiCertificato();
                return;
            }
            OpenCvSharp.Rect[] fin = EcFinestreDaProposta(p, img);
            // A known shape of matching size is reused with the detected windows. Otherwise a new
            // shape is built whose last two sizes are rounded down to multiples of 16, e.g. 1000
            // becomes 992.
            _ecForma = FormaDaId(p.Forma) is FormaCornice f && f.W == img.Width && f.H == img.Height
                         ? f with { Finestre = fin }
                         : new FormaCornice(p.Forma, img.Width, img.Height, fin, default, false, img.Width / 16 * 16, img.Height / 16 * 16, null, p.Chiave);
            _ecGrezza?.Dispose(); _ecGrezza = img; _ecFinestre = fin; _ecFinestreAi = (OpenCvSharp.Rect[])fin.Clone();
            _ecPropostaId = p.Id; _ecStile = p.Stile;
            // Unknown occasion values keep the current occasion; unknown lettering values fall
            // back to EcScrittaAuto.
            _ecOccasione = EcOccasioni.Contains(p.Occasione) ? p.Occasione : _ecOccasione;
            EvidenziaScelta(PnlEcOccasioni, _ecOccasione); CostruisciTemiEc();
            _ecScritta = EcScritte.Contains(p.Scritta) ? p.Scritta : EcScrittaAuto;
            EvidenziaScelta(PnlEcScritta, _ecScritta);
            _ecPropSopra = p.Sopra; _ecAltoBasso = p.AltoBasso;
            EvidenziaScelta(PnlEcForme, _ecForma.Id); AggiornaFormaTua();
            // The loaded name and subtitle are also stored in _ecPropNome and _ecPropSotto, which
            // EcVaiPasso compares with the text boxes to detect edited lettering.
            TxtEcNome.Text = _ecPropNome = p.Nome; TxtEcSotto.Text = _ecPropSotto = p.Sotto;
            // The style key is stored after the style text is set; EcVaiPasso compares it with
            // StileCorrentePulito() to decide whether to plan again.
            TxtEcTema.Text = p.Tema; TxtEcStile.Text = p.Stile; _ecStileChiave = StileCorrentePulito();
            // Any logo placement from the previous frame is reset.
            _ecLogoPos = default;
            TxtEcStato.Text = Txt(_stTua);
            TxtEcCosto.Text = Vuota;
            AggiornaPagamentoAttuale();
            EcMostraGalleria(false);
            EcAggVisibilita();
        }
        catch (Exception ex) { AppLogger.Error(ErrProposta, ex); MostraOverlayErrore(Txt(ErrPropoNonLetta)); }
    }

    /// <summary>
    /// Shows the panel for step p (1 to 3); any other value hides all three. plan set to true stops
    /// step 3 from starting EcPianifica on its own.
    /// </summary>
    private void EcVaiPasso(int p, bool plan = false)
    {
        _ecPasso = p;
        AggStileCorsie();
        FrameworkElement[] passi = [PnlEcPasso1, PnlEcPasso2, PnlEcPasso3];
        for (int i = 0; i < passi.Length; i++) passi[i].Visibility = i == p - 1 ? Visibility.Visible : Visibility.Collapsed;
        if (p == 1) EcAggOccasioni();
        if (p == 3 && !InPngEc)
        {
            AggiornaBottoniProposte();
            EcMostraGalleria(false);
            // With no frame yet, the status asks for an AI frame only when the proposals card is
            // visible. With a frame whose name or subtitle was edited, it tells the user to
            // regenerate.
            if (_ecGrezza == null)
            { TxtEcStato.Text = PnlEcCardProposte.Visibility == Visibility.Visible ? Txt(EcChiediIA) : Vuota; TxtEcCosto.Text = Vuota; }
            else if (TxtEcNome.Text.Trim() != _ecPropNome || TxtEcSotto.Text.Trim() != _ecPropSotto) TxtEcStato.Text = Txt(EcCambiaScritteRigen);
            // Planning starts again automatically only when a name exists and the style is empty
            // or no longer matches the stored style key.
            if (!plan && TxtEcNome.Text.Trim() != Vuota && (TxtEcStile.Text.Trim() == Vuota || _ecStileChiave != StileCorrentePulito()))
                EcPianifica(false);
        }
        AggiornaPagamentoAttuale(); EcAggVisibilita();
    }

    private void EcIndietro(object sender, RoutedEventArgs e) { if (_ecLavoro || _ecPasso <= 1) return; EcVaiPasso(_ecPasso - 1); }

    private void EcAvanti(object sender, RoutedEventArgs e)
    {
        if (_ecLavoro) return;
        switch (_ecPasso)
        {
            case 1:
                // The chosen shape id is saved to disk on leaving step 1. A failed write is only
                // logged, so it never blocks moving on.
                try { File.WriteAllText(UltimaFormaEcFile, _ecForma.Id); }
                catch (Exception ex) { AppLogger.Silent(ErrLastEcShape, ex); }
                EcVaiPasso(2);
                return;
            case 2:
                // Step 2 cannot be left without a non-blank name.
                if (TxtEcNome.Text.Trim() == Vuota) { MostraOverlayErrore(Txt(NameSito)); return; }
                EcVaiPasso(3);
                return;
            case 3: EcSalvaECompara(); break;
        }
    }

    /// <summary>
    /// Recomputes every wizard control from the current step, the busy flag and whether a raw frame
    /// exists. It runs after each step change or load.
    /// </summary>
    private void EcAggVisibilita()
    {
        bool libero = !_ecLavoro;
        bool haGrezza = _ecGrezza != null;
        int passo = _ecPasso;
        var passi = new List<(int, string)> { (1, Txt(EcPasso1Titolo)), (2, Txt(EcPasso2Titolo)), (3, Txt(EcPasso3Titolo)) };
        DisegnaPassi(PnlEcPassi, passi, passo, EcClickPasso);
        LblEcPassoDesc.Text = passo switch
        {
            1 => Txt(EcPasso1Desc),
            2 => Txt(EcPasso2Desc),
            _ => Txt(haGrezza ? EcPasso3DescPronta : EcPasso3DescVuota)
        };
        BtnEcIndietro.Visibility = passo > 1 ? Visibility.Visible : Visibility.Hidden;
        BtnEcIndietro.IsEnabled = libero;
        TxtBtnEcAvanti.Text = Txt(passo < 3 ? EcAvantiTxt : EcSalvaTxt);
        // Forward is always available on steps 1 and 2 when idle, but on step 3 only once a frame
        // exists.
        BtnEcAvanti.IsEnabled = libero && (passo < 3 | haGrezza);
        BtnEcSalvaPcCornice.Visibility = passo == 3 & haGrezza ? Visibility.Visible : Visibility.Collapsed;
        BtnEcSalvaPcCornice.IsEnabled = libero;
        PnlEcRiprendi.Visibility = passo == 1 && (BtnEcTueProposte.Visibility == Visibility.Visible || BtnEcMieCornici.Visibility == Visibility.Visible)
            ? Visibility.Visible : Visibility.Collapsed;
        BtnEcGiraScritta.Visibility = passo == 1 && _ecForma.Verticale ? Visibility.Visible : Visibility.Collapsed;
        BtnEcGiraScritta.IsEnabled = libero;
        PnlEcRitocchi.Visibility = passo == 3 & haGrezza ? Visibility.Visible : Visibility.Collapsed;
        PnlEcRitocchi.IsEnabled = libero;
        PnlEcCardLogo.Visibility = PnlEcRitocchi.Visibility;
        PnlEcCardLogo.IsEnabled = libero;
        // Outside step 3 the proposals card is hidden here; on step 3 EcMostraGalleria decides its
        // visibility.
        if (passo != 3) PnlEcCardProposte.Visibility = Visibility.Collapsed;
        EcAggSchede();
        PnlEcAzioni.Visibility = passo == 3 ? Visibility.Visible : Visibility.Collapsed;
        bool altre = haGrezza && _ecStile != Vuota;
        BtnEcAltreCosi.Visibility = altre ? Visibility.Visible : Visibility.Collapsed;
        TxtBtnEcRifai.Text = Txt(haGrezza ? EcRifaiTxt : EcCreaTxt) + PrezzoTastoEc;
        TxtBtnEcAltreCosi.Text = Txt(EcAltreCosiTxt) + PrezzoTastoEc;
        TxtEcCostoInfo.Text = EcCostoInfo();
        BtnEcAltroStile.IsEnabled = TxtEcStile.IsEnabled = libero;
        PnlEcCardRiep.Visibility = passo == 3 ? Visibility.Visible : Visibility.Collapsed;
        if (passo == 3 && !InPngEc) EcAggRiepilogo();
        StileBottoneEc(BtnEcRifai, !haGrezza);
        StileBottoneEc(BtnEcAltreCosi, false);
        // Generate buttons are disabled while busy or when credits are short.
        BtnEcRifai.IsEnabled = BtnEcAltreCosi.IsEnabled = libero && !CreditiInsufficientiEc;
        TxtEcCostoInfo.Visibility = TxtEcCosto.Text == Vuota ? Visibility.Visible : Visibility.Collapsed;
        PnlEcPngNuova.Visibility = InPngEc ? Visibility.Visible : Visibility.Collapsed;
        // PNG-only mode overrides the step description and hides back navigation and the action
        // panel set above.
        if (InPngEc)
        {
            LblEcPassoDesc.Text = Txt(EcPngNuovaDesc);
            BtnEcIndietro.Visibility = Visibility.Hidden;
            PnlEcAzioni.Visibility = Visibility.Collapsed;
        }
        EcAggPulsantiSalva();
    }

    /// <summary>
    /// Applies the primary style (accent gradient, no border, dark text) or the secondary style
    /// (dark fill, purple border, light purple text) to a wizard button.
    /// </summary>
    private void StileBottoneEc(Button b, bool primario)
    {
        b.Background = primario ? (Brush)FindResource(ChiaveGradienteAccento) : new SolidColorBrush(Color.FromRgb(28, 31, 48));
        b.BorderBrush = primario ? Brushes.Transparent : new SolidColorBrush(Color.FromRgb(122, 63, 160));
        b.Foreground = primario ? new SolidColorBrush(Color.FromRgb(21, 17, 14)) : new SolidColorBrush(Color.FromRgb(201, 140, 255));
    }
}
