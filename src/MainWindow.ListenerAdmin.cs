/*
 * Switches the window between its pages and gates the admin panel behind a PIN. MostraPagina
 * collapses every page and overlay, shows the requested page, and then resyncs the preview, video,
 * strips, inactivity timer and `_adminSbloccato`. Because that flag follows the page, leaving the
 * setup or favourites page locks admin again. EseguiConPinAdmin runs an action at once when
 * unlocked; otherwise it parks the action in `_pinSuccessCallback` and opens the keypad.
 * TxtPin_PasswordChanged checks every keystroke and runs the parked action once the PIN matches.
 * The rest handles the onboarding overlay with a retry timer, crash-report consent, the standby
 * lock file and an awaitable confirm overlay backed by a TaskCompletionSource.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using Photobooth.Services;

namespace Photobooth
{
    public partial class MainWindow
    {
        private void MostraPagina(FrameworkElement pagina)
        {
            // Every page in this set is collapsed first and `pagina` is made visible only near the
            // end, so each call leaves a single one of them showing.
            PageSetup.Visibility = PageSceltaModo.Visibility = PagePromptAI.Visibility = PageScatto.Visibility =
                PageRisultato.Visibility = PageGalleria.Visibility = PageGestionePreferiti.Visibility = Visibility.Collapsed;
            OverlayAdmin.Visibility = OverlayStampaMultipla.Visibility = Visibility.Collapsed;
            if (FlashOverlay is not null) FlashOverlay.Visibility = Visibility.Collapsed;
            if (OverlayCoperturaScatto is not null) OverlayCoperturaScatto.Visibility = Visibility.Collapsed;
            // The QR box and the regenerate button keep their state only when the result page is
            // shown; any other page hides them.
            if (pagina != PageRisultato) QrContainer.Visibility = Visibility.Collapsed;
            PnlAdminActions.Visibility = Visibility.Collapsed;
            if (pagina != PageRisultato && BtnCertificatoRigenera is not null) BtnCertificatoRigenera.Visibility = Visibility.Collapsed;

            // On the capture page the frame overlay appears only with live frame enabled and at
            // most one hole. For example, a 3-hole layout collapses it. On every other page it is
            // visible.
            bool scattoSingolo = _session.Holes.Count <= 1;
            CorniceOverlay.Visibility = pagina == PageScatto
                ? (_cornicLiveAttiva && scattoSingolo ? Visibility.Visible : Visibility.Collapsed)
                : Visibility.Visible;
            if (BdrFps is not null) BdrFps.Visibility = pagina == PageScatto ? Visibility.Visible : Visibility.Collapsed;
            ImpostaAnteprimaAttiva(pagina == PageScatto);
            AggiornaTopBar();

            // Only a video that is already visible is controlled: it plays on the result page and
            // pauses elsewhere, while a hidden video is left untouched.
            bool videoVisibile = MediaVideoTrasformazione is not null && MediaVideoTrasformazione.Visibility == Visibility.Visible;
            if (videoVisibile)
            {
                if (pagina == PageRisultato) MediaVideoTrasformazione.Play();
                else MediaVideoTrasformazione.Pause();
            }

            // Each time setup is shown, the limit boxes are refilled from AppConfig, so any
            // unsaved text typed in them is replaced.
            if (pagina == PageSetup && TxtMaxEffetti is not null) TxtMaxEffetti.Text = AppConfig.MaxEffettiPerFoto.ToString();
            if (pagina == PageSetup && TxtMaxStampe is not null) TxtMaxStampe.Text = AppConfig.MaxStampePerFoto.ToString();
            if (pagina == PageSetup && TxtMaxStampeEvento is not null) TxtMaxStampeEvento.Text = AppConfig.MaxStampePerEvento.ToString();
            if (pagina == PageSetup && TxtMaxVideoFoto is not null) TxtMaxVideoFoto.Text = AppConfig.MaxVideoPerFoto.ToString();
            if (pagina == PageSetup && TxtMaxVideoEvento is not null) TxtMaxVideoEvento.Text = AppConfig.MaxVideoPerEvento.ToString();
            if (pagina == PageSetup) RicaricaScelteSetup();

            pagina.Visibility = Visibility.Visible;

            if (PnlScattiFisiciSony is not null && StripScattiFisiciSony is not null)
            {
                // The Sony strip shows only when it already holds shots and the page is capture or
                // result.
                bool mostraStrip = StripScattiFisiciSony.Children.Count > 0 && (pagina == PageScatto || pagina == PageRisultato);
                PnlScattiFisiciSony.Visibility = mostraStrip ? Visibility.Visible : Visibility.Collapsed;
            }

            // Focus moves to the window so a text box on the previous page no longer keeps
            // keyboard input.
            Keyboard.ClearFocus();
            Focus();
            // The inactivity timer restarts from zero on each non-admin page and stays stopped on
            // setup and favourites.
            _inactivity.Stop();
            bool paginaAdmin = pagina == PageSetup || pagina == PageGestionePreferiti;
            if (!paginaAdmin) _inactivity.Start();
            _adminSbloccato = paginaAdmin;
            // Capture preparation runs after the page is visible and the inactivity timer is set.
            if (pagina == PageScatto)
            {
                PreparaPaginaScatto();
                AggiornaIndicatoriScatto();
            }
            AggiornaVisibilitaSony(_session.UsaSonyComeFonte);
        }

        private void BtnAvvia_Click(object sender, RoutedEventArgs e)
        {
            AvviaSessione(null);
        }

        private void EseguiConPinAdmin(Action azione)
        {
            // When already unlocked the action runs directly; its exceptions are logged, not
            // rethrown.
            if (_adminSbloccato)
            {
                try { azione(); }
                catch (Exception ex) { AppLogger.Silent("Azione admin", ex); }
                return;
            }
            // Otherwise the action waits for a correct PIN, replacing any action parked earlier.
            _pinSuccessCallback = azione;
            if (TxtPin is not null) TxtPin.Password = string.Empty;
            if (PnlAdminActions is not null) PnlAdminActions.Visibility = Visibility.Collapsed;
            AggiornaBannerPin();
            MostraTastierinoPin(true);
            if (OverlayAdmin is not null) OverlayAdmin.Visibility = Visibility.Visible;
            OverlayAdmin?.Focus();
        }

        private void BtnAdmin_Click(object sender, RoutedEventArgs e)
        {
            // With no PIN set, or after unlocking, the action menu opens without the keypad. In
            // idle it offers "back to capture"; elsewhere it offers standby.
            if (string.IsNullOrEmpty(_pinAdmin) || _adminSbloccato)
            {
                TxtPin.Password = string.Empty;
                MostraTastierinoPin(false);
                bool inIdle = PageIdle.Visibility == Visibility.Visible;
                if (BtnAdminTornaScatto is not null) BtnAdminTornaScatto.Visibility = inIdle ? Visibility.Visible : Visibility.Collapsed;
                if (BtnAdminStandby is not null) BtnAdminStandby.Visibility = inIdle ? Visibility.Collapsed : Visibility.Visible;
                AggiornaBannerPin();
                PnlAdminActions.Visibility = Visibility.Visible;
                OverlayAdmin.Visibility = Visibility.Visible;
                return;
            }
            // No callback is parked here, so a correct PIN typed now just reveals the action menu.
            TxtPin.Password = string.Empty;
            PnlAdminActions.Visibility = Visibility.Collapsed;
            MostraTastierinoPin(true);
            OverlayAdmin.Visibility = Visibility.Visible;
            OverlayAdmin.Focus();
        }

        private void MostraOnboardingAdmin()
        {
            try
            {
                // Once the marker file exists ("don't show again" was ticked), onboarding never
                // appears.
                if (File.Exists(OnboardingAdminFile)) return;

                // Se l'overlay di attivazione e' ancora aperto, riprova piu' tardi.
                if (OverlayAttivazione is not null && OverlayAttivazione.Visibility == Visibility.Visible)
                {
                    // While the activation overlay is open, showing is retried every 5 s. This
                    // check schedules at most 61 retries (counter 0 through 60), about five
                    // minutes.
                    if (_onboardingRetryCount > 60) return;
                    _onboardingRetryCount++;
                    // The timer is built once and reused, so the Tick handler is attached only
                    // once.
                    if (_onboardingRetryTimer is null)
                    {
                        _onboardingRetryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                        _onboardingRetryTimer.Tick += OnboardingRetryTimer_Tick;
                    }
                    _onboardingRetryTimer.Start();
                    return;
                }
                // Reaching this point means onboarding will show now, so any pending retry is
                // stopped.
                _onboardingRetryTimer?.Stop();

                if (TxtOnboardingTitolo is not null) TxtOnboardingTitolo.Text = Traduci("Benvenuto nel pannello di gestione");
                if (TxtOnboardingMsg is not null) TxtOnboardingMsg.Text = Traduci("Da qui puoi configurare l'evento, le stampe e la modalita' di funzionamento.");
                if (BtnOnboardingHoCapito is not null) BtnOnboardingHoCapito.Content = Traduci("Ho capito");
                if (ChkOnboardingDontShow is not null)
                {
                    ChkOnboardingDontShow.Content = Traduci("Non mostrare piu'");
                    ChkOnboardingDontShow.IsChecked = false;
                }
                if (OverlayOnboardingAdmin is not null) OverlayOnboardingAdmin.Visibility = Visibility.Visible;
            }
            catch (Exception ex) { AppLogger.Silent("Onboarding admin", ex); }
        }

        private void BtnGuidaAdmin_Click(object sender, RoutedEventArgs e)
        {
            MostraGuida();
        }

        private void BtnOnboardingHoCapito_Click(object sender, RoutedEventArgs e)
        {
            if (OverlayOnboardingAdmin is not null) OverlayOnboardingAdmin.Visibility = Visibility.Collapsed;
            if (ChkOnboardingDontShow is not null && ChkOnboardingDontShow.IsChecked == true)
            {
                try { File.WriteAllText(OnboardingAdminFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")); }
                catch (Exception ex) { AppLogger.Silent("Salvataggio onboarding admin", ex); }
            }
        }

        private void AggiornaBannerPin()
        {
            if (BorderPinBanner is null) return;
            // The banner warns only when no PIN is set.
            if (!string.IsNullOrEmpty(_pinAdmin))
            {
                BorderPinBanner.Visibility = Visibility.Collapsed;
                return;
            }
            if (TxtPinBannerTitolo is not null) TxtPinBannerTitolo.Text = SenzaIconaConverter.Togli(Traduci("PIN admin non impostato"));
            if (TxtPinBannerMsg is not null) TxtPinBannerMsg.Text = Traduci("Chiunque puo' accedere al pannello di gestione. Imposta un PIN per proteggerlo.");
            if (BtnPinBannerImposta is not null) BtnPinBannerImposta.Content = Traduci("Imposta PIN");
            BorderPinBanner.Visibility = Visibility.Visible;
        }

        private void BtnPinBannerImposta_Click(object sender, RoutedEventArgs e)
        {
            OverlayAdmin.Visibility = Visibility.Collapsed;
            if (BorderPinBanner is not null) BorderPinBanner.Visibility = Visibility.Collapsed;
            // MostraPagina is skipped if setup is already open, because it would refill the limit
            // boxes and discard edits.
            if (PageSetup is not null && PageSetup.Visibility != Visibility.Visible) MostraPagina(PageSetup);
            ScorriAImpostazionePin();
        }

        private void TxtPin_PasswordChanged(object sender, RoutedEventArgs e)
        {
            AggiornaPuntiniPin();
            // In new-PIN mode the fourth character saves the PIN; no comparison is made.
            if (_pinNuovoModo)
            {
                if (TxtPin.Password.Length == 4) SalvaNuovoPin(TxtPin.Password);
                return;
            }
            // With no PIN configured, the keypad checks nothing.
            if (string.IsNullOrEmpty(_pinAdmin)) return;
            if (TxtPin.Password != _pinAdmin)
            {
                // A mismatch counts as wrong only once the length reaches the PIN's. With PIN
                // "1234", typing "12" is ignored, but "1244" triggers GestisciPinErrato.
                if (TxtPin.Password.Length >= _pinAdmin.Length) GestisciPinErrato();
                return;
            }

            _pinErrati = 0;
            AggiornaBannerPin();
            SbloccaAdmin();
            if (_pinSuccessCallback is not null)
            {
                // The callback is cleared before it runs, so it runs only once, even if the action
                // asks for the PIN again.
                var azione = _pinSuccessCallback;
                _pinSuccessCallback = null;
                if (OverlayAdmin is not null) OverlayAdmin.Visibility = Visibility.Collapsed;
                TxtPin.Password = string.Empty;
                try { azione(); }
                catch (Exception ex) { AppLogger.Silent("Azione admin", ex); }
                return;
            }
            // Without a parked action, a correct PIN opens the admin menu in place of the keypad.
            bool inIdle = PageIdle.Visibility == Visibility.Visible;
            if (BtnAdminTornaScatto is not null) BtnAdminTornaScatto.Visibility = inIdle ? Visibility.Visible : Visibility.Collapsed;
            if (BtnAdminStandby is not null) BtnAdminStandby.Visibility = inIdle ? Visibility.Collapsed : Visibility.Visible;
            MostraTastierinoPin(false);
            PnlAdminActions.Visibility = Visibility.Visible;
        }

        private void BtnAdminAnnulla_Click(object sender, RoutedEventArgs e)
        {
            OverlayAdmin.Visibility = Visibility.Collapsed;
            TxtPin.Password = string.Empty;
            PnlAdminActions.Visibility = Visibility.Collapsed;
            // Cancelling drops the parked action, so a later correct PIN won't run it.
            _pinSuccessCallback = null;
        }

        private void BtnSbloccaStandby_Click(object sender, RoutedEventArgs e)
        {
            // Unlocks standby by clearing the flag and the marker file, then leaves idle; the
            // settings are reloaded if setup was visible.
            _standbyBloccato = false;
            RimuoviBloccoStandby();
            OverlayAdmin.Visibility = Visibility.Collapsed;
            TxtPin.Password = string.Empty;
            PnlAdminActions.Visibility = Visibility.Collapsed;
            EsciDaIdle();
            if (PageSetup.Visibility == Visibility.Visible) RicaricaImpostazioni();
        }

        private void RimuoviBloccoStandby()
        {
            try
            {
                if (File.Exists(StandbyBloccatoFile)) File.Delete(StandbyBloccatoFile);
            }
            catch (Exception ex) { AppLogger.Silent("Rimozione blocco standby", ex); }
            // `_bloccoRiapre` is cleared even when deleting the file failed.
            _bloccoRiapre = null;
        }

        private void BtnAdminImpostazioni_Click(object sender, RoutedEventArgs e)
        {
            // Coming from idle, the standby lock is dropped as well, so setup isn't locked behind
            // it.
            if (PageIdle.Visibility == Visibility.Visible)
            {
                EsciDaIdle();
                if (_standbyBloccato)
                {
                    _standbyBloccato = false;
                    RimuoviBloccoStandby();
                }
            }
            // Stops any AI job and capture, disposes each pose mat before clearing the list, and
            // stops whichever camera source is active before showing setup.
            _aiCts?.Cancel();
            _session.IsCapturing = false;
            _aiInCorso = false;
            _pathGalleriaSorgente = null;
            foreach (var mat in _session.PoseMats) mat.Dispose();
            _session.PoseMats.Clear();
            if (_session.UsaSonyComeFonte) FermaLiveSony();
            if (_session.UsaCanonComeFonte) FermaLiveViewCanon();
            FermaCamera();
            MostraPagina(PageSetup);
            MostraOnboardingAdmin();
            // A crash question deferred while in standby is asked now.
            if (_consensoCrashRinviato) ChiediConsensoCrash();
        }

        private void BtnAdminEsci_Click(object sender, RoutedEventArgs e)
        {
            RimuoviBloccoStandby();
            FermaCamera();
            ProgrammaRiapertura(null);
            Close();
        }

        private void ChiediConsensoCrash()
        {
            try
            {
                // Nothing to ask when no crash report is pending.
                if (!CrashReporter.HaCrashPendente()) return;

                // In standby si rimanda la domanda al prossimo accesso admin.
                if (PageIdle.Visibility == Visibility.Visible)
                {
                    _consensoCrashRinviato = true;
                    return;
                }
                _consensoCrashRinviato = false;
                string titolo = Traduci("Segnalazione errore");
                string msg = Traduci("L'ultima sessione si e' chiusa per un errore. Vuoi inviare la segnalazione?");
                if (MessageBox.Show(this, msg, titolo, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                {
                    // The report is sent on a background task without being awaited; declining
                    // calls ConsumaCrashPendente instead.
                    Task.Run(() => CrashReporter.InviaCrashPendenteAsync());
                    AppLogger.Info("Segnalazione crash: consenso dato.");
                }
                else
                {
                    CrashReporter.ConsumaCrashPendente();
                    AppLogger.Info("Segnalazione crash: consenso negato.");
                }
            }
            catch (Exception ex) { AppLogger.Silent("Consenso segnalazione crash", ex); }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the shell open the link in the default handler; Handled stops
            // the control from navigating itself.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        private Task<bool> ChiediConfermaAsync(string titolo, string messaggio, string testoSi, string testoNo)
        {
            // A confirmation still pending is resolved as false before being replaced, so its
            // awaiting caller doesn't hang.
            _confermaTcs?.TrySetResult(false);
            TxtConfermaTitolo.Text = titolo;
            TxtConfermaMsg.Text = messaggio;
            BtnConfermaSi.Content = testoSi;
            BtnConfermaNo.Content = testoNo;
            _confermaTcs = new TaskCompletionSource<bool>();
            OverlayConferma.Visibility = Visibility.Visible;
            return _confermaTcs.Task;
        }

        private void ChiudiConferma(bool esito)
        {
            OverlayConferma.Visibility = Visibility.Collapsed;
            // The field is swapped to null before completion, so a second click or a stray call
            // finds nothing and returns.
            var tcs = _confermaTcs;
            _confermaTcs = null;
            if (tcs is null) return;
            tcs.TrySetResult(esito);
        }

        private void BtnConfermaSi_Click(object sender, RoutedEventArgs e)
        {
            ChiudiConferma(true);
        }

        private void BtnConfermaNo_Click(object sender, RoutedEventArgs e)
        {
            ChiudiConferma(false);
        }

        private void AttivaStandbyBloccato()
        {
            _standbyBloccato = true;
            ScriviBloccoStandby();
            OverlayAdmin.Visibility = Visibility.Collapsed;
            TxtPin.Password = string.Empty;
            PnlAdminActions.Visibility = Visibility.Collapsed;
            _idleTimer?.Stop();
            // MostraStandby is queued at Background priority, so it runs after the current handler
            // and pending higher-priority work.
            Dispatcher.BeginInvoke(new Action(MostraStandby), DispatcherPriority.Background);
        }
    }
}
