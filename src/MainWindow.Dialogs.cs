/*
 * Partial code of the main window that keeps on-screen status and controls in step with
 * application state. It sizes the AI logo, shows the error and info overlays, colours the network
 * indicator and locks the AI buttons, routes keyboard input, rebinds the shutter key, and applies
 * the visibility switches for gallery, print and pro mode. AggiornaStatoInternet stores _isOnline
 * before it calls AggiornaVisibilitaQr and AggiornaBloccoTastiAI, and both of those read it.
 * Rebinding the shutter key is a two-step exchange: BtnCambiaTastoScatto_Click sets
 * _inAttesaCambioTastoScatto, and then either the next key press in Finestra_PreviewKeyDown or a
 * 6-second timer clears it.
 */
using Photobooth.Services;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using static Photobooth.AppConfig;

namespace Photobooth
{
    public partial class MainWindow
    {
        /// <summary>
        /// Makes the logo 60% of the panel height, clamped to 300..620, and makes the glow 13%
        /// larger. For example, a height of 800 gives a logo of 480 and a glow of 542.4. A height
        /// of 400 gives 240, which is raised to 300 (glow 339). A height of 1200 gives 720, which
        /// is capped at 620.
        /// </summary>
        private void DimensionaLogoAI()
        {
            double num = PnlLogoAI.ActualHeight;
            // Before the panel has been measured, ActualHeight is 0, so the current sizes are left
            // as they are.
            if (num <= 1) return;

            double logoSize = Math.Max(300, Math.Min(620, num * 0.60));

            ImgLogoAI.Width = logoSize;
            ImgLogoAI.Height = logoSize;

            double glowSize = logoSize * 1.13;

            AiGlowOuter.Width = glowSize;
            AiGlowOuter.Height = glowSize;
        }
        private void PnlLogoAI_SizeChanged(object obj, SizeChangedEventArgs sizeChangedEventArgs)
        {
            // Runs again on every resize, so the logo follows the window.
            DimensionaLogoAI();
        }

        // -----------------------------------------------------------------
        // Helper: mostra overlay errore
        // -----------------------------------------------------------------
        private void MostraOverlayErrore(string msg, string? titolo = null)
        {
            // Invoke runs synchronously on the UI thread, so this can be called from background
            // work, such as AI processing, without touching controls across threads.
            Dispatcher.Invoke(() =>
            {
                TxtErrore.Text = msg;
                OverlayErrore.Visibility = Visibility.Visible;
            });
        }

        // Serve un modo esplicito per chiudere l'overlay errore.
        private void BtnChiudiErrore_Click(object s, RoutedEventArgs e)
        {
            OverlayErrore.Visibility = Visibility.Collapsed;
        }

        private void AggiornaAvanzamentoAI(double pct, string fase)
        {
            // Short form with no large number: it passes an empty string through to the full
            // overload.
            AggiornaAvanzamentoAI(pct, "", fase);
        }

        private void AggiornaAvanzamentoAI(double pct, string numeroGrande, string fase)
        {
            // The field write and the UI update share one dispatcher call, so _avanzamentoAI
            // always matches what is shown.
            Dispatcher.Invoke(() => { _avanzamentoAI = pct; ImpostaAvanzamentoAI(pct, numeroGrande, fase); });
        }

        /// <summary>
        /// There are three states: offline, online but slow (_internet.Lenta), and online and
        /// normal. Each picks its own indicator colour and label. Only the slow label goes through
        /// Traduci.
        /// </summary>
        private void AggiornaStatoInternet(bool online)
        {
            // Set before the try block, so the new state is stored even if a later UI step throws.
            _isOnline = online;

            try
            {
                var testColor = online && _internet.Lenta;
                EllInternet.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                    !online  ? Photobooth.AppConfig.BG.dC :
                    testColor ? Photobooth.AppConfig.BG.tB : Photobooth.AppConfig.BG.ta));
                TxtInternet.Text = !online ? Photobooth.AppConfig.BG.tc : (testColor ? Traduci(Photobooth.AppConfig.BG.tC) : Photobooth.AppConfig.BG.tb); 
                TxtInternet.Foreground = new SolidColorBrush(online ? Colors.White : Colors.Gray);

                // The QR button is checked again only while the result page is showing.
                if (PageRisultato.Visibility == Visibility.Visible)
                    AggiornaVisibilitaQr();

                // Re-evaluated here because a change in connectivity changes the reason the AI
                // buttons are blocked.
                AggiornaBloccoTastiAI();

                AggiornaBarraPronto();
            }
            catch (Exception ex) { Photobooth.Services.AppLogger.Silent(Photobooth.AppConfig.BG.tD, ex); }
        }

        /// <summary>
        /// Picks the first blocking reason in priority order: offline, trial with no AI uses left,
        /// no licence key, or exactly zero credits. The chosen text becomes every button's tooltip.
        /// A null reason leaves the buttons enabled, and the null tooltip clears the old one.
        /// </summary>
        private void AggiornaBloccoTastiAI()
        {
            // Mostra motivo disabilitazione nel tooltip di ogni bottone bloccato
            string? motivoBlocco = null;
            if (!_isOnline)
                motivoBlocco = Traduci(Photobooth.AppConfig.BG.td);
            else if (_isTrial && _trialAiRemaining <= 0)
                motivoBlocco = Traduci(Photobooth.AppConfig.BG.tE);
            else if (!_isTrial && string.IsNullOrEmpty(_chiaveLicenza))
                motivoBlocco = Traduci(Photobooth.AppConfig.BG.te);
            else if (!_isTrial && _creditiTotali == 0)
                motivoBlocco = Traduci(Photobooth.AppConfig.BG.tF);

            bool bloccato = motivoBlocco != null;

            // Recent-frame buttons are found by name prefix plus a 1-based index. A name that does
            // not resolve to a Button is skipped.
            for (int i = 1; i <= CorniciRecentiMax; i++)
            {
                if (FindName($"{AppConfig.BG.ap}{i}") is Button btn)
                {
                    // In pack 0, a slot whose source pack in _preferitiPackSource is 0 keeps its
                    // current state. The index is i - 1 because the buttons are 1-based and the
                    // array is 0-based. The length check keeps slots beyond the array in the
                    // normal path.
                    if (_packCorrente == 0 && i - 1 < _preferitiPackSource.Length && _preferitiPackSource[i - 1] == 0)
                        continue;
                    btn.IsEnabled = !bloccato;
                    btn.Opacity   = bloccato ? 0.35 : 1.0;
                    btn.ToolTip   = motivoBlocco;
                }
            }
            // A fixed set of six more effect buttons, looked up under the second prefix.
            for (int i = 1; i <= 6; i++)
            {
                if (FindName($"{AppConfig.BG.Bu}{i}") is Button btn)
                {
                    btn.IsEnabled = !bloccato;
                    btn.Opacity   = bloccato ? 0.35 : 1.0;
                    btn.ToolTip   = motivoBlocco;
                }
            }
            // The pattern match also skips the Magia button when the field is null.
            if (BtnMagiaIA is Button btnMagia)
            {
                btnMagia.IsEnabled = !bloccato;
                btnMagia.Opacity   = bloccato ? 0.35 : 1.0;
                btnMagia.ToolTip   = motivoBlocco;
            }
        }

        /// <summary>
        /// The QR button shows when the device is online or the final image exists on disk. With no
        /// session or no final path, only the online state counts.
        /// </summary>
        private void AggiornaVisibilitaQr()
        {
            var finalPath = _session?.PathFinale != null ? Path.GetFullPath(_session.PathFinale) : null;
            var existOnDisk = finalPath != null && FileEsiste(finalPath);

            BtnQR.Visibility = (_isOnline || existOnDisk) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Returns true when the key press was acted on. It does nothing while an AI job runs or
        /// while the redo overlay or the large redo button is visible.
        /// </summary>
        private bool EseguiTastoScatto()
        {
            if (_aiInCorso) return false;
            if (OverlayRedo.Visibility == Visibility.Visible ||
                BtnRedoLarge.Visibility == Visibility.Visible)
                return false;

            if (PageRisultato.Visibility == Visibility.Visible)
            {
                // On the result page the shutter key starts a new shot, as the new-shot button does,
                // instead of taking a photo.
                BtnProcedura_Click(this, new RoutedEventArgs());
                return true;
            }

            // Outside the shooting page, or during a capture in progress, the key is ignored.
            if (PageScatto.Visibility != Visibility.Visible || _session.IsCapturing)
                return false;

            // In strip mode with a candidate shot pending, the key confirms the candidate pose
            // instead of a new capture.
            if (_session.IsStripMode && _stripCandidataPath != null)
                _ = PosaEFoto();
            else
                BtnScatto_Click(null, null);
            return true;
        }

        /// <summary>
        /// The placeholder shows only while the box is empty. The null checks cover events raised
        /// while the XAML is still loading.
        /// </summary>
        private void TxtTrialEmail_TextChanged(object obj, TextChangedEventArgs textChangedEventArgs)
        {
            if (TxtTrialEmailPlaceholder != null)
                TxtTrialEmailPlaceholder.Visibility = string.IsNullOrEmpty(TxtTrialEmail?.Text)
                    ? Visibility.Visible : Visibility.Collapsed;
        }

        private void TxtTrialNome_TextChanged(object obj, TextChangedEventArgs textChangedEventArgs)
        {
            if (TxtTrialNomePlaceholder != null)
                TxtTrialNomePlaceholder.Visibility = string.IsNullOrEmpty(TxtTrialNome?.Text)
                    ? Visibility.Visible : Visibility.Collapsed;
        }

        // Il tocco sull'indicatore di rete lo ricontrolla subito.
        private void BtnControllaInternet_Click(object sender, RoutedEventArgs re) { _internet.ControllaOra(); }

        /// <summary>
        /// Any mouse movement restarts the inactivity timer, except on the setup page, where it
        /// stays stopped. The idle timer is reset as well.
        /// </summary>
        void AttivitaMouse_PreviewMouseMove(object s, System.Windows.Input.MouseEventArgs e)
        { _inactivity.Stop(); if (PageSetup.Visibility != Visibility.Visible) _inactivity.Start(); ResetIdleTimer(); }

        void AttivitaMouse_PreviewMouseDown(object s, System.Windows.Input.MouseButtonEventArgs e)
        { _inactivity.Stop(); if (PageSetup.Visibility != Visibility.Visible) _inactivity.Start(); ResetIdleTimer(); }

        // -----------------------------------------------------------------
        // Scorciatoie da tastiera
        // -----------------------------------------------------------------
        private void Finestra_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Keys are handled in a fixed order, and each branch returns: Escape on the activation
            // overlay, shutter-key capture, gallery arrows, PTZ keys, and finally the shutter key.
            // An earlier branch therefore wins when the same key matches two branches.
            ResetIdleTimer();
            if (e.Key == Key.Escape && OverlayAttivazione.Visibility == Visibility.Visible)
            {
                Close();
                return;
            }

            if (_inAttesaCambioTastoScatto)
            {
                // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
                Key candidalo = (e.Key == Key.System) ? e.SystemKey : e.Key;
                // Modifier, lock, Tab and Escape keys are rejected. A rejected key still ends the
                // waiting mode, so the user must press the change button again.
                bool tastoNonValido = candidalo == Key.None
                    || candidalo == Key.Escape || candidalo == Key.Tab
                    || candidalo == Key.LeftCtrl || candidalo == Key.RightCtrl
                    || candidalo == Key.LeftShift || candidalo == Key.RightShift
                    || candidalo == Key.LeftAlt || candidalo == Key.RightAlt
                    || candidalo == Key.LWin || candidalo == Key.RWin
                    || candidalo == Key.CapsLock || candidalo == Key.NumLock
                    || candidalo == Key.Scroll;

                if (!tastoNonValido)
                {
                    _tastoScatto = candidalo;
                    // The key name is saved as text. If the write fails, the error is swallowed
                    // and the new key lasts only for this session.
                    try { File.WriteAllText(TastoScattoFile, candidalo.ToString()); } catch { }
                    AggiornaTastoScattoUI();
                }
                _inAttesaCambioTastoScatto = false;
                RipristinaBtnCambiaTastoScatto(); // ripristina UI
                // Marked handled so that the newly chosen key does not also fire the shutter
                // during this same press.
                e.Handled = true;
                return;
            }

            // Frecce sx/dx: sfogliano la galleria in schermata Risultato (prec. / succ.)
            if (PageRisultato.Visibility == Visibility.Visible
                && (BtnGalPrec.Visibility == Visibility.Visible || BtnGalSucc.Visibility == Visibility.Visible))
            {
                // Left and right move back and forward through the gallery, but only while at
                // least one navigation button is visible.
                if (e.Key == Key.Left) { NavigaGalleria(-1); e.Handled = true; return; }
                if (e.Key == Key.Right) { NavigaGalleria(+1); e.Handled = true; return; }
            }

            // Camera PTZ: frecce per pan/tilt, Ctrl+Alt+0/F/H per lo zoom
            if (PageScatto.Visibility == Visibility.Visible
                && _useWinRtCamera
                && _camWinRt.SupportsPanTilt
                && !_session.IsCapturing)
            {
                // Zoom and centre need Ctrl and Alt together. Without both, 0, F and H fall
                // through to the shutter-key check below.
                var mods = Keyboard.Modifiers;
                bool ctrlAlt = mods.HasFlag(ModifierKeys.Control) && mods.HasFlag(ModifierKeys.Alt);

                bool tastoPtz = e.Key is Key.Left or Key.Up or Key.Right or Key.Down
                    || (ctrlAlt && (e.Key is Key.D0 or Key.F or Key.H));

                // Auto-repeat is throttled to one move every 85 ms. A repeat 40 ms after the last
                // accepted one is swallowed. One 90 ms after passes and becomes the new reference
                // point. A first, non-repeat press always passes and does not update the
                // reference.
                if (tastoPtz && e.IsRepeat)
                {
                    // Holding Ctrl+Alt+0 centres the camera once; its repeats are ignored.
                    if (ctrlAlt && e.Key == Key.D0)
                    {
                        e.Handled = true;
                        return;
                    }
                    long nowPtz = Environment.TickCount64;
                    if (nowPtz - _ultimoPtzRepeatMs < 85)
                    {
                        e.Handled = true;
                        return;
                    }
                    _ultimoPtzRepeatMs = nowPtz;
                }

                // In this mode the arrow keys are always consumed, so an arrow bound as the
                // shutter key does not fire while the PTZ camera is active.
                switch (e.Key)
                {
                    case Key.Left:  BtnPtzSinistra_Click(null, null); e.Handled = true; return;
                    case Key.Right: BtnPtzDestra_Click(null, null); e.Handled = true; return;
                    case Key.Up:    BtnPtzSu_Click(null, null); e.Handled = true; return;
                    case Key.Down:  BtnPtzGiu_Click(null, null); e.Handled = true; return;
                    case Key.D0 when ctrlAlt: BtnPtzCentro_Click(null, null); e.Handled = true; return;
                    case Key.F when ctrlAlt:  AvvicinaZoomPtz(null, null); e.Handled = true; return;
                    case Key.H when ctrlAlt:  AllontanaZoomPtz(null, null); e.Handled = true; return;
                }
            }

            // The return value is ignored, and the event is not marked handled, so the key still
            // reaches the focused control.
            if (e.Key == _tastoScatto) EseguiTastoScatto();
        }

        private void AggiornaTastoScattoUI()
        {
            if (TxtTastoScattoCorrente == null) return;
            TxtTastoScattoCorrente.Text = NomeTasto(_tastoScatto);
        }

        /// <summary>
        /// Space and Enter get translated names. Any other key shows its enum name in upper case,
        /// for example Key.F5 becomes "F5".
        /// </summary>
        private string NomeTasto(Key k) => k switch
        {
            Key.Space => Traduci(BG.tf),
            Key.Enter => Traduci(BG.tG),
            _         => k.ToString().ToUpper()
        };

        // -----------------------------------------------------------------
        // Cambio tasto scatto inline
        // -----------------------------------------------------------------
        private void RipristinaBtnCambiaTastoScatto()
        {
            if (BtnCambiaTastoScatto == null) return;
            BtnCambiaTastoScatto.Content = Traduci(BG.ML);
            BtnCambiaTastoScatto.IsEnabled = true;
        }

        /// <summary>
        /// Enters capture mode and disables the button until a key arrives or the timer fires. The
        /// timer stops itself after one tick. If a key was already captured by then, the tick only
        /// clears the flag again and restores the button.
        /// </summary>
        private void BtnCambiaTastoScatto_Click(object s, RoutedEventArgs e)
        {
            _inAttesaCambioTastoScatto = true;
            if (BtnCambiaTastoScatto != null)
            {
                BtnCambiaTastoScatto.Content = Traduci(BG.Mk);
                BtnCambiaTastoScatto.IsEnabled = false;
            }

            // Timeout: annulla dopo 6 secondi
            var t = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(6)
            };
            t.Tick += (_, _) =>
            {
                t.Stop();
                _inAttesaCambioTastoScatto = false;
                RipristinaBtnCambiaTastoScatto();
            };
            t.Start();
        }

        private void BtnResetTastoScatto_Click(object s, RoutedEventArgs e)
        {
            // Returns to the default Space key and removes the saved key file instead of writing
            // the default into it.
            _tastoScatto = Key.Space;
            try { if (File.Exists(TastoScattoFile)) File.Delete(TastoScattoFile); } catch { }
            AggiornaTastoScattoUI();
        }

        // -----------------------------------------------------------------
        // Overlay info
        // -----------------------------------------------------------------
        private void MostraOverlayInfo(string titolo, string body)
        {
            if (TxtInfoTitolo != null) TxtInfoTitolo.Text = titolo;
            if (TxtInfoBody   != null) TxtInfoBody.Text   = body;
            // The OK label is a fixed prefix followed by translated text. Every control is
            // null-checked, so this is safe to call before the overlay exists.
            if (BtnInfoOk     != null) BtnInfoOk.Content  = BG.im + Traduci(BG.sX);
            if (OverlayInfo   != null) OverlayInfo.Visibility = Visibility.Visible;
        }

        private void BtnInfoOk_Click(object s, RoutedEventArgs e)
        {
            // Hides the info overlay; no other state changes.
            if (OverlayInfo != null) OverlayInfo.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Marking the press handled stops clicks on the card from bubbling to the elements behind
        /// it.
        /// </summary>
        private void SchedaInfo_MouseDown(object s, System.Windows.Input.MouseButtonEventArgs e) => e.Handled = true;

        // -----------------------------------------------------------------
        // Pro Mode Visibile (Barra laterale Avanzate)
        // -----------------------------------------------------------------
        private void AzzeraProModeVisibile()
        {
            // Forces the hidden state without writing the settings file, unlike
            // ChkProModeVisibile_Click. Because the flag is false here, the grey colour branches
            // are the only ones taken.
            _proModeVisibile = false;

            if (BtnProMode != null)
                BtnProMode.Visibility = _proModeVisibile ? Visibility.Visible : Visibility.Collapsed;

            if (ChkProModeVisibile != null)
            {
                ChkProModeVisibile.IsChecked = _proModeVisibile;
                ChkProModeVisibile.Foreground = _proModeVisibile
                    ? new SolidColorBrush(Color.FromRgb(0xA7, 0x7B, GracePeriodOre))
                    : new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44));
                ChkProModeVisibile.Background = _proModeVisibile
                    ? new SolidColorBrush(Color.FromRgb(MaxPackNormali, 0x28, 0x1c))
                    : new SolidColorBrush(Color.FromRgb(0x1C, 0x1F, 0x30));
            }
        }

        private void ChkProModeVisibile_Click(object sender, RoutedEventArgs e)
        {
            // A null checkbox counts as unchecked. The choice is saved as one of two flag strings,
            // and a failed write is ignored.
            _proModeVisibile = ChkProModeVisibile?.IsChecked ?? false;
            try { File.WriteAllText(ProModeVisibileFile, _proModeVisibile ? BG.CI : BG.Cw); } catch { }

            if (BtnProMode != null)
                BtnProMode.Visibility = _proModeVisibile ? Visibility.Visible : Visibility.Collapsed;

            // Hiding the pro-mode button also turns pro mode off, so it cannot stay active while
            // its button is hidden.
            if (!_proModeVisibile)
                DisattivaProMode(); // auto-disattiva proMode quando lo nascondi

            if (ChkProModeVisibile != null)
            {
                ChkProModeVisibile.Foreground = _proModeVisibile
                    ? new SolidColorBrush(Color.FromRgb(0xA7, 0x7B, GracePeriodOre))
                    : new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44));
                ChkProModeVisibile.Background = _proModeVisibile
                    ? new SolidColorBrush(Color.FromRgb(MaxPackNormali, 0x28, 0x1c))
                    : new SolidColorBrush(Color.FromRgb(0x1C, 0x1F, 0x30));
            }
        }
        /// <summary>
        /// Loads the gallery, print and name-in-effects checkboxes from AppConfig. Only gallery
        /// visibility is applied here; print visibility is applied by AggiornaVisibilitaStampa.
        /// </summary>
        private void CaricaOpzioniVisibilita()
        {
            bool galleria = AppConfig.MostraTastoGalleria;
            MostraAccessiGalleria(galleria);
            if (ChkGalleriaVisibile != null)
                ChkGalleriaVisibile.IsChecked = galleria;
            if (ChkStampaVisibile != null)
                ChkStampaVisibile.IsChecked = AppConfig.MostraTastoStampa;

            if (ChkNomeNegliEffetti != null)
                ChkNomeNegliEffetti.IsChecked = AppConfig.NomeNegliEffetti;
        }

        private void ChkNomeNegliEffetti_Click(object s, RoutedEventArgs e)
        {
            // Unlike the gallery and print toggles, which only set AppConfig, this one is also
            // logged and saved at once with SalvaConfigSubito.
            AppConfig.NomeNegliEffetti = ChkNomeNegliEffetti.IsChecked == true;
            AppLogger.Info(BG.tJ + (AppConfig.NomeNegliEffetti ? BG.eG : BG.eH));

            this.SalvaConfigSubito();
        }

        private void ChkGalleriaVisibile_Click(object s, RoutedEventArgs e)
        {
            // Updates both the setting and the two gallery entry points at once.
            bool v = ChkGalleriaVisibile?.IsChecked == true;
            AppConfig.MostraTastoGalleria = v;
            MostraAccessiGalleria(v);
        }

        private void AggiornaVisibilitaStampa()
        {
            bool v = AppConfig.MostraTastoStampa;
            // Returns early if BtnPrint is not created yet. The other print controls are used
            // without checks after this point.
            if (BtnPrint == null) return;

            BtnPrint.Visibility = BtnPrintDouble.Visibility = v ? Visibility.Visible : Visibility.Collapsed;
            // La stampa rapida del risultato segue lo stesso interruttore.
            PnlStampaRapida.Visibility = BtnPrint.Visibility;

            // When visible, the rows split the space 2:3 between double print and single print.
            // When hidden, both rows collapse to zero height and the other rows take their space.
            RowBtnPrintDouble.Height = v ? new GridLength(2, GridUnitType.Star) : new GridLength(0);
            RowBtnPrint.Height = v ? new GridLength(3, GridUnitType.Star) : new GridLength(0);
        }

        private void ChkStampaVisibile_Click(object s, RoutedEventArgs e)
        {
            bool v = ChkStampaVisibile?.IsChecked == true;
            AppConfig.MostraTastoStampa = v;
            // The print buttons are relaid only when the right panel is visible; otherwise the
            // setting applies on the next AggiornaVisibilitaStampa() call.
            if (RightPanel.Visibility == Visibility.Visible) AggiornaVisibilitaStampa(); // toggle a caldo
            AppLogger.Info($"{BG.tj}{v}");
        }

        // Mostra/nasconde i 2 punti d'accesso della Galleria.
        private void MostraAccessiGalleria(bool v)
        {
            // Both gallery entry points, on the shooting page and on the result page, always share
            // one visibility.
            var vis = v ? Visibility.Visible : Visibility.Collapsed;
            if (BtnGalleriaScatto != null) BtnGalleriaScatto.Visibility = vis;
            if (BtnGalleria != null) BtnGalleria.Visibility = vis;
        }

        private void BtnProMode_Click(object s, RoutedEventArgs e)
        {
            // Flips pro mode and updates its look. Nothing is written to disk.
            _proModeAttivo = !_proModeAttivo;
            AggiornaAspettoProMode(_proModeAttivo);
        }

        private void DisattivaProMode()
        {
            // Does nothing if pro mode is already off, so AggiornaAspettoProMode runs only on an actual change.
            if (!_proModeAttivo) return;
            _proModeAttivo = false;
            Dispatcher.Invoke(AggiornaAspettoProMode);
        }

        private void AggiornaAspettoProMode(bool v)
        {
            // Without the button there is nothing to style, so the animation is skipped as well.
            if (BtnProMode == null) return;

            // Only ScaleX is animated: to 1.18 when on and back to 1.0 when off, over 200 ms with
            // an ease-out curve.
            var anim = new System.Windows.Media.Animation.DoubleAnimation
            {
                To = v ? 1.18 : 1.0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new System.Windows.Media.Animation.CubicEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                }
            };
            ProModeScale?.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, anim);

            if (TxtProModeBtn != null)
                TxtProModeBtn.Foreground = v
                    ? Brushes.White
                    : new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));

            // On uses a horizontal two-colour gradient (angle 0). Off returns to the flat dark
            // background, the same one used for the unchecked checkbox.
            BtnProMode.Background = v
                ? new System.Windows.Media.LinearGradientBrush(
                    Color.FromRgb(0xAA, 0x66, 0xff),
                    Color.FromRgb(0xA7, 0x7B, GracePeriodOre),
                    0)
                : new SolidColorBrush(Color.FromRgb(0x1C, 0x1F, 0x30));
        }

        private void AggiornaTestiProMode()
        {
            if (TxtProModeBtn != null)
                TxtProModeBtn.Text = BG.tK;

            if (TxtProModeSetupLabel != null)
                TxtProModeSetupLabel.Text = Traduci(BG.tk);
            if (TxtProModeSetupDesc != null)
            {
                // Shows how many extra credits pro mode costs on top of a normal AI effect,
                // floored at 0. For example, costs of 5 and 3 show 2, and costs of 2 and 3 show 0.
                int eff = Math.Max(0, CreditiCostoPro - CreditiCostoEffettoAi);
                TxtProModeSetupDesc.Text = string.Format(Traduci(BG.tL), eff);
            }
        }
    }
}
