/*
 * Edits the certificate wizard's text fields and logo from the main window. Most handlers take the
 * wizard state in _certWiz and the field chosen by _certCampoSel, change one or more
 * CampoCertificato objects, then call CertAggiornaAnteprima(true), which awaits the preview
 * refresh and then redraws the field rectangles. Field coordinates are in artwork units held in
 * _certDim, and the canvas draws them scaled by CertAnteprimaW / _certDim.Width. The flags
 * _certUiInCarica, _certEtichettaInCarica and _certIstruzioneInCarica are raised while code writes
 * into text boxes, so that the TextChanged handlers ignore those writes. Dragging and resizing on
 * the canvas keep mouse capture across the redraws that each mouse move triggers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Photobooth.Services;
using Microsoft.Win32;
using MediaColor = System.Windows.Media.Color;
using MediaBrushes = System.Windows.Media.Brushes;


namespace Photobooth;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a 44x44 swatch button whose choice key is the colour string t. Its content is a round
    /// border filled with the brush parsed from t, so t must be text BrushConverter can parse or
    /// the call throws.
    /// </summary>
    Button BottoneColore(string t, RoutedEventHandler h)
    {
        var b = BottoneScelta("", t, h, 44, 44, GalSpazio);
        b.Padding = new Thickness(0);
        b.Margin = new Thickness(0, 0, 6, 8);
        b.Content = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(t)!, BorderBrush = Brushes.White, BorderThickness = new Thickness(1) };
        return b;
    }
    /// <summary>
    /// Builds a 52x44 choice button that shows t in a fixed font and uses s as its choice key.
    /// </summary>
    Button BottoneTesto(string t, string s, RoutedEventHandler h)
    {
        var b = BottoneScelta("", s, h, 52, 44, GalSpazio);
        b.Padding = new Thickness(0);
        b.Content = new TextBlock { Text = t, FontFamily = new FontFamily("Galano Grotesque Alt"), FontSize = 18 };
        return b;
    }

    /// <summary>
    /// Nudges the selected field by 8 artwork units. Any step other than the three arrows moves the
    /// field down, and the field is then clamped inside the artwork. For example, with a width of
    /// 1000, W 200 and X 795, "→" gives 803, which is clamped to 800.
    /// </summary>
    void CertSpostaCampo(string step)
    {
        var c = _certWiz;
        if (c == null || _certDim.Width <= 0) return;
        MisureGraficaCertificato();
        var cm = c.Campi[_certCampoSel];
        const double s = 8;
        if (step == "←") cm.X -= s;
        else if (step == "→") cm.X += s;
        else if (step == "↑") cm.Y -= s;
        else cm.Y += s;
        // Math.Max(0, …) keeps the upper bound at or above zero when a field is wider or taller
        // than the artwork, because Math.Clamp throws when min exceeds max.
        cm.X = Math.Clamp(cm.X, 0, Math.Max(0, _certDim.Width - cm.W));
        cm.Y = Math.Clamp(cm.Y, 0, Math.Max(0, _certDim.Height - cm.H));
        _ = CertAggiornaAnteprima(true);
    }
    /// <summary>
    /// "UguagliaX" and "UguagliaW" change only the active fields of the same kind (level or not) as
    /// the selected one. Every other op distributes all active fields vertically.
    /// </summary>
    void CertAllineaCampi(string op)
    {
        var c = _certWiz;
        if (c == null || _certDim.Width <= 0) return;
        MisureGraficaCertificato();
        var src = c.Campi[_certCampoSel];
        var sameLevel = c.CampiAttivi.Where(v => v.IsLivello == src.IsLivello).ToList();
        if (op == "UguagliaX")
        {
            foreach (var t in sameLevel)
                t.X = Math.Clamp(src.X, 0, Math.Max(0, _certDim.Width - t.W));
        }
        else if (op == "UguagliaW")
        {
            foreach (var t in sameLevel)
                t.W = Math.Max(40, Math.Min(src.W, _certDim.Width - t.X));
        }
        else // DistribuisciY
        {
            // Spaces the active fields evenly between the top of the highest and the bottom of the
            // lowest. For example, Y 0, 100 and 300, each with H 50, give a span of 300+50-0-150 =
            // 200 and a gap of 100, so the new Y values are 0, 150 and 300.
            var col = c.CampiAttivi.OrderBy(v => v.Y).ToList();
            // With fewer than three fields there is nothing to distribute, and the method returns
            // without refreshing the preview.
            if (col.Count < 3) return;
            double top = col[0].Y;
            double span = col[^1].Y + col[^1].H - top - col.Sum(v => v.H);
            var gap = span / (col.Count - 1);
            double y = top;
            foreach (var t in col) { t.Y = y; y += t.H + gap; }
        }
        _ = CertAggiornaAnteprima(true);
    }
    /// <summary>
    /// Copies colour, outline, alignment and label style from the selected field to every other
    /// non-title field, inactive ones included. Font, weight, size and case are copied only to
    /// fields that are not levels. CertCaricaCampo shows this button only for ids starting with
    /// "Domanda" when AdattaAlleFrasi is off.
    /// </summary>
    void CertCopiaStile_Click(object s, RoutedEventArgs e)
    {
        var c = _certWiz;
        if (c == null) return;
        var src = c.Campi[_certCampoSel];
        foreach (var t in c.Campi)
        {
            if (ReferenceEquals(t, src) || t.IsTitolo) continue;
            t.Colore = src.Colore;
            t.Contorno = src.Contorno;
            t.Allinea = src.Allinea;
            t.PosizioneEtichetta = src.PosizioneEtichetta;
            t.DimEtichetta = src.DimEtichetta;
            t.FontEtichetta = src.FontEtichetta;
            t.ColoreEtichetta = src.ColoreEtichetta;
            if (!t.IsLivello) { t.Font = src.Font; t.Peso = src.Peso; t.Dim = src.Dim; t.Maiuscolo = src.Maiuscolo; }
        }
        Toast(Strings.L("Stile copiato sugli altri 'Domanda aperta'", "Style copied to other 'Open question' items"),
            ok: true);
        _ = CertAggiornaAnteprima(true);
    }
    /// Applica un'azione al campo modificato e, se "Adatta", a tutti i campi di testo
    void CertApplicaStile(Action<Photobooth.Services.CampoCertificato> a)
    {
        if (_certWiz == null) return;
        var cm = _certWiz.Campi[_certCampoSel];
        // With AdattaAlleFrasi on and a non-title field selected, the action runs on every
        // non-title field, active or not. A title field is always changed alone.
        if (_certWiz.AdattaAlleFrasi && !cm.IsTitolo) foreach (var t in _certWiz.Campi.Where(v => !v.IsTitolo)) a(t);
        else a(cm);
        // Reloads the panels so they show the values the action just wrote.
        CertCaricaCampo();
        _ = CertAggiornaAnteprima(true);
    }

    /// <summary>
    /// Fills every wizard control from the state. The try/finally guarantees _certUiInCarica is
    /// lowered even if a step throws, since otherwise the text handlers would stay muted.
    /// </summary>
    void CertCaricaUi()
    {
        var c = _certWiz;
        if (c == null) return;
        _certUiInCarica = true;
        try
        {
            TxtCertFesta.Text = c.Festa;
            TxtCertOspiti.Text = c.Ospiti;
            TxtCertRidere.Text = c.Ridere;
            TxtCertEsempi.Text = c.Esempi;
            EvidenziaScelta(PnlCertPreset, c.Preset);
            EvidenziaScelta(PnlCertLingua, c.Lingua);
            EvidenziaScelta(PnlCertTono, c.Tono);
            TxtCertTonoDesc.Text = Strings.L("Stile ", "Style ") + c.Tono + " " +
                                   Strings.L("della lingua scelta.", "of the selected language.");
            // Maps the Attivo and OgniScatto flags onto one of three mode choice keys.
            EvidenziaScelta(PnlCertModo, !c.Attivo ? "Acceso" : c.OgniScatto ? "Ogni scatto" : "Prima foto");
            EvidenziaScelta(PnlCertRigheAi, _certUnaRiga ? "Una riga" : "Due righe");
            // The field selection buttons are rebuilt before CertCaricaCampo, which highlights the
            // selected one among them.
            CertAggiornaInfoGrafica();
            CertCostruisciSelezioneCampi();
            CertCaricaCampo();
            CertAggiornaRiepilogo();
        }
        finally
        {
            _certUiInCarica = false;
        }
    }

    void CertAggiornaInfoGrafica()
    {
        // The note stays empty when a custom artwork file exists, and says "default artwork"
        // otherwise.
        TxtCertGraficaInfo.Text = File.Exists(Certificato.PercorsoGrafica)
            ? "" : "   " + Strings.L("grafica standard", "default artwork");
    }

    /// <summary>
    /// Rebuilds one button per field, keyed by its index. There is no null check here; the callers
    /// shown return earlier when _certWiz is null.
    /// </summary>
    void CertCostruisciSelezioneCampi()
    {
        PnlCertSelCampo.Children.Clear();
        var c = _certWiz;
        for (int i = 0; i < c.Campi.Count; i++)
        {
            var cm = c.Campi[i];
            // Each lambda captures its own copy of the index, because the for variable is shared
            // across iterations and would hold the final count by the time a button is clicked.
            int local = i;
            // Uses the field's label, or a generic name by kind when the label is blank.
            string n = string.IsNullOrWhiteSpace(cm.Etichetta)
                ? (cm.IsTitolo ? Strings.L("Titolo", "Title") : cm.IsLivello ? Strings.L("Livello", "Level")
                : Strings.L("Domanda", "Question")) : cm.Etichetta;
            var b = BottoneScelta(n, i.ToString(), (_, __) =>
            {
                _certCampoSel = local;
                CertCaricaCampo();
                _ = CertAggiornaAnteprima(true);
            }, 0, 42, EffettiTapTolleranza);
            // Inactive fields stay selectable but are drawn at half opacity with a dot prefix that
            // replaces the button content.
            if (!cm.Attivo) { b.Opacity = 0.5; b.Content = "· " + n; }
            PnlCertSelCampo.Children.Add(b);
        }
        EvidenziaScelta(PnlCertSelCampo, _certCampoSel.ToString());
    }

    void CertImpostaCampoAttivo(bool on)
    {
        var c = _certWiz;
        if (c == null) return;
        var cm = c.Campi[_certCampoSel];
        // Returns early when nothing changes, so no re-layout or redraw happens.
        if (cm.Attivo == on) return;
        cm.Attivo = on;
        // With AdattaAlleFrasi on, the rows are re-laid out because the set of active fields
        // changed.
        if (c.AdattaAlleFrasi) c.UniformaRighe();
        CertCostruisciSelezioneCampi();
        CertCaricaCampo();
        _ = CertAggiornaAnteprima(true);
    }
    void TxtCertIstruzione_TextChanged(object s, TextChangedEventArgs e)
    {
        if (_certIstruzioneInCarica || _certUiInCarica || _certWiz == null) return;
        // Only stores the instruction. The preview is not redrawn.
        _certWiz.Campi[_certCampoSel].Istruzione = TxtCertIstruzione.Text;
    }

    void CertMax_Click(object s, RoutedEventArgs e)
    {
        if (_certWiz == null) return;
        var cm = _certWiz.Campi[_certCampoSel];
        // Steps the character limit by 5 according to the button Tag, clamped to 8..200. For
        // example, 10 minus 5 gives 5, which becomes 8.
        cm.Max = Math.Clamp(cm.Max + ((string)((Button)s).Tag == "+" ? 5 : -5), 8, 200);
        TxtCertMax.Text = cm.Max.ToString();
        _ = CertAggiornaAnteprima(true);
    }

    void CertCaricaCampo()
    {
        var c = _certWiz; if (c == null) return;
        var cm = c.Campi[_certCampoSel];
        EvidenziaScelta(PnlCertSelCampo, _certCampoSel.ToString());
        // A field with no stored label position is shown as "Sopra" for a title and "Sinistra"
        // otherwise.
        var pos = cm.PosizioneEtichetta ?? (cm.IsTitolo ? "Sopra" : "Sinistra");
        EvidenziaScelta(PnlCertTitoloRiga, pos);
        // The flag keeps TxtCertEtichetta_TextChanged from writing the loaded label back and
        // rebuilding the buttons.
        _certEtichettaInCarica = true; TxtCertEtichetta.Text = cm.Etichetta; _certEtichettaInCarica = false;
        bool tit = pos == "Sopra";
        // Label font and size controls are hidden when the label sits above the text.
        LblCertTitoloFont.Visibility = PnlCertFontTitolo.Visibility =
            LblCertDimTitolo.Visibility = PnlCertDimTitolo.Visibility = tit ? Visibility.Collapsed : Visibility.Visible;
        EvidenziaScelta(PnlCertFontTitolo, cm.FontTitolo);
        EvidenziaScelta(PnlCertColoriTitolo, cm.ColoreEtichetta?.ToUpperInvariant() ?? "");
        // An unset label size is shown as 75% of the text size, rounded. For example, Dim 40 shows
        // 30.
        TxtCertDimTitolo.Text = ((int)Math.Round(cm.DimEtichetta ?? cm.Dim * 0.75)).ToString();
        EvidenziaScelta(PnlCertFont, cm.Font); EvidenziaScelta(PnlCertPeso, cm.Peso);
        EvidenziaScelta(PnlCertColori, cm.Colore.ToUpperInvariant());
        EvidenziaScelta(PnlCertContorno, cm.Contorno.ToUpperInvariant());
        EvidenziaScelta(PnlCertAllinea, cm.Allinea);
        EvidenziaScelta(PnlCertMaiuscolo, cm.Maiuscolo ? "Maiuscolo" : "Minuscolo");
        EvidenziaScelta(PnlCertIcona, cm.Icona);
        TxtCertDim.Text = ((int)cm.Dim).ToString();
        bool livello = cm.IsLivello;
        // Level fields hide font, size and case controls and show the icon choice instead.
        LblCertFont.Visibility = PnlCertFont.Visibility =
            LblCertDim.Visibility = PnlCertDimTesto.Visibility = PnlCertMaiuscolo.Visibility =
            livello ? Visibility.Collapsed : Visibility.Visible;
        LblCertIcona.Visibility = PnlCertIcona.Visibility =
            cm.IsLivello ? Visibility.Visible : Visibility.Collapsed;
        BtnCertCopiaStile.Visibility = cm.Id.StartsWith("Domanda") && !c.AdattaAlleFrasi ? Visibility.Visible : Visibility.Collapsed;
        // In automatic layout the sizes are hidden, even when the lines above made them visible.
        if (c.AdattaAlleFrasi)
        {
            LblCertDim.Visibility = PnlCertDimTesto.Visibility =
                LblCertDimTitolo.Visibility = PnlCertDimTitolo.Visibility = Visibility.Collapsed;
        }
        EvidenziaScelta(PnlCertAccesa, cm.Attivo ? "Acceso" : "Spento");
        _certIstruzioneInCarica = true; TxtCertIstruzione.Text = cm.Istruzione; _certIstruzioneInCarica = false;
        PnlCertMax.Visibility = cm.IsLivello ? Visibility.Collapsed : Visibility.Visible;
        TxtCertMax.Text = cm.Max.ToString();
        var vis = cm.Attivo ? Visibility.Visible : Visibility.Collapsed;
        PnlCertCardTesto.Visibility = PnlCertCardTitolo.Visibility = vis;
        // An inactive field also hides the copy-style button, overriding the earlier visibility.
        if (!cm.Attivo) BtnCertCopiaStile.Visibility = Visibility.Collapsed;
    }

    void CertAggiornaRiepilogo()
    {
        if (_certWiz == null) return;
        TxtCertRiepilogo.Text = string.Format(Strings.L("Stampa certificato: {0} crediti.", "Certificate printing: {0} credits."), CreditiCostoScheda);
    }

    /// L'etichetta cambia l'anteprima: si ridisegna subito
    void TxtCertEtichetta_TextChanged(object s, TextChangedEventArgs e)
    {
        if (_certEtichettaInCarica || _certUiInCarica || _certWiz == null) return;
        // Rebuilds the selection buttons because their captions come from the labels.
        _certWiz.Campi[_certCampoSel].Etichetta = TxtCertEtichetta.Text;
        CertCostruisciSelezioneCampi();
        _ = CertAggiornaAnteprima(true);
    }

    void CertDim_Click(object s, RoutedEventArgs e)
    {
        // Steps by ±4 through CertApplicaStile, so with AdattaAlleFrasi it reaches every non-title
        // field.
        int d = (string)((Button)s).Tag == "+" ? 4 : -4;
        CertApplicaStile(cm =>
        {
            if (cm.IsTitolo)
            {
                // Title fields resize their label instead, starting from Dim when no label size is
                // set, clamped to 10..120.
                cm.DimEtichetta = Math.Clamp((cm.DimEtichetta ?? cm.Dim) + d, 10, 120);
                return;
            }
            cm.Dim = Math.Clamp(cm.Dim + d, 10, 120);
            // The box height follows the text size. For example, Dim 20 plus 4 gives 24 and H =
            // 24*1.8+8 = 51.2.
            cm.H = Math.Max(30, cm.Dim * 1.8 + 8);
        });
    }

    void CertDimEtichetta_Click(object s, RoutedEventArgs e)
    {
        int d = (string)((Button)s).Tag == "+" ? 4 : -4;
        // The label size starts from 75% of Dim when unset and is clamped to 20..80. For example,
        // Dim 40 gives 30+4 = 34.
        CertApplicaStile(cm => cm.DimEtichetta = Math.Clamp((cm.DimEtichetta ?? cm.Dim * .75) + d, 20, 80));
    }

    void TxtCertTesti_TextChanged(object s, TextChangedEventArgs e)
    {
        if (_certUiInCarica || _certWiz == null || s is not TextBox tb) return;
        // Routes the text by the box Tag, and unknown tags are ignored. Only "Esempi" also
        // refreshes the preview.
        switch (tb.Tag as string)
        {
            case "Nome": _certWiz.Nome = tb.Text; break;
            case "Festa": _certWiz.Festa = tb.Text; break;
            case "Ospiti": _certWiz.Ospiti = tb.Text; break;
            case "Ridere": _certWiz.Ridere = tb.Text; break;
            case "Esempi":
                _certWiz.Esempi = tb.Text;
                _ = CertAggiornaAnteprima(true);
                break;
        }
    }
    void CertRipristina_Click(object s, RoutedEventArgs e)
    {
        var c0 = _certWiz;
        if (c0 == null) return;
        // The typed texts and the preset, language and tone are captured before RiportaCampiAllaGrafica(), then put
        // back after it, so a reset keeps them.
        var (festa, ospiti, ridere, esempi) = (TxtCertFesta.Text, TxtCertOspiti.Text,
            TxtCertRidere.Text, TxtCertEsempi.Text);
        var stato = (c0.Preset, c0.Lingua, c0.Tono);
        // Both flags stay raised while the reset and the restore run, and are lowered before the
        // text boxes are refilled.
        _certInCarica = true; _certUiInCarica = true;
        RiportaCampiAllaGrafica();
        c0.Festa = festa; c0.Ospiti = ospiti; c0.Ridere = ridere; c0.Esempi = esempi;
        (c0.Preset, c0.Lingua, c0.Tono) = stato;
        _certInCarica = false; _certUiInCarica = false;
        // The refill runs with _certUiInCarica lowered, so TxtCertTesti_TextChanged writes the
        // same values back into the wizard.
        TxtCertFesta.Text = festa; TxtCertOspiti.Text = ospiti;
        TxtCertRidere.Text = ridere; TxtCertEsempi.Text = esempi;
        CertCaricaUi(); _ = CertAggiornaAnteprima(true); CertCaricaCampo(); CertAggiornaRiepilogo();
    }
    /// <summary>
    /// Rebuilds the artwork from the newest original photo, and from the custom artwork file when
    /// one exists. Exceptions inside the try only show a toast.
    /// </summary>
    async void CertRidisegnaGrafica_Click(object s, RoutedEventArgs e)
    {
            var c = _certWiz;
            if (c == null) return;
            Toast(Strings.L("Ridisegno la grafica…", "Redrawing the artwork…"), key: "cert");
            try
            {
                string? raw = CertUltimoOriginale();
                // With no original photo, busta stays null and the method stops with a message.
                string? busta = raw == null
                    ? null
                    : Certificato.SalvaGraficaBase(_session.CartellaOut, raw, MakeSizes(c).Skip(1).ToList());
                if (busta == null)
                {
                    Toast(Strings.L("Serve una foto originale da un evento reale.", "We need an original photo from a real event."));
                    return;
                }
                string? salvata = null, custom = null;
                var graficaPers = File.Exists(Certificato.PercorsoGrafica);
                if (graficaPers)
                    custom = Certificato.FiltroReale(File.ReadAllBytes(Certificato.PercorsoGrafica),
                                                     _certStampante.Width, _certStampante.Height);
                // The increment feeds the artwork saved in the first pass back in as the base for
                // the second pass.
                for (int pass = 0; pass < 2; pass++, busta = salvata)    // 2ª passata: anteprime di carta+grafica
                {
                    // The cache is emptied on each pass so nothing from the previous base is
                    // reused.
                    _certCache.Clear();
                    if (_certDim.Width == 0 && _certDim.Height == 0) MisureGraficaCertificato();
                    // Composition runs on a worker thread, and the await returns to the UI thread
                    // for the updates that follow.
                    var ng = await Task.Run(() => Certificato.Componi(busta, c, _certStampante, _certDim, custom));
                    _certCache["__fondo"] = _certStampante; _certCache["__grafica"] = ng;
                    // A new ticks stamp is stored and the certificate saved before the artwork
                    // file is written.
                    _certStampanteMod = DateTime.Now.Ticks; SalvaCertificato();
                    MisureGraficaCertificato();
                    salvata = Certificato.SalvaGrafica(_session.CartellaOut, ng, MakeSizes(c).Skip(1).ToList());
                }
                Toast(Strings.L("Grafica ridisegnata", "Artwork redrawn"), ok: true, key: "cert");
            }
            catch (Exception ex) { Toast(ex.Message); }
    }
    string? CertUltimoOriginale()
    {
        try
        {
            string raw = EventStore.CartellaOriginali(_session.CartellaOut);
            if (!Directory.Exists(raw)) return null;
            // Returns the newest .jpg by last write time, or null when the folder is missing,
            // empty, or any exception occurs.
            return Directory.EnumerateFiles(raw, "*.jpg").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        } catch { return null; }
    }
    Dictionary<string, string> CertDatiEsempio(Photobooth.Services.Certificato c)
    {
        var d = new Dictionary<string, string>();
        // Takes the first non-blank comma-separated entry of Esempi as the sample name. For
        // example, " , Anna, Luca" gives "Anna", and it falls back to "Name".
        var nome = (c.Esempi ?? "").Split(',').Select(v => v.Trim()).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))
                   ?? Strings.L("Nome", "Name");
        // Titles get the name, levels get "Group", and other fields get a fixed sentence cut to
        // Max characters. For example, Max 8 gives "Generate".
        foreach (var cm in c.Campi) d[cm.Id] = cm.IsTitolo ? nome : cm.IsLivello ? "Group" : Strings.L("Generated sentence", "Generated sentence").Length > cm.Max ? Strings.L("Generated sentence", "Generated sentence").Substring(0, cm.Max) : Strings.L("Generated sentence", "Generated sentence");
        return d;
    }
    async Task CertAggiornaAnteprima(bool comp = false)
    {
        await AggiornaAnteprimaCertificatoAsync();
        // The rectangles are drawn only after the preview refresh has completed.
        CertDisegnaRiquadri();
    }

    void CertDisegnaRiquadri()
    {
        CanvasCertCaselle.Children.Clear();
        var c = _certWiz;
        if (c == null || _certDim.Width <= 0) return;
        // k converts artwork units to preview pixels. For example, CertAnteprimaW 500 over a width
        // of 2000 gives 0.25, so X 400 is drawn at 100.
        double k = CertAnteprimaW / _certDim.Width;
        if (_certPasso == 2)                            // riquadri del foglio sulla carta
        {
            CertDisegnaCaselle(k);
            if (CertRegolabileEc && !_ecLavoro) CreaEcManiglie();
        }
        else if (_certPasso == 3)   // riquadri dei campi sulla scheda
        {
            var colore = new SolidColorBrush(MediaColor.FromRgb(0xA7, 0x7B, 0xff));
            bool ogni = c.AdattaAlleFrasi;
            for (int i = 0; i < c.Campi.Count; i++)
            {
                var cm = c.Campi[i];
                if (!cm.Attivo) continue;
                // In automatic layout the rectangle comes from the matching placement in
                // _certPosti, and a field with no placement gets no box.
                var posto = ogni ? _certPosti.FirstOrDefault(p => p.Campo.Id == cm.Id) : null;
                if (ogni && posto == null) continue;
                var rect = posto?.Casella ?? new Rect(cm.X, cm.Y, cm.W, cm.H);
                int local = i; bool sel = i == _certCampoSel;
                var box = new Border
                {
                    Width = Math.Max(8, rect.Width * k), Height = Math.Max(8, rect.Height * k), Tag = local,
                    BorderBrush = sel ? colore : new SolidColorBrush(MediaColor.FromArgb(0xB0, 0xFF, 0xFF, 0xFF)),
                    BorderThickness = new Thickness(sel ? 2.5 : 1.5),
                    Background = new SolidColorBrush(sel ? MediaColor.FromArgb(0x30, 0x00, 0xF2, 0xCC)
                                                         : MediaColor.FromArgb(0x18, 0xFF, 0xFF, 0xFF)),
                    Cursor = ogni ? Cursors.Hand : Cursors.SizeAll
                };
                // Boxes in automatic layout only select. A double click opens the style step, and
                // no dragging is possible.
                if (ogni)
                {
                    box.MouseLeftButtonDown += (s, e) =>
                    {
                        _certCampoSel = local;
                        if (e.ClickCount == 2) CtVaiAStile(); else _ = CertAggiornaAnteprima();
                    };
                }
                else
                {
                // The corner handle at the bottom right starts a resize.
                var handle = new Border
                    {
                        Width = 22, Height = 22, Background = sel ? colore : MediaBrushes.White,
                        CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Bottom, Cursor = Cursors.SizeNWSE
                    };
                    // Marking the event handled stops it from bubbling to the box, which would
                    // otherwise start a move.
                    handle.MouseLeftButtonDown += (s, e) =>
                    {
                        _certRidim = cm; _certOffDrag = new Point(0, 0);
                        ((UIElement)s).CaptureMouse(); e.Handled = true;
                    };
                    box.Child = handle;
                    // Selects the field, captures the mouse and records the pointer as the start
                    // of a move.
                    box.MouseLeftButtonDown += (s, e) =>
                    {
                        _certCampoSel = local; ((UIElement)s).CaptureMouse();
                        _certOffDrag = e.GetPosition(CanvasCertCaselle);
                        CertCaricaCampo();
                        _ = CertAggiornaAnteprima();                                   // cambia il colore del riquadro trascinato
                        e.Handled = true;
                    };
                    box.MouseMove += (s, e) =>
                    {
                        if (!((UIElement)s).IsMouseCaptureWithin) return;   // nel ridimensionamento il mouse lo tiene la maniglia
                        // Converts the pointer to artwork units and sets W then H against the
                        // field's own origin. The minimum is 40 wide and 30 high for titles or 20
                        // for other fields, and the box cannot cross the right or bottom edge.
                        if (_certRidim != null)              // ridimensiona: larghezza poi altezza
                        {
                            var p = e.GetPosition(CanvasCertCaselle);
                            double r = cm.IsTitolo ? 30 : 20;
                            cm.W = Math.Clamp(p.X / k - cm.X, 40, _certDim.Width - cm.X);
                            cm.H = Math.Clamp(p.Y / k - cm.Y, r, _certDim.Height - cm.Y);
                            // A title's font size is derived from its new height.
                            if (cm.IsTitolo) cm.Dim = CtFontDaAltezza(cm.FontTitolo, cm.H);
                            _ = CertAggiornaAnteprima();
                            return;
                        }
                        var now = e.GetPosition(CanvasCertCaselle);
                        // A move happens only when a previous position was recorded. After a
                        // resize the offset is (0,0), so the first move just records the pointer.
                        // For example, with k 0.25, 10 pixels to the right add 40 to X.
                        if (_certOffDrag.X > 0)
                        {
                            cm.X = Math.Clamp(cm.X + (now.X - _certOffDrag.X) / k, 0, _certDim.Width - cm.W);
                            cm.Y = Math.Clamp(cm.Y + (now.Y - _certOffDrag.Y) / k, 0, _certDim.Height - cm.H);
                        }
                        _certOffDrag = now;
                        _ = CertAggiornaAnteprima();
                    };
                    // Releasing the button drops capture and ends any resize.
                    box.MouseLeftButtonUp += (s, e) => { ((UIElement)s).ReleaseMouseCapture(); _certRidim = null; _ = CertAggiornaAnteprima(); };
                }
                Canvas.SetLeft(box, rect.X * k); Canvas.SetTop(box, rect.Y * k);
                CanvasCertCaselle.Children.Add(box);
                // Ogni passo del trascinamento ridisegna i riquadri: quello del campo trascinato riprende il mouse.
                if (!ogni && (_certRidim ?? (sel ? cm : null)) == cm && Mouse.LeftButton == MouseButtonState.Pressed) box.CaptureMouse();
            }
            // Sheet boxes are drawn on top of the field boxes in this step as well.
            CertDisegnaCaselle(k);
        }
    }

    void CertCostruisciLogo()
    {
        PnlCertLogo.Children.Clear();
        PnlCertLogo.Children.Add(BottoneScelta(Strings.L("Il mio logo", "Upload logo"), "Il mio logo", CertLogo_Click, 0, 44, 15));
        PnlCertLogo.Children.Add(BottoneScelta(Strings.L("Senza logo", "Without logo"), "Senza logo", CertLogo_Click, 0, 44, 15));
        // "Senza logo" is highlighted when there is no wizard or no usable logo.
        EvidenziaScelta(PnlCertLogo, _certWiz == null || LogoCertificato(_certWiz) == null ? "Senza logo" : "Il mio logo");
    }

    void CertImpostaLogo(bool logoMio)
    {
        if (_certWiz == null) return;
        // Choosing one's own logo without a usable one opens the file picker instead, and only the
        // picker sets Logo on success.
        if (logoMio && LogoCertificato(_certWiz) == null)
        {
            CertCaricaLogo_Click(this, new RoutedEventArgs());
            return;
        }
        _certWiz.Logo = logoMio;
        CertCostruisciLogo();
        _ = CertAggiornaAnteprima(true);
    }

    void CertCaricaLogo_Click(object s, RoutedEventArgs e)
    {
        if (_certWiz == null) return;
        var dlg = new OpenFileDialog { Title = Strings.L("Scegli il tuo logo (PNG trasparente funziona meglio)", "Choose your logo (transparent PNG works best)"), Filter = "Immagini|*.png;*.jpg;*.jpeg;*.bmp" };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;
        try
        {
            // The file is stored as "logo" plus the lower-case extension, overwriting any earlier
            // copy.
            string nome = "logo" + Path.GetExtension(dlg.FileName).ToLowerInvariant();
            Directory.CreateDirectory(Certificato.Cartella);
            File.Copy(dlg.FileName, Path.Combine(Certificato.Cartella, nome), true);
                File.SetLastWriteTimeUtc(Path.Combine(Certificato.Cartella, nome), DateTime.UtcNow);      // se cambia il file si ridisegna la carta
            // Loads the copied file so an unreadable image fails here. LogoFile and Logo are set
            // only after the copy and the load succeed.
            Photobooth.Services.CertificatoRenderer.DaFile(Path.Combine(Certificato.Cartella, nome), 0);
            _certWiz.LogoFile = nome; _certWiz.Logo = true;
        }
        catch (Exception ex) { AppLogger.Warn("Certificato, logo non letto: " + ex.Message); Toast(Strings.L("Non riesco a usare questa immagine.", "I can't use this image.")); return; }
        CertCostruisciLogo();
        _ = CertAggiornaAnteprima(true);
    }
    void CertLogoDim_Click(object s, RoutedEventArgs e)
    {
        if (_certWiz == null || LogoCertificato(_certWiz) is not { } logo) return;
        double k = (string)((Button)s).Tag == "+" ? 1.2 : 1 / 1.2;
        // Scales by 1.2 or 1/1.2, limits the width to 40 up to half the artwork, and keeps the
        // aspect ratio.
        double w = Math.Clamp(logo.area.Width * k, 40, _certDim.Width / 2), h = w * logo.area.Height / logo.area.Width;
        // Re-centres on the old centre. For example, a 100x50 area at (200,300) with "+" gives w
        // 120, h 60 and the position [190, 295, 120].
        _certWiz.LogoPos = [logo.area.X + logo.area.Width / 2 - w / 2, logo.area.Y + logo.area.Height / 2 - h / 2, w];
        _ = CertAggiornaAnteprima(true);
    }
}
