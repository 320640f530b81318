/*
 * Applies a language chosen from three places: the overlay toggles, the settings combo box and the
 * top-bar radio buttons. Picking a language sets `_lingua`, writes the code to LastLangFile,
 * re-translates the text and syncs the top-bar radios. The top-bar radios don't apply a language
 * themselves. They select the matching combo item, and its SelectionChanged handler does the work.
 * `_aggiornaLinguaRadio` stops the loop that SincronizzaLinguaTopBar's IsChecked changes would
 * otherwise start.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Photobooth.Services;

namespace Photobooth
{
    public partial class MainWindow
    {
        private void ChkLingua_Changed(object? sender, RoutedEventArgs e)
        {
            // Only a Tag that is a key in `_tr` is accepted; any other tag changes nothing.
            if (sender is FrameworkElement fe && fe.Tag is string tag && _tr.ContainsKey(tag))
            {
                _lingua = tag;
                try { File.WriteAllText(LastLangFile, tag); } catch (Exception ex) { AppLogger.Silent("Salvataggio lingua overlay", ex); }
                AggiornaTextBlock();
                SincronizzaLinguaTopBar(tag);
                // Selecting the combo item, if it isn't already selected, raises
                // CmbLingua_SelectionChanged, which repeats the save and refresh.
                foreach (ComboBoxItem cbi in CmbLingua.Items)
                {
                    if (cbi.Tag as string == tag) { cbi.IsSelected = true; break; }
                }
                AggiornaLinguaOverlay(tag);
            }
        }

        /// <summary>
        /// Only the label that matches lingua exactly gets the bright semibold style. A string that
        /// matches none of the six language codes leaves every label dim.
        /// </summary>
        private void AggiornaLinguaOverlay(string lingua)
        {
            // New brushes are built on every call.
            var attivo = new SolidColorBrush(Color.FromRgb(242, 239, 246));
            var inattivo = new SolidColorBrush(Color.FromRgb(110, 104, 124));
            var pesoAttivo = FontWeights.SemiBold;
            var pesoInattivo = FontWeights.Normal;
            if (TxtLangOverlayIT is not null)
            {
                TxtLangOverlayIT.Foreground = lingua == "it" ? attivo : inattivo;
                TxtLangOverlayIT.FontWeight = lingua == "it" ? pesoAttivo : pesoInattivo;
            }
            if (TxtLangOverlayEN is not null)
            {
                TxtLangOverlayEN.Foreground = lingua == "en" ? attivo : inattivo;
                TxtLangOverlayEN.FontWeight = lingua == "en" ? pesoAttivo : pesoInattivo;
            }
            if (TxtLangOverlayFR is not null)
            {
                TxtLangOverlayFR.Foreground = lingua == "fr" ? attivo : inattivo;
                TxtLangOverlayFR.FontWeight = lingua == "fr" ? pesoAttivo : pesoInattivo;
            }
            if (TxtLangOverlayDE is not null)
            {
                TxtLangOverlayDE.Foreground = lingua == "de" ? attivo : inattivo;
                TxtLangOverlayDE.FontWeight = lingua == "de" ? pesoAttivo : pesoInattivo;
            }
            if (TxtLangOverlayES is not null)
            {
                TxtLangOverlayES.Foreground = lingua == "es" ? attivo : inattivo;
                TxtLangOverlayES.FontWeight = lingua == "es" ? pesoAttivo : pesoInattivo;
            }
            if (TxtLangOverlayPT is not null)
            {
                TxtLangOverlayPT.Foreground = lingua == "pt" ? attivo : inattivo;
                TxtLangOverlayPT.FontWeight = lingua == "pt" ? pesoAttivo : pesoInattivo;
            }
        }

        private void CmbLingua_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection events raised while the window is still being built are ignored, so the
            // initial selection doesn't overwrite LastLangFile.
            if (!IsLoaded) return;
            var selected = CmbLingua.SelectedItem as ComboBoxItem;
            if (selected?.Tag is string lang)
            {
                _lingua = lang;
                try { File.WriteAllText(LastLangFile, lang); } catch (Exception ex) { AppLogger.Silent("Salvataggio lingua", ex); }
                AggiornaTextBlock();
                SincronizzaLinguaTopBar(lang);
            }
        }

        private void ChkTopLanguage_Changed(object? sender, RoutedEventArgs e)
        {
            // Returns while SincronizzaLinguaTopBar is setting the radios, so its own IsChecked
            // changes don't reselect the combo.
            if (!IsLoaded || _aggiornaLinguaRadio) return;
            if (sender is RadioButton rb && rb.Tag is string tag)
            {
                // Finds the combo item whose Tag equals the radio's tag; selecting it runs
                // CmbLingua_SelectionChanged. A tag with no match changes nothing.
                for (int i = 0; i < CmbLingua.Items.Count; i++)
                {
                    var item = CmbLingua.Items[i];
                    if (item is ComboBoxItem cbi)
                    {
                        var value = cbi.Tag as string;
                        if (value is not null && value == tag)
                        {
                            CmbLingua.SelectedIndex = i;
                            return;
                        }
                    }
                }
            }
        }
        private void SincronizzaLinguaTopBar(string lang)
        {
            // The flag stays set for all six assignments, so the Checked events they raise return
            // early.
            _aggiornaLinguaRadio = true;
            if (LangTopIT is not null) LangTopIT.IsChecked = lang == "it";
            if (LangTopEN is not null) LangTopEN.IsChecked = lang == "en";
            if (LangTopFR is not null) LangTopFR.IsChecked = lang == "fr";
            if (LangTopDE is not null) LangTopDE.IsChecked = lang == "de";
            if (LangTopES is not null) LangTopES.IsChecked = lang == "es";
            if (LangTopPT is not null) LangTopPT.IsChecked = lang == "pt";
            // Any code not listed, including "it", shows "Italiano".
            if (TxtLinguaCorrente is not null) TxtLinguaCorrente.Text = lang switch
            {
                "en" => "Inglese",
                "es" => "Spagnolo",
                "pt" => "Portoghese",
                "fr" => "Francese",
                "de" => "Tedesco",
                _         => "Italiano"
            };
            _aggiornaLinguaRadio = false;
        }
        private void LightPopup_Closed(object? sender, EventArgs e)
        {
            // The close time lets BtnLingua_Click recognise a click that has just closed the
            // popup.
            _popupLingueClosedAt = DateTime.UtcNow;
        }

        private void BtnLingua_Click(object sender, RoutedEventArgs e)
        {
            if (PopupLingueTopbar is null) return;
            if (!PopupLingueTopbar.IsOpen)
            {
                // A click within 250 ms of the popup closing is taken as the same press that
                // closed it, so the popup isn't reopened at once. Resetting to MinValue lets the
                // next click open it.
                if ((DateTime.UtcNow - _popupLingueClosedAt).TotalMilliseconds < 250)
                {
                    _popupLingueClosedAt = DateTime.MinValue;
                    return;
                }
            }
            PopupLingueTopbar.IsOpen = !PopupLingueTopbar.IsOpen;
        }
    }
}
