/*
 * Prepares and opens the certificate wizard page. It installs a default graphic if none exists,
 * loads the saved certificate or builds one from a preset, and keeps the current graphic bytes as
 * the reference for leaving. It then fills the choice panels and shows the requested step. Every
 * choice panel is built from BottoneScelta buttons whose Tag holds the value, so EvidenziaScelta
 * can mark the active one by comparing Tag strings. State is shared through MainWindow fields such
 * as _certWiz, _certPasso and _certPosti. The layout toggle switches between uniform rows
 * (AdattaAlleFrasi) and a fixed layout, where FissaImpaginazione copies the last preview's boxes
 * into the fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Photobooth.Services;

namespace Photobooth;

public partial class MainWindow
{
    // ── L'auto-impostazione in sé (non il singolo pulsante) ──────────────────

    /// <summary>
    /// Apre il certificato dopo la cornice: carica l'impostazione salvata (o un preset pronto), riprende
    /// nome e sottotitolo dell'evento e mostra la pagina del wizard al passo richiesto.
    /// </summary>
    private void ApriCertificato(int passo = 1)
    {
        // The default graphic is installed only when nothing is saved yet.
        // InstallaGraficaPredefinita also returns early if a graphic file is already on disk, so
        // an existing one is kept.
        if (Certificato.Carica() == null) InstallaGraficaPredefinita();
        // With no saved certificate the "Elegante" preset is used. Because the graphic may have
        // just been installed above, the factory can lay the fields out on its measurements.
        _certWiz = Certificato.Carica() ?? CertificatoFactoryDefault("Elegante");
        // A certificate without a stored text area gets one computed now. RicalcolaAreaScritte
        // leaves it null when there is no graphic or FestaGrafica equals TestoIt.
        if (_certWiz.AreaScritte == null) RicalcolaAreaScritte(_certWiz);
        // In uniform mode the rows are evened out immediately, so the first preview already
        // matches that mode.
        if (_certWiz.AdattaAlleFrasi) _certWiz.UniformaRighe();

        if (passo == 3 && !File.Exists(Certificato.PercorsoGrafica)) passo = 2;         // niente grafica, niente passo Grafica
        // Riferimento di "Annulla": com'è la grafica adesso, perché l'uscita la ripristini.
        try { _certGraficaPrima = File.Exists(Certificato.PercorsoGrafica) ? File.ReadAllBytes(Certificato.PercorsoGrafica) : null; }
        catch (Exception ex) { AppLogger.Warn("Certificato: non riesco a leggere la grafica → " + ex.Message); _certGraficaPrima = null; }
        // The changed flag is reset together with the snapshot above, so both describe this same
        // opening of the wizard.
        _certGraficaCambiata = false;
        _certPasso = passo;
        // Field selection restarts from index 0 at every opening.
        _certCampoSel = 0;
        _certBase = null; _certBaseKey = null;          // da ricostruire con la grafica di oggi
        _ecCertPagina = 0;                              // il layout riparte dalla pagina del preset, non da quella eventualmente girata
        // The proposal is loaded before the name and subtitle defaults, because those are filled
        // only when it leaves _ecCertGrezza null.
        CaricaPropostaCertificato();
        if (_ecCertGrezza == null)
        {
            // When FestaGrafica differs from TestoIt, the certificate belongs to another event:
            // its FestaGrafica becomes the name and the subtitle is set to TestoIt. Otherwise both
            // come trimmed from the event editor boxes.
            bool altroEvento = _certWiz.FestaGrafica != TestoIt;
            TxtCertNomeAi.Text = altroEvento ? _certWiz.FestaGrafica : TxtEcNome.Text.Trim();
            TxtCertSottoAi.Text = altroEvento ? TestoIt : TxtEcSotto.Text.Trim();
            // Single-row mode is forced for another event and is otherwise inherited from
            // _ecUnaRiga.
            _certUnaRiga = altroEvento || _ecUnaRiga;
        }
        // Status and cost labels are reset to the same value at each opening.
        TxtCertAiStato.Text = TxtCertAiCosto.Text = TestoIt;
        // The order is: panels first, then the certificate's values into the UI, then the step,
        // and only then the page is made visible.
        RiempiPannelliCertificato();
        CertCaricaUi();
        VaiAlPasso(passo);
        PageCertificato.Visibility = Visibility.Visible;
        // Called with false here at opening; AlternaAdatta and ReimpaginaCertificato call it with
        // true after a user change.
        ApplicaModificaCertificato(false);
    }

    // ── Preparazione ──────────────────────────────────────────────────────────

    /// <summary>Installa la grafica predefinita del certificato se non ce n'è ancora una. Mai sovrascritta se già presente.</summary>
    private static void InstallaGraficaPredefinita()
    {
        // The early return keeps any graphic already on disk, whatever its origin.
        if (File.Exists(Certificato.PercorsoGrafica)) return;
        try
        {
            // The graphic comes from the application resources through the pack URI in
            // GraficaPredefinitaPack. A null stream ends quietly, before any folder is created.
            var risorsa = Application.GetResourceStream(new Uri(GraficaPredefinitaPack, UriKind.Absolute));
            if (risorsa == null) return;
            // The folder must exist before File.Create, which does not create missing directories.
            Directory.CreateDirectory(Certificato.Cartella);
            // Both streams are using declarations, so they are disposed at the end of the try
            // block, destination before source.
            using var origine = risorsa.Stream;
            using var copia = File.Create(Certificato.PercorsoGrafica);
            origine.CopyTo(copia);
            AppLogger.Info("Certificato: grafica predefinita installata");
        }
        catch (Exception ex) { AppLogger.Warn("Certificato: non riesco a installare la grafica predefinita → " + ex.Message); }
    }

    /// <summary>
    /// Uno dei preset pronti, con tutti i campi di Certificato.IdCampi. Serve quando non c'è ancora
    /// un certificato salvato (Certificato.Carica()==null).
    /// </summary>
    private Certificato CertificatoFactoryDefault(string preset)
    {
        // The new certificate starts from the default tone, before the fields and the preset are
        // added.
        Certificato cert = new() { Tono = testoDefaultTono };
        // One field is created per id in Certificato.IdCampi. The maximum is 28 for the name
        // field, 1 for the event field and 60 for every other field.
        foreach (string id in Certificato.IdCampi) cert.Campi.Add(new CampoCertificato { Id = id, Max = id == IdNome ? 28 : id == IdEvento ? 1 : 60 });
        // The preset is applied after the fields exist, because ApplicaPreset loops over
        // cert.Campi to set labels and instructions.
        ApplicaPreset(cert, preset);
        // Con la grafica presente, i campi si dispongono sulle sue misure.
        if (File.Exists(Certificato.PercorsoGrafica))
        {
            // Only the dim part of MisureGraficaCertificato's result is used: its width and height
            // go to DisponiCampi along with 1.
            OpenCvSharp.Size misure = MisureGraficaCertificato().dim;
            cert.DisponiCampi(misure.Width, misure.Height, 1);
        }
        return cert;
    }

    /// <summary>
    /// Copia nel certificato i testi del preset scelto (nome, occasione, festa, ospiti, ridere, esempi)
    /// e, per ogni campo, etichetta e istruzione; tutti i campi tornano attivi.
    /// </summary>
    private void ApplicaPreset(Certificato cert, string preset)
    {
        // Every text is read from a translation key built as "Preset" + preset + suffix; for
        // example, preset "Elegante" reads "PresetEleganteNome".
        cert.Preset = preset;
        cert.Nome = Traduci($"Preset{preset}Nome");
        cert.Occasione = Traduci($"Preset{preset}Occasione");
        cert.Festa = Traduci($"Preset{preset}Festa");
        cert.Ospiti = Traduci($"Preset{preset}Ospiti");
        cert.Ridere = Traduci($"Preset{preset}Ridere");
        cert.Esempi = Traduci($"Preset{preset}Esempi");
        foreach (var campo in cert.Campi)
        {
            // Per-field keys also include the field id, as in "PresetElegante" + "Campo" + Id +
            // "Etichetta".
            campo.Etichetta = Traduci($"Preset{preset}Campo{campo.Id}Etichetta");
            campo.Istruzione = Traduci($"Preset{preset}Campo{campo.Id}Istruzione");
            // Applying a preset reactivates every field, undoing any earlier switch-off.
            campo.Attivo = true;
            // Title fields get uppercase forced on; other fields keep whatever Maiuscolo they had.
            if (campo.IsTitolo) campo.Maiuscolo = true;
            // Level fields take the preset's icon from CertIconaPreset, falling back to
            // _itCertIconaAuto when the preset has no entry.
            if (campo.IsLivello) campo.Icona = CertIconaPreset.GetValueOrDefault(preset, _itCertIconaAuto);
        }
    }

    /// <summary>Pulsante del wizard già pronto nello stile del resto dei pulsanti-scelta (altezza standard, selezione via EvidenziaScelta).</summary>
    private Button BottoneScelta(string testo, string valore, RoutedEventHandler click, double larghezzaMin = 0, double altezza = 54, double dimCarattere = 16)
    {
        // Tag carries the value that EvidenziaScelta compares. The background and transparent
        // border here are the same inactive look that EvidenziaScelta paints, so a new button
        // starts unselected.
        Button button = new()
        {
            Content = testo,
            Tag = valore,
            Height = altezza,
            MinWidth = larghezzaMin,
            Padding = new Thickness(GalSpazio, 0, GalSpazio, 0),
            Margin = new Thickness(0, 0, 8, 8),
            FontSize = dimCarattere,
            FontWeight = FontWeights.Bold,
            Focusable = false,
            Style = (Style)FindResource("EditorFrecciaStyle"),
            Background = new SolidColorBrush(Color.FromRgb(0x1c, 0x1f, 0x30)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(1.5),
            BorderBrush = Brushes.Transparent,
        };
        // A null handler is accepted and gives a button with no click action.
        if (click != null) button.Click += click;
        return button;
    }

    /// <summary>Evidenzia il pulsante della scelta attiva di una riga nel wizard (stesso stile del resto dell'app).</summary>
    private static void EvidenziaScelta(Panel pannello, string valore)
    {
        // Only Button children are touched. A Tag that is not a string never matches, and when no
        // Tag matches, every button returns to the inactive look.
        foreach (Button button in pannello.Children.OfType<Button>())
        {
            bool attivo = (button.Tag as string) == valore;
            button.Background = new SolidColorBrush(attivo ? Color.FromRgb(0x2a, 0x1a, 0x3a) : Color.FromRgb(0x1c, 0x1f, 0x30));
            button.Foreground = attivo ? new SolidColorBrush(Color.FromRgb(0xc9, 0x8c, 0xff)) : Brushes.White;
            button.BorderBrush = attivo ? new SolidColorBrush(Color.FromRgb(0x7a, 0x3f, 0xa0)) : Brushes.Transparent;
        }
    }

    /// <summary>Disegna la barra dei passi: un pallino per passo (spunta se fatto, numero se no), unito al precedente da un filo; ogni passo è cliccabile.</summary>
    private void DisegnaPassi(Grid griglia, IReadOnlyList<(int Passo, string Titolo)> passi, int passoAttuale, Action<int> vai)
    {
        // The bar is rebuilt from scratch each time, so children and columns are cleared first.
        griglia.Children.Clear();
        griglia.ColumnDefinitions.Clear();
        Brush brushFatto = (Brush)FindResource("GaldMv");
        SolidColorBrush brushChiaro = new(Color.FromRgb(0x6e, 0x7a, 0x8a));
        for (int indice = 0; indice < passi.Count; indice++)
        {
            int passo = passi[indice].Passo;
            string titolo = passi[indice].Titolo;
            // Steps are compared by their Passo value, not by their position in the list: a lower
            // number counts as done.
            bool fatto = passo < passoAttuale, attuale = passo == passoAttuale;
            // Before each step except the first, a star-width connector column is added. Three
            // steps give five columns: dot, line, dot, line, dot.
            if (indice > 0)
            {
                griglia.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 30 });
                // The connector leading into a step takes the done color when that step is current
                // or already done (passo <= passoAttuale).
                Border filo = new() { Height = 2, Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center, Background = new SolidColorBrush(passo <= passoAttuale ? Color.FromRgb(0x1f, 0x8a, 0x74) : Color.FromRgb(0x2a, 0x2d, 0x3e)) };
                Grid.SetColumn(filo, griglia.ColumnDefinitions.Count - 1);
                griglia.Children.Add(filo);
            }
            // Each step then gets an Auto-width column of its own.
            griglia.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Done steps show a check mark; the others show their 1-based position in the list
            // (indice + 1), which can differ from their Passo value.
            Border pallino = new()
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(FpsMinimi),
                BorderThickness = new Thickness(attuale ? 0 : 1.5),
                Background = attuale ? new SolidColorBrush(Color.FromRgb(0xb2, 0x4d, 0xff)) : fatto ? new SolidColorBrush(Color.FromRgb(CorniciRecentiMax, 46, 40)) : Brushes.Transparent,
                BorderBrush = fatto ? brushFatto : new SolidColorBrush(Color.FromRgb(0x3a, 0x3d, 0x52)),
                Child = fatto ? new TextBlock { Text = "✓", FontFamily = new FontFamily("Segoe UI Symbol"), FontSize = 17, Foreground = brushFatto, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } : new TextBlock { Text = (indice + 1).ToString(), FontSize = 19, FontWeight = FontWeights.Bold, Foreground = attuale ? Brushes.White : brushChiaro, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            StackPanel stackPanel = new() { Orientation = Orientation.Horizontal };
            stackPanel.Children.Add(pallino);
            stackPanel.Children.Add(new TextBlock { Text = titolo, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, FontSize = attuale ? 21 : 18, FontWeight = attuale ? FontWeights.Bold : FontWeights.SemiBold, Foreground = attuale ? Brushes.White : fatto ? new SolidColorBrush(Color.FromRgb(0xcd, 0xd6, 0xe0)) : brushChiaro });
            Button link = new() { Style = (Style)FindResource("EditorFrecciaStyle"), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(4), Focusable = false, Content = stackPanel };
            // The lambda captures the loop-local passo, so each link jumps to its own step rather
            // than the last one.
            link.Click += (_, _) => vai(passo);
            // The link goes in the Auto column just added for this step.
            Grid.SetColumn(link, griglia.ColumnDefinitions.Count - 1);
            griglia.Children.Add(link);
        }
    }

    /// <summary>Riempie i pannelli del wizard con le scelte fisse (preset, lingua, tono, modo, caratteri e colori).</summary>
    private void RiempiPannelliCertificato()
    {
        // All panels are emptied first, so calling this at every opening does not duplicate
        // buttons.
        foreach (Panel fila in new Panel[] { PnlCertPreset, PnlCertLingua, PnlCertTono, PnlCertModo, PnlCertFont, PnlCertPeso, PnlCertColori, PnlCertContorno, PnlCertAllinea, PnlCertMaiuscolo, PnlCertIcona, PnlCertTitoloRiga, PnlCertFontTitolo, PnlCertColoriTitolo, PnlCertAttrezzi, PnlCertRigheAi, PnlCertAccesa }) fila.Children.Clear();
        foreach (var p in CertPresets) PnlCertPreset.Children.Add(BottoneScelta(Traduci(_iti_CertPreset_Testo + p), p, CertPreset_Click, 0, 48, GalSpazio));
        // The language whose value equals TestoIt is labelled with a translated note; the others
        // show their code in upper case.
        foreach (var l in CertLingue) PnlCertLingua.Children.Add(BottoneScelta(l == TestoIt ? Traduci(_iti_CertLingua_Nota) : l.ToUpperInvariant(), l, BtnCertLingua_Click, 0, 44, 15));
        foreach (var t in CertToni) PnlCertTono.Children.Add(BottoneScelta(Traduci(_iti_CertToni_Testo + t), t, CertTono_Click, 160, 52, 18));
        // Mode buttons also get a tooltip, read from the same key plus a suffix.
        foreach (var m in new[] { ValoreModoTutto, ValoreModoFoto, ValoreModoAutomatico }) { var b = BottoneScelta(Traduci(_iti_CertModi_Testo + m), m, CertModo_Click, 0, 48, GalSpazio); b.ToolTip = Traduci(_iti_CertModi_Testo + m + _iti_CertModi_Testo_Suffix); PnlCertModo.Children.Add(b); }
        foreach (var instr in new[] { (_iti_CertInstruzione1_Testo, _iti_CertInstruzione1_Testo_Suffix), (_iti_CertInstruzione2_Testo, _iti_CertInstruzione2_Testo_Suffix) })
        {
            // Item1 becomes the button's tag and Item2 the key of its translated label.
            string chiave = instr.Item1, chiaveInstr = instr.Item2; PnlCertRigheAi.Children.Add(BottoneScelta(Traduci(chiaveInstr), chiave, CertRigheAi_Click, 0, 44, 15));
        }
        foreach (var instr in new[] { ("Acceso", _iti_CertAccesa1_Testo_Suffix), ("Spento", _iti_CertAccesa2_Testo_Suffix) })
        {
            // These two buttons use the literal values "Acceso" and "Spento" as tags.
            string valore = instr.Item1, chiave = instr.Item2; PnlCertAccesa.Children.Add(BottoneScelta(Traduci(chiave), valore, CertCampoAcceso_Click, 0, 44, 15));
        }
        LblCertModo.Text = Traduci(_iti_LblCertModo_Testo);
        LblCertLingua.Text = Traduci(_iti_LblCertLingua_Testo);
        LblCertCardLogo.Text = Traduci(_iti_LblCertCardLogo_Testo);
        TxtBtnCertAltroLogo.Text = Traduci(_iti_CertAltroLogo_Testo);
        TxtBtnCertFotoReset.Text = Traduci(_iti_bt_CertFotoReset_Testo);
        TxtBtnCertSalvaPc.Text = Traduci(_iti_bt_CertSalvaPc_Testo);
        LblCertNomeAi.Text = Traduci(_iti_LblCertNomeAi_Testo);
        LblCertSottoAi.Text = Traduci(_iti_LblCertSottoAi_Testo);
        LblCertCardRiga.Text = Traduci(_iti_LblCertCardRiga_Testo);
        LblCertRigaAccesa.Text = Traduci(_iti_LblCertRigaAccesa_Testo);
        LblCertIstruzione.Text = Traduci(_iti_LblCertIstruzione_Testo);
        LblCertMax.Text = Traduci(_iti_LblCertMax_Testo);
        LblCertProposte.Text = Traduci(_iti_LblCertProposte_Testo);
        // Every font gets two buttons, one for the field text and one for the label, each with its
        // own handler.
        foreach (string font in CertificatoRenderer.Caratteri) { PnlCertFont.Children.Add(BottoneCarattere(font, CertFont_Click)); PnlCertFontTitolo.Children.Add(BottoneCarattere(font, CertFontEtichetta_Click)); }
        foreach (string peso in CertPesi) PnlCertPeso.Children.Add(BottoneScelta(Traduci(_iti_CertPesi_Testo + peso.ToLowerInvariant()), peso, CertPeso_Click, 0, 44, 15));
        foreach (string colore in CertColori) PnlCertColori.Children.Add(BottoneColore(colore, CertColore_Click));
        // The first label-colour button is tagged TestoIt and stands for the "same colour" choice.
        PnlCertColoriTitolo.Children.Add(BottoneScelta(Traduci(_iti_bt_CertColoriTitoloStessi_Testo), TestoIt, CertColoreEtichetta_Click, 0, 44, EffettiTapTolleranza));
        foreach (string colore in CertColoriTitolo) PnlCertColoriTitolo.Children.Add(BottoneColore(colore, CertColoreEtichetta_Click));
        // The outline label is chosen by comparing the value with TestoIt and the light and full
        // constants; any other value gets the dark label.
        foreach (string contorno in CertContorni) { string etichetta = contorno == TestoIt ? Traduci(_iti_CertContorno_Nota) : contorno == CertContornoChiaro ? Traduci(_iti_bt_CertContornoLight_Testo) : contorno == CertContornoPieno ? Traduci(_iti_bt_CertContornoFull_Testo) : Traduci(_iti_bt_CertContornoDark_Testo); PnlCertContorno.Children.Add(BottoneScelta(etichetta, contorno, CertContorno_Click, 0, 44, 15)); }
        foreach (var e in new[] { (_iti_bt_CertAllineaSx_Testo, _iti_bt_CertAllineaSx_Testo_Suffix), (_iti_bt_CertAllineaCentro_Testo, _iti_bt_CertAllineaCentro_Testo_Suffix), (_iti_bt_CertAllineaDestra_Testo, _iti_bt_CertAllineaDestra_Testo_Suffix) }) { string valore = e.Item1, etichetta = e.Item2; PnlCertAllinea.Children.Add(BottoneScelta(etichetta, valore, CertAllinea_Click)); }
        // The upper and lower case labels are passed as they are, without Traduci.
        PnlCertMaiuscolo.Children.Add(BottoneScelta(_iti_bt_CertNomeMaiuscolo_Testo, ValoreStampatello, CertMaiuscolo_Click, 56, 44, GalSpazio));
        PnlCertMaiuscolo.Children.Add(BottoneScelta(_iti_bt_CertNomeMinuscolo_Testo, ValoreMinuscolo, CertMinuscolo_Click, 56, 44, GalSpazio));
        foreach (string riga in new[] { ValoreRigaInLinea, ValoreRigaSotto, ValoreRigaNascosta }) PnlCertTitoloRiga.Children.Add(BottoneScelta(Traduci(_iti_CertRiga_Testo + riga), riga, CertPosizioneEtichetta_Click, 0, 44, 15));
        foreach (string icona in CertIcone) PnlCertIcona.Children.Add(BottoneScelta(Traduci(_iti_CertIcone_Testo + icona), icona, CertIcona_Click, 0, 44, 15));
        foreach (var attrezzo in new[] { (_iti_CertAttrezzo1_Valore, _iti_CertAttrezzo1_Testo), (_iti_CertAttrezzo2_Valore, _iti_CertAttrezzo2_Testo), (_iti_CertAttrezzo3_Valore, _iti_CertAttrezzo3_Testo), (_iti_CertAttrezzo4_Valore, _iti_CertAttrezzo4_Testo) }) { string valore = attrezzo.Item1, etichetta = attrezzo.Item2; PnlCertAttrezzi.Children.Add(BottoneScelta(etichetta, valore, CertFreccia_Click)); }
        PnlCertAttrezzi.Children.Add(BottoneScelta(Traduci(_iti_bt_CertNessuna_Testo), CertNessuna, CertUguagliaX_Click, 0, 44, EffettiTapTolleranza));
        PnlCertAttrezzi.Children.Add(BottoneScelta(Traduci(_iti_bt_CertFotoRiprendi_Testo), CertFotoRiprendi, CertUguagliaLarghezza_Click, 0, 44, EffettiTapTolleranza));
        PnlCertAttrezzi.Children.Add(BottoneScelta(Traduci(_iti_bt_CertFotoResetCorrente_Testo), CertFotoResetCorrente, CertDistribuisciY_Click, 0, 44, EffettiTapTolleranza));
        // The layout and fit buttons are kept in fields, so AggiornaAdatta can later change their
        // text and visibility.
        PnlCertAttrezzi.Children.Add(_certBtnImpagina = BottoneScelta(Traduci(_iti_CertImpagina_Testo), _iti_CertBtnAdatta_Testo, CertImpagina_Click, 0, 44, EffettiTapTolleranza));
        // The fit button is created with TestoIt as its text; AggiornaAdatta, called right after,
        // gives it its real label.
        PnlCertAttrezzi.Children.Add(_certBtnAdatta = BottoneScelta(TestoIt, _iti_CertBtnImpaAdEx_Testo, CertAdatta_Click, 0, 44, EffettiTapTolleranza));
        AggiornaAdatta();
    }

    /// <summary>
    /// "Adatta" vs "Adatta alle frasi uniformate": l'uniformato è il default; il pulsante Impagina
    /// compare solo quando l'uniformazione è spenta.
    /// </summary>
    private void AggiornaAdatta()
    {
        // With no certificate loaded, uniform mode is assumed.
        bool uniforma = _certWiz?.AdattaAlleFrasi ?? true;
        if (_certBtnAdatta != null) _certBtnAdatta.Content = Traduci(uniforma ? _iti_CertBtnAdatta_Adatta : _iti_CertBtnAdatta_Impagina);
        if (_certBtnImpagina != null) _certBtnImpagina.Visibility = uniforma ? Visibility.Collapsed : Visibility.Visible;
        // Only on step 3 do the step description and the preview note switch text, and the
        // selected field is reloaded with CertCaricaCampo.
        if (_certPasso == 3) { LblCertPassoDesc.Text = Traduci(uniforma ? _iti_LblCertPassoDesc_Uniforma : _iti_LblCertPassoDesc_Impagina); LblCertAnteprimaNota.Text = Traduci(uniforma ? _iti_LblCertAnteprimaNota_Uniforma : _iti_LblCertAnteprimaNota_Impagina); CertCaricaCampo(); }
    }

    /// <summary>
    /// Toggles the layout mode. From uniform, FissaImpaginazione freezes the current boxes and
    /// switches uniformity off. From fixed, uniformity comes back on and the rows are evened out
    /// again. Then the buttons are refreshed and the change applied.
    /// </summary>
    private void AlternaAdatta()
    {
        Certificato Certificato = _certWiz;
        if (Certificato == null) return;
        if (Certificato.AdattaAlleFrasi) FissaImpaginazione(); else { Certificato.AdattaAlleFrasi = true; Certificato.UniformaRighe(); }
        AggiornaAdatta();
        ApplicaModificaCertificato(true);
    }

    /// <summary>Fissa nei campi del certificato le caselle e le dimensioni trovate nell'ultima anteprima uniformata,
    /// poi spegne l'uniformazione: da lì in poi le righe restano dove stanno.</summary>
    private void FissaImpaginazione()
    {
        Certificato Certificato = _certWiz;
        // Nothing happens unless uniform mode is on, so fixed positions are never overwritten by a
        // stale preview.
        if (Certificato == null || !Certificato.AdattaAlleFrasi) return;
        // _certPosti holds the places from the last uniform preview; each field takes over its box
        // position and size.
        foreach (CertificatoRenderer.Posto posto in _certPosti)
        {
            CampoCertificato campo = posto.Campo;
            campo.X = posto.Casella.X; campo.Y = posto.Casella.Y; campo.W = posto.Casella.Width; campo.H = posto.Casella.Height;
            // Level fields keep their own Dim, and the label size is copied only for labels placed
            // below the line.
            if (!campo.IsLivello) campo.Dim = posto.Dim;
            if (campo.Etichettatura == ValoreRigaSotto) campo.DimEtichetta = posto.DimEtichetta;
        }
        // Uniformity is switched off only after copying, and AggiornaAdatta then shows the
        // Impagina button.
        Certificato.AdattaAlleFrasi = false;
        AggiornaAdatta();
    }

    /// <summary>
    /// Lays out the active fields again inside the text area freshly computed from the current
    /// graphic.
    /// </summary>
    private void ReimpaginaCertificato()
    {
        Certificato Certificato = _certWiz;
        List<CampoCertificato>? attivi = Certificato?.CampiAttivi.ToList();
        // Nothing is done with no certificate or no active field.
        if (Certificato == null || attivi == null || attivi.Count == 0) return;
        RicalcolaAreaScritte(Certificato); // l'area va ridetta alla cornice di adesso
        double[]? area = Certificato.AreaScritte;
        // AreaScritte holds x, y, width and height, while Impagina takes left, top, right and
        // bottom: {100, 200, 800, 400} becomes 100, 200, 900, 600. Without a valid area, the
        // bounding box of the active fields is used instead.
        if (area != null && area.Length == 4) Certificato.Impagina(area[0], area[1], area[0] + area[2], area[1] + area[3]);
        else Certificato.Impagina(attivi.Min(c => c.X), attivi.Min(c => c.Y), attivi.Max(c => c.X + c.W), attivi.Max(c => c.Y + c.H));
        ApplicaModificaCertificato(true);
    }

    /// <summary>
    /// Ricalcola SOLO quello che dipende dal disegno corrente: l'area libera delle scritte (da dove si parte
    /// per impaginare) e il colore di cui il nome è "scritto".
    /// </summary>
    private static void RicalcolaAreaScritte(Certificato Certificato)
    {
        // With no graphic, or with FestaGrafica equal to TestoIt, the area is cleared and the name
        // colour reset.
        if (Certificato.FestaGrafica == TestoIt || !File.Exists(Certificato.PercorsoGrafica)) { Certificato.AreaScritte = null; Certificato.ColoreNome = TestoIt; return; }
        try
        {
            using OpenCvSharp.Mat img = OpenCvSharp.Cv2.ImRead(Certificato.PercorsoGrafica, OpenCvSharp.ImreadModes.Color);
            // When the OpenCV analysis returns a Rect it is stored as x, y, width, height;
            // otherwise the area becomes null.
            Certificato.AreaScritte = EditorCornice.AreaScritteCertificato(img) is OpenCvSharp.Rect r ? new double[] { r.X, r.Y, r.Width, r.Height } : null;
            // If no name colour is found, it falls back to TestoIt. On an exception only a silent
            // log is written, and the values not yet set keep what they had.
            Certificato.ColoreNome = EditorCornice.ColoreNomeCertificato(img) ?? TestoIt;
        }
        catch (Exception ex) { AppLogger.Silent("Certificato: non riesco a trovare l'area delle scritte", ex); }
    }

    /// <summary>Pulsante di un carattere: il nome scritto col carattere stesso, cliccabile come gli altri pulsanti-scelta.</summary>
    private Button BottoneCarattere(string carattere, RoutedEventHandler click)
    {
        // The button starts as a normal choice button tagged with the font name, so
        // EvidenziaScelta highlights it like any other.
        Button bottone = BottoneScelta(TestoIt, carattere, click, 0, 44, GalSpazio);
        bottone.Padding = new Thickness(EffettiTapTolleranza, 0, EffettiTapTolleranza, 0);
        // Two fonts have their own display labels; every other font shows its name.
        string etichetta = carattere == CertCarattereA ? CertCarattereAEtichetta : carattere == CertCarattereB ? CertCarattereBEtichetta : carattere;
        // The label is drawn in the font itself, at 24 for the default font and 18 for the others.
        bottone.Content = new TextBlock { Text = etichetta, FontFamily = CertificatoRenderer.Font(carattere), FontSize = carattere == CertificatoRenderer.CarattereDefault ? 24 : 18, FontWeight = FontWeights.Normal };
        return bottone;
    }
}
