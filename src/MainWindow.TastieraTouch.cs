/*
 * Supports the setup screen of the main window with a printer picker dialog, printer button
 * colours and a print-queue banner, a non-modal support window, an on-screen keyboard and the
 * wiring of the web remote control. The keyboard state is shared through _tastieraCampo, the
 * TextBox being edited. MostraTastiera attaches to it, ChiudiTastiera detaches it, and AggiornaEco
 * mirrors its text with a caret marker. Virtual keys carry their meaning in Tag and are handled by
 * Tasto_Click. Physical Back, arrow and Enter keys are turned into throwaway tagged buttons so
 * they go through the same code. CollegaTastiera installs the window-level handlers that physical
 * typing and tap-outside closing rely on.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Photobooth.Services;

namespace Photobooth;

public partial class MainWindow
{
    // === Finestra di scelta stampante ===
    private string? ScegliStampante(string? stampanteAttuale, bool conStampanteBase = false)
    {
        SceltaStampante dialogo = new();
        // With no printer detected the dialog is never built, and null tells the caller nothing
        // changed.
        List<string> stampanti = _printer.RilevaStampanti();
        if (stampanti.Count == 0)
        {
            MostraOverlayErrore(Traduci(apa.bgt.qX()), null);
            return null;
        }
        dialogo.win = new Window
        {
            Title = Traduci(apa.bgt.qx()),
            Width = 600, Height = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            Background = (System.Windows.Media.Brush)FindResource("Bg.Card"),
            ResizeMode = ResizeMode.NoResize
        };
        dialogo.list = new ListBox
        {
            Background = (System.Windows.Media.Brush)FindResource("Bg.Input"),
            Foreground = (System.Windows.Media.Brush)FindResource("Fg.Primary"),
            FontSize = 12, Margin = new Thickness(12, 12, 12, 6),
            BorderThickness = new Thickness(0),
            ItemContainerStyle = new Style(typeof(ListBoxItem))
        };
        // Righe voci un po' più spaziose per la touchscreen.
        dialogo.list.ItemContainerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 8, 6, 8)));
        // The optional first entry is a translated label, not a printer name, so a choice at index
        // 0 is recognised by position and not by text.
        string stampanteBase = Traduci(apa.bgt.qy());
        if (conStampanteBase)
        {
            dialogo.list.Items.Add(stampanteBase);
        }
        foreach (string stampante in stampanti)
        {
            dialogo.list.Items.Add(stampante);
        }
        // A remembered printer that is no longer installed falls back to index 0, which is the
        // base entry whenever conStampanteBase is true.
        if (!string.IsNullOrEmpty(stampanteAttuale) && stampanti.Contains(stampanteAttuale))
        {
            dialogo.list.SelectedItem = stampanteAttuale;
        }
        else
        {
            dialogo.list.SelectedIndex = 0;
        }
        Button button = new()
        {
            Content = Traduci(apa.bgt.qZ()),
            Margin = new Thickness(12, 6, 12, 12), Padding = new Thickness(0, 10, 0, 10),
            FontSize = 18, Style = (Style)FindResource("Btn.Sec"),
            Background = (System.Windows.Media.Brush)FindResource(apa.bgt.qz()),
            Foreground = (System.Windows.Media.Brush)FindResource("Accent.Blue"),
            FontWeight = FontWeights.Bold, BorderThickness = new Thickness(0)
        };
        // Cleared before showing so that a non-null scelta after the dialog closes can be read as
        // a confirmed choice.
        dialogo.scelta = null;
        button.Click += dialogo.BtnConferma_Click;
        dialogo.list.MouseDoubleClick += dialogo.Lista_MouseDoubleClick;
        StackPanel stackPanel = new();
        stackPanel.Children.Add(dialogo.list);
        stackPanel.Children.Add(button);
        dialogo.win.Content = stackPanel;
        // Closing the window or leaving scelta null both return null, which callers read as "keep
        // the current printer".
        if (dialogo.win.ShowDialog() != true || dialogo.scelta == null)
        {
            return null; // annullato: invariato
        }
        // An empty string, distinct from null, means the base entry was picked; the queue window
        // is opened only for real printer names.
        if (conStampanteBase && dialogo.list.SelectedIndex == 0)
        {
            return "";
        }
        ApriCodaStampante(dialogo.scelta);
        return dialogo.scelta;
    }

    // Apre la coda della stampante sul PC (printui /o).
    private void ApriCodaStampante(string nomeStampante)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "printui.exe",
                Arguments = "/o /n \"" + nomeStampante.Replace("\"", "") + "\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // A missing printui or a failed launch is only logged; the printer choice already made
            // still stands.
            AppLogger.Warn(apa.bgt.Rb() + ex.Message);
        }
    }

    // Colora i pulsanti delle stampanti in base a quelle configurate.
    private void AggiornaBottoniStampanti()
    {
        // The secondary printer counts as configured only when a primary exists as well, so a lone
        // secondary still shows as disabled.
        bool primaria = _printer.StampantePrimaria != null, secondaria = primaria && _printer.StampanteSecondaria != null;
        BtnStampantePrimaria.BorderBrush = (System.Windows.Media.Brush)FindResource(primaria ? apa.bgt.qz() : "Btn.Fg.Disabled");
        BtnStampantePrimaria.Background  = (System.Windows.Media.Brush)FindResource(primaria ? "Accent.BlueDark" : "Btn.Fg.Disabled");
        TxtLblPrimaria.Foreground = (System.Windows.Media.Brush)FindResource(primaria ? apa.bgt.qz() : "Fg.Secondary");
        BtnStampanteSecondaria.BorderBrush = (System.Windows.Media.Brush)FindResource(secondaria ? "Accent.Pink" : "Btn.Fg.Disabled");
    }

    private void BtnHelpStampa_Click(object sender, RoutedEventArgs e) { PopupHelpStampa.IsOpen = !PopupHelpStampa.IsOpen; }

    /// <summary>Aggiorna il banner della coda di stampa globale.</summary>
    private void AggiornaCodaGlobale()
    {
        int copieFerme = _printer.CopieFerme;
        int lavori, copieMostrate;
        // Copies stuck on the printers take priority: the banner is forced visible with stuck plus
        // queued copies. For example, 2 stuck and 1 queued shows 3, and the wait is reset to 3 ×
        // CorniciRecentiMax.
        if (copieFerme > 0)
        {
            // Ci sono copie ferme sulle stampanti: il banner resta visibile con il totale.
            int totale = copieFerme + _printer.CopieInCoda;
            _secondiAttesoStampa = totale * CorniciRecentiMax;
            BdrCodaGlobale.Visibility = Visibility.Visible;
            TxtCodaGlobale.Text = string.Format(Traduci(apa.bgt.Rd()), totale);
            return;
        }
        // With nothing requested and the banner already hidden, the method returns before querying
        // the spooler, which is the costly step.
        if (_copieRichieste <= 0 && BdrCodaGlobale.Visibility != Visibility.Visible) { return; }
        lavori = ContaLavoriInCoda();
        if (lavori > 0)
        {
            _secondiAttesoStampa = lavori * CorniciRecentiMax;
            TxtCodaGlobale.Text = string.Format(Traduci(apa.bgt.qS()), lavori);
            return;
        }
        // Spooler empty and no copies requested: the banner is hidden and the countdown is
        // cleared.
        if (_copieRichieste <= 0)
        {
            _secondiAttesoStampa = 0;
            BdrCodaGlobale.Visibility = Visibility.Collapsed;
            return;
        }
        // Each call takes 3 from the estimated wait. For example, 30 becomes 27, so
        // Math.Ceiling(27/12) = 3 copies are shown. The value is clamped to at least 1 and at most
        // _copieRichieste, so with 2 requested the banner shows 2.
        _secondiAttesoStampa -= 3;
        if (_secondiAttesoStampa <= 0) // attesa finita: nascondi
        {
            _copieRichieste = 0;
            _secondiAttesoStampa = 0;
            BdrCodaGlobale.Visibility = Visibility.Collapsed;
            return;
        }
        copieMostrate = (int)Math.Ceiling(_secondiAttesoStampa / 12d);
        copieMostrate = Math.Max(1, Math.Min(copieMostrate, _copieRichieste));
        TxtCodaGlobale.Text = string.Format(Traduci(apa.bgt.qS()), copieMostrate);
    }

    /// <summary>Conta i lavori ancora in coda sulle stampanti configurate.</summary>
    private int ContaLavoriInCoda()
    {
        int conteggio = 0;
        // Names are compared case-insensitively, so the same printer set as primary and secondary
        // is counted once.
        System.Collections.Generic.HashSet<string> nomi = new(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(_printer.StampantePrimaria)) { nomi.Add(_printer.StampantePrimaria); }
        if (!string.IsNullOrEmpty(_printer.StampanteSecondaria)) { nomi.Add(_printer.StampanteSecondaria); }
        foreach (string nome in nomi)
        {
            try
            {
                // A fresh server and queue are opened and refreshed for each printer so the job
                // list is current at each call.
                using (System.Printing.LocalPrintServer server = new())
                using (System.Printing.PrintQueue coda = new(server, nome))
                {
                    coda.Refresh();
                    using (System.Printing.PrintJobInfoCollection lavori = coda.GetPrintJobInfoCollection())
                    {
                        // Each job info is disposed as soon as it is counted, because only the
                        // count is kept.
                        foreach (System.Printing.PrintSystemJobInfo lavoro in lavori) { conteggio++; lavoro.Dispose(); }
                    }
                }
            }
            catch (Exception ex) { AppLogger.Silent(apa.bgt.RE() + nome + apa.bgt.Re(), ex); }
        }
        return conteggio;
    }

    // Assistenza tecnica: finestra non modale, si può continuare a usare l'app.
    private void BtnAssistenza_Click(object sender, RoutedEventArgs e)
    {
        // Null licence and customer fields become empty strings. Show rather than ShowDialog
        // leaves the main window usable while support is open.
        new SupportWindow(_chiaveLicenza ?? "", _clienteEmail ?? "", _licenzaScadenza ?? "", _creditiTotali, _isTrial, AppVersion, _lingua ?? apa.bgt.lJ(),
            (box, btnInvia, esito) => InviaRichiestaSupportoAsync(nameof(SupportWindow), box, btnInvia, esito))
        {
            Title = Traduci(apa.bgt.RF()),
            TxtSupportoHeader = { Text = Traduci(apa.bgt.RF()) },
            Owner = this
        }.Show();
    }

    // --- Tastiera virtuale sui campi di testo della schermata di setup ---
    private void CampoTastiera_GotFocus(object sender, RoutedEventArgs e) { if (sender is TextBox) { MostraTastiera((TextBox)sender, false); } }
    private void CampoTastieraNumerica_GotFocus(object sender, RoutedEventArgs e) { if (sender is TextBox) { MostraTastiera((TextBox)sender, true); } }
    /// <summary>
    /// Only the field the keyboard is attached to closes it on focus loss. Keyboard buttons are not
    /// focusable, so pressing them does not trigger this.
    /// </summary>
    private void CampoTastiera_LostFocus(object sender, RoutedEventArgs e) { if (sender == _tastieraCampo) { ChiudiTastiera(); } }

    private void CollegaTastiera()
    {
        // These are preview handlers on the window, so they see every tap and keystroke before the
        // target element does.
        PreviewMouseDown += Finestra_PreviewMouseDown; // tocco fuori dalla tastiera: la chiude
        PreviewTextInput += TastieraFisica_TextInput;
        PreviewKeyDown += TastieraFisica_KeyDown;
        // Each listed field becomes tap-to-edit on touch hardware; on machines without a tablet
        // device PreparaCampoTouch leaves them unchanged.
        foreach (TextBox campo in new[] { TxtNomeEvento, TxtCodiceAttivazione, TxtConfermaTransfer, TxtCodiceEmailProva, TxtBloccoNota, TxtCertDescrizione, TxtCertFesta, TxtCertOspiti, TxtCertRidere, TxtCertEsempi, TxtCertEtichetta, TxtCertIstruzione, TxtCertNomeAi, TxtCertSottoAi, TxtEcNome, TxtEcSotto, TxtEcTema, TxtEcStile, TxtVpScritta, TxtAdNome, TxtAdWhatsApp, TxtAdInstagram, TxtAdSitoWeb, TxtAdFacebook, TxtAdTikTok, TxtAdRecensioni, TxtAdFrase, TxtAdCtaFrase, TxtAdGrazie }) { PreparaCampoTouch(campo); }
    }

    /// <summary>Tastiera fisica idonea solo con la tastiera virtuale aperta e il focus non già nel campo stesso.</summary>
    private bool TastieraFisicaAlCampo => OverlayTastiera?.Visibility == Visibility.Visible && _tastieraCampo != null && !_tastieraCampo.IsKeyboardFocusWithin;

    /// <summary>
    /// Handles physical typing into a field that shows the virtual keyboard but lacks keyboard
    /// focus, as touch fields made non-focusable do. When the field has focus, the TextBox handles
    /// input itself, and the guard avoids inserting it twice.
    /// </summary>
    private void TastieraFisica_TextInput(object sender, TextCompositionEventArgs e)
    {
        // Control characters are left alone here; Back and Enter are handled in
        // TastieraFisica_KeyDown.
        if (!TastieraFisicaAlCampo || string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0])) { return; }
        e.Handled = true;
        TextBox campo = _tastieraCampo!;
        // The admin PIN field accepts only input made entirely of digits; anything else is
        // swallowed without inserting.
        if (campo == TxtPinAdminSetup && !e.Text.All(char.IsDigit)) { return; }
        int caretIndex = campo.CaretIndex;
        // The selection about to be replaced is subtracted before checking MaxLength. For example,
        // with MaxLength 10, 9 characters and no selection, 2 new characters give 11 > 10 and the
        // whole input is dropped.
        if (campo.MaxLength > 0 && campo.Text.Length - campo.SelectionLength + e.Text.Length > campo.MaxLength) { return; }
        campo.Text = campo.Text.Remove(caretIndex, campo.SelectionLength).Insert(caretIndex, e.Text);
        campo.CaretIndex = caretIndex + e.Text.Length;
    }

    private void TastieraFisica_KeyDown(object sender, KeyEventArgs e)
    {
        if (!TastieraFisicaAlCampo) { return; }
        // Only these four keys are translated into the virtual keyboard's tags; any other key
        // passes through untouched.
        string? tasto = e.Key switch
        {
            Key.Back => apa.bgt.CC(),
            Key.Left => apa.bgt.Rf(),
            Key.Right => apa.bgt.RG(),
            Key.Enter => apa.bgt.Jb(),
            _ => null
        };
        if (tasto == null) { return; }
        e.Handled = true;
        // A temporary Button carrying the tag lets Tasto_Click run exactly as if the on-screen key
        // had been tapped.
        Tasto_Click(new System.Windows.Controls.Button { Tag = tasto }, new RoutedEventArgs());
    }

    // Sui dispositivi touch il campo non prende il focus: il tocco apre la tastiera virtuale.
    private void PreparaCampoTouch(TextBox campo)
    {
        if (campo == null || Tablet.TabletDevices.Count == 0) { return; }
        // A non-focusable field never receives keyboard focus, so editing happens only through
        // _tastieraCampo and the virtual or physical key handlers.
        campo.Focusable = false;
        campo.PreviewMouseDown += CampoTouch_PreviewMouseDown;
    }

    private void CampoTouch_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBox campo) { return; }
        // The PIN, transfer confirmation and email code fields get the numeric layout.
        MostraTastiera(campo, campo == TxtPinAdminSetup || campo == TxtConfermaTransfer || campo == TxtCodiceEmailProva);
        // Must come after MostraTastiera, which moves the caret to the end; this then puts it
        // where the user tapped.
        campo.CaretIndex = IndiceCarattereDaPunto(campo, e.GetPosition(campo));
    }

    private void TxtTastieraEco_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Marked handled so the tap on the echo box is not treated as a tap outside, and the echo
        // box does not take its own caret.
        e.Handled = true;
        TextBox? campo = _tastieraCampo;
        if (campo == null) { return; }
        int indiceEco = IndiceCarattereDaPunto(TxtTastieraEco, e.GetPosition(TxtTastieraEco));
        int cursore = Math.Min(campo.CaretIndex, campo.Text.Length);
        // The echo contains the field text with a marker inserted at the caret, so positions after
        // the caret are shifted back by one. For example, with the caret at 3, tapping echo index
        // 5 puts the field caret at 4; index 2 stays 2.
        campo.CaretIndex = Math.Min(indiceEco <= cursore ? indiceEco : indiceEco - 1, campo.Text.Length);
    }

    private static int IndiceCarattereDaPunto(TextBox campo, Point punto)
    {
        int indice = campo.GetCharacterIndexFromPoint(punto, true);
        // A point beyond any character (-1) places the caret at the end of the text.
        if (indice < 0) { return campo.Text.Length; }
        double sinistra = campo.GetRectFromCharacterIndex(indice).Left;
        double destra = campo.GetRectFromCharacterIndex(indice, true).Left;
        // Snaps to the nearer edge of the hit character by comparing X with the midpoint of its
        // leading and trailing edges. For example, a character at index 2 spanning 20–30 tapped at
        // X = 27 gives 3, and at X = 22 gives 2.
        return Math.Min(punto.X > (sinistra + destra) / 2d ? indice + 1 : indice, campo.Text.Length);
    }

    /// <summary>Tocco fuori dalla tastiera: la chiude (il campo resta col testo aggiornato) e lascia passare il tocco.</summary>
    private void Finestra_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        TextBox? campo = _tastieraCampo;
        if (campo == null || OverlayTastiera.Visibility != Visibility.Visible) { return; }
        // e.Handled is never set, so a tap outside still reaches its target after the keyboard
        // closes.
        if (EDentro(e.OriginalSource, OverlayTastiera) || EDentro(e.OriginalSource, campo)) { return; } // dentro la tastiera o nel campo → tocco normale
        ChiudiTastiera();
        if (campo.IsKeyboardFocusWithin) { Keyboard.ClearFocus(); } // via anche il cursore lampeggiante
    }
    private static bool EDentro(object elemento, System.Windows.Media.Visual contenitore)
    {
        System.Windows.DependencyObject? dependencyObject = elemento as System.Windows.DependencyObject;
        // Climbs logical parents until a Visual is found, because the original source can be a
        // text element that is not a Visual and has no IsDescendantOf.
        for (; dependencyObject != null && !(dependencyObject is System.Windows.Media.Visual); dependencyObject = System.Windows.LogicalTreeHelper.GetParent(dependencyObject)) ;
        return contenitore != null && dependencyObject is System.Windows.Media.Visual && ((System.Windows.Media.Visual)dependencyObject).IsDescendantOf(contenitore);
    }

    private void MostraTastiera(TextBox campo, bool numerica)
    {
        if (OverlayTastiera == null || PnlTastieraRighe == null) { return; }
        // Detaches the previous field's handlers first, so edits to an old field no longer rewrite
        // the echo.
        StaccaCampo();
        _tastieraCampo = campo;
        campo.TextChanged += Campo_TextChanged;
        campo.SelectionChanged += Campo_SelectionChanged;
        // The caret starts at the end of the existing text, so typing appends by default.
        campo.CaretIndex = campo.Text.Length;
        AggiornaEco();
        PnlTastieraRighe.Children.Clear();
        if (numerica)
        {
            // Numeric layout: the digit rows, then a bottom row with three keys whose tags go to
            // the backspace, plain insert and confirm branches of Tasto_Click.
            foreach (string riga in RigheNumeri) { PnlTastieraRighe.Children.Add(RigaTasti(riga, 96)); }
            StackPanel stackPanel = new()
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            stackPanel.Children.Add(CreaTasto(apa.bgt.Rg(), apa.bgt.CC(), 96.0, apa.bgt.RH()));
            stackPanel.Children.Add(CreaTasto(apa.bgt.Cw(), apa.bgt.Cw(), 96.0, apa.bgt.Rh()));
            stackPanel.Children.Add(CreaTasto(apa.bgt.bN(), apa.bgt.Jb(), 96.0, apa.bgt.bn()));
            PnlTastieraRighe.Children.Add(stackPanel);
        }
        else
        {
            // The event name and activation code get a reduced layout with no shift key, symbol
            // row or punctuation keys, and letters are inserted exactly as tagged.
            _tastieraCompleta = campo != TxtNomeEvento && campo != TxtCodiceAttivazione;
            // An empty field starts in upper case, so the first letter is capitalised.
            _tastieraMaiuscola = campo.Text.Length == 0;
            foreach (string riga in RigheTesto) { PnlTastieraRighe.Children.Add(RigaTasti(riga, 84)); }
            // The last row built from RigheTesto receives the shift key at its start (full layout
            // only) and backspace at its end.
            StackPanel stackPanel = (StackPanel)PnlTastieraRighe.Children[PnlTastieraRighe.Children.Count - 1];
            if (_tastieraCompleta) { stackPanel.Children.Insert(0, CreaTasto(apa.bgt.RI(), apa.bgt.Ri(), 130.0, apa.bgt.RJ())); }
            stackPanel.Children.Add(CreaTasto(apa.bgt.Rg(), apa.bgt.CC(), 130.0, apa.bgt.RH()));
            if (_tastieraCompleta) { PnlTastieraRighe.Children.Add(RigaTasti(apa.bgt.Rj(), 70)); }
            StackPanel stackPanel2 = new()
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            if (_tastieraCompleta) { foreach (char carattere in apa.bgt.RK()) { stackPanel2.Children.Add(CreaTasto(carattere.ToString(), carattere.ToString(), 56, apa.bgt.Rh())); } }
            stackPanel2.Children.Add(CreaTasto("◀", apa.bgt.Rf(), _tastieraCompleta ? 70 : 84, apa.bgt.RH()));
            // The space key widens to 400 on the reduced layout to fill the room the punctuation
            // keys would use.
            stackPanel2.Children.Add(CreaTasto(Traduci(apa.bgt.RL()), apa.bgt.ao(), _tastieraCompleta ? 150 : 400, apa.bgt.Rh()));
            stackPanel2.Children.Add(CreaTasto("▶", apa.bgt.RG(), _tastieraCompleta ? 70 : 84, apa.bgt.RH()));
            stackPanel2.Children.Add(CreaTasto(apa.bgt.bN(), apa.bgt.Jb(), _tastieraCompleta ? 120 : 180, apa.bgt.bn()));
            PnlTastieraRighe.Children.Add(stackPanel2);
            // Runs once the layout is built so letter labels match the initial case before the
            // overlay appears.
            AggiornaMaiuscole();
        }
        OverlayTastiera.Visibility = Visibility.Visible;
    }
    private void AggiornaMaiuscole()
    {
        // The reduced layout has no case state, so its labels are left as built.
        if (!_tastieraCompleta || PnlTastieraRighe == null) { return; }
        foreach (StackPanel stackPanel in PnlTastieraRighe.Children.OfType<StackPanel>())
        {
            foreach (System.Windows.Controls.Button button in stackPanel.Children.OfType<System.Windows.Controls.Button>())
            {
                // Only the label changes; the Tag keeps the character as built, and Tasto_Click
                // applies the case itself when inserting.
                if (button.Tag is string text && text.Length == 1 && char.IsLetter(text[0])) { button.Content = _tastieraMaiuscola ? text.ToUpperInvariant() : text.ToLowerInvariant(); }
                else if (button.Tag as string == apa.bgt.Ri())
                {
                    // The shift key's colour shows whether the next letter will be upper case.
                    button.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(_tastieraMaiuscola ? apa.bgt.bn() : apa.bgt.RJ()));
                }
            }
        }
    }
    private void ChiudiTastiera()
    {
        if (OverlayTastiera != null) { OverlayTastiera.Visibility = Visibility.Collapsed; }
        StaccaCampo();
        // Cleared after StaccaCampo, which needs the old field to unsubscribe from it.
        _tastieraCampo = null;
    }
    private void StaccaCampo()
    {
        if (_tastieraCampo == null) { return; }
        _tastieraCampo.TextChanged -= Campo_TextChanged;
        _tastieraCampo.SelectionChanged -= Campo_SelectionChanged;
    }
    private void Campo_TextChanged(object sender, TextChangedEventArgs e) { AggiornaEco(); }
    private void Campo_SelectionChanged(object sender, RoutedEventArgs e) { AggiornaEco(); }
    private void AggiornaEco()
    {
        if (TxtTastieraEco == null || _tastieraCampo == null) { return; }
        string text = _tastieraCampo.Text;
        // The caret is clamped to the text length so the marker insertion cannot throw if the
        // caret is past the end.
        TxtTastieraEco.Text = text.Insert(Math.Min(_tastieraCampo.CaretIndex, text.Length), apa.bgt.aU());
    }
    private StackPanel RigaTasti(string caratteri, double larghezza)
    {
        StackPanel stackPanel = new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        foreach (char text in caratteri) { stackPanel.Children.Add(CreaTasto(text.ToString(), text.ToString(), larghezza, apa.bgt.Rh())); }
        return stackPanel;
    }
    private System.Windows.Controls.Button CreaTasto(string etichetta, string valore, double larghezza, string colore = "White")
    {
        System.Windows.Controls.Button button = new()
        {
            Content = etichetta,
            Tag = valore,
            Width = larghezza,
            Height = 68,
            Margin = new Thickness(3.0),
            FontSize = etichetta.Length > 1 ? 20 : 28,
            FontWeight = FontWeights.Bold,
            Focusable = false,
            Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(apa.bgt.bo())),
            BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(apa.bgt.de())),
            BorderThickness = new Thickness(1.0),
            Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colore))
        };
        System.Windows.Controls.Button button2 = button;
        // The style is optional. Colours, size and font set above are local values, and they take
        // precedence over the style's setters.
        if (TryFindResource(apa.bgt.bM()) is Style style) { button2.Style = style; }
        button2.Click += Tasto_Click;
        return button2;
    }
    private void Tasto_Click(object sender, RoutedEventArgs e)
    {
        if (_tastieraCampo == null || !(sender is System.Windows.Controls.Button button) || !(button.Tag is string text)) { return; }
        TextBox textBox = _tastieraCampo;
        if (text == apa.bgt.Jb())
        {
            // Confirming the event name also commits it before the keyboard closes; other fields
            // are only closed.
            if (textBox == TxtNomeEvento) { ConfermaEvento(); }
            ChiudiTastiera();
            Keyboard.ClearFocus();
            // Focus moves to the window so no text field keeps a blinking caret.
            Focus();
            return;
        }
        if (text == apa.bgt.Ri())
        {
            _tastieraMaiuscola = !_tastieraMaiuscola;
            AggiornaMaiuscole();
            return;
        }
        int caretIndex = textBox.CaretIndex;
        if (text == apa.bgt.Rf() || text == apa.bgt.RG())
        {
            // Arrow moves are clamped to 0..Length, so Left at the start and Right at the end do
            // nothing.
            textBox.CaretIndex = Math.Clamp(caretIndex + ((text == apa.bgt.Rf()) ? (-1) : 1), 0, textBox.Text.Length);
            return;
        }
        if (text == apa.bgt.CC())
        {
            // With a selection, backspace removes it; otherwise it deletes the character before
            // the caret. At caret 0 with no selection nothing changes.
            if (textBox.SelectionLength > 0)
            {
                textBox.Text = textBox.Text.Remove(caretIndex, textBox.SelectionLength);
                textBox.CaretIndex = caretIndex;
            }
            else if (caretIndex > 0)
            {
                textBox.Text = textBox.Text.Remove(caretIndex - 1, 1);
                textBox.CaretIndex = caretIndex - 1;
            }
            // On the full layout, emptying the field re-arms upper case, matching the start-up
            // rule in MostraTastiera.
            if (_tastieraCompleta && textBox.Text.Length == 0 && !_tastieraMaiuscola)
            {
                _tastieraMaiuscola = true;
                AggiornaMaiuscole();
            }
            return;
        }
        if (_tastieraCompleta && text.Length == 1 && char.IsLetter(text[0]))
        {
            text = (_tastieraMaiuscola ? text.ToUpperInvariant() : text.ToLowerInvariant());
            // Shift is one-shot: after one upper-case letter the keyboard returns to lower case.
            if (_tastieraMaiuscola) { _tastieraMaiuscola = false; AggiornaMaiuscole(); }
        }
        // Uses the same MaxLength rule as physical typing: an insertion that would overflow is
        // dropped whole, not truncated.
        if (textBox.MaxLength > 0 && textBox.Text.Length - textBox.SelectionLength + text.Length > textBox.MaxLength) { return; }
        textBox.Text = textBox.Text.Remove(caretIndex, textBox.SelectionLength).Insert(caretIndex, text);
        textBox.CaretIndex = caretIndex + text.Length;
    }

    /// <summary>Collegamento del telecomando web interno: provider degli stati, comandi,
    /// notifiche di cambio e blocco dei PIN sbagliati.</summary>
    private void CollegaTelecomando()
    {
        // Only delegates and handlers are assigned here; the remote control calls back into these
        // methods for PIN, texts, state, commands and previews.
        _tele.LeggiPin = LeggiPinTelecomando;
        _tele.TestiJson = TestiTelecomandoJson;
        _tele.StatoJson = StatoTelecomandoJsonAsync;
        _tele.Comando = EseguiComandoTelecomandoAsync;
        _tele.Anteprima = OttieniAnteprimaAsync;
        _tele.TelefoniCambiati += RegistraTelefoniCollegati;
        _tele.TroppiPinSbagliati += AvvisaTroppiPinSbagliati;
        try // pagina del telecomando presa dalle risorse incorporate
        {
            using Stream? risorsa = GetType().Assembly.GetManifestResourceStream("Photobooth.Telecomando.tel_page.htm");
            // The page bytes are copied into memory once. A missing resource leaves Pagina unset,
            // and a read error is only logged.
            if (risorsa != null) { using MemoryStream memoria = new(); risorsa.CopyTo(memoria); _tele.Pagina = memoria.ToArray(); }
        }
        catch (Exception ex) { AppLogger.Silent("telecomando touch: pagina", ex); }
        // The remote control starts automatically only when the configuration has it switched on.
        if (AppConfig.TelecomandoAcceso) { AvviaTelecomando(false); }
    }
}
