using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Photobooth.Services;

namespace Photobooth
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Maps an activation error code to a translated message by testing it against fixed values
        /// in a set order. Several codes share one message: three codes share the first message and
        /// two share the second. A null or empty code gets its own message, and any code that
        /// matches nothing falls through to a generic template.
        /// </summary>
        private string TraduciErroreAttivazione(string errore)
        {
            if (string.IsNullOrEmpty(errore))
            {
                return Traduci(apa.bgt.ki());
            }
            if (errore == apa.bgt.kd() || errore == apa.bgt.kE() || errore == apa.bgt.ke())
            {
                return Traduci(apa.bgt.kJ());
            }
            if (errore == apa.bgt.kf() || errore == apa.bgt.kG())
            {
                return Traduci(apa.bgt.kj());
            }
            if (errore == apa.bgt.kF())
            {
                return Traduci(apa.bgt.kK());
            }
            if (errore == apa.bgt.kg())
            {
                return Traduci(apa.bgt.kk());
            }
            if (errore == apa.bgt.kH())
            {
                return Traduci(apa.bgt.kL());
            }
            if (errore == apa.bgt.Km())
            {
                return Traduci(apa.bgt.Kq());
            }
            if (errore == apa.bgt.kh())
            {
                return Traduci(apa.bgt.kl());
            }
            if (errore == apa.bgt.kI())
            {
                return Traduci(apa.bgt.kM());
            }
            // Unmatched codes are inserted into the translated template with string.Format, so the
            // raw code still reaches the user. string.Format throws FormatException if the
            // translated template refers to any index other than {0}.
            return string.Format(Traduci(apa.bgt.km()), errore);
        }

        /// <summary>
        /// Opens the activation overlay in code-entry mode with no origin overlay, so Back from the
        /// code panel returns to the choice panel instead of reopening another overlay.
        /// </summary>
        private void MostraAttivazioneCodiceInviato()
        {
            OverlayAttivazione.Visibility = Visibility.Visible;
            ImpostaModalitaCodice(true, null);
            if (TxtAttivazioneErrore == null) return;
            // The confirmation names the address when _emailCodiceMandato is known; otherwise a
            // generic text is shown. The green colour matches the success colour used by
            // MostraEsitoRecupero.
            TxtAttivazioneErrore.Text = string.IsNullOrEmpty(_emailCodiceMandato) ? Traduci(apa.bgt.kn()) : string.Format(Traduci(apa.bgt.kN()), _emailCodiceMandato);
            TxtAttivazioneErrore.Foreground = new SolidColorBrush(Color.FromRgb(0, 210, 160));
            TxtAttivazioneErrore.Visibility = Visibility.Visible;
        }

        private void AvviaAggiornamentoLicenza()
        {
            // Dispatcher.Invoke runs the badge refresh on the UI thread and waits for it, so the
            // badge is updated before the background check starts. The Task.Run task is not
            // awaited, so its exceptions are not observed here.
            Dispatcher.Invoke(new Action(AggiornaBadgeScadenza));
            Task.Run(new Func<Task>(ControllaLicenzaBackgroundAsync));
        }

        private void BtnSessioneRiprova_Click(object sender, RoutedEventArgs e)
        {
            // Retry calls TrasferisciSessioneAsync with a fixed argument instead of a typed code.
            // The returned task is discarded.
            _ = TrasferisciSessioneAsync(apa.bgt.J(), false);
        }

        private void BtnConfermaTransfer_Click(object sender, RoutedEventArgs e)
        {
            // Only ASCII digits are kept, so "123 456" or "12-34-56" both become "123456". After
            // filtering there must be exactly 6 digits: "12345" and "1234567" are rejected with
            // feedback and nothing is sent.
            string codice = new string(TxtConfermaTransfer.Text.Where(char.IsAsciiDigit).ToArray());
            if (codice.Length != 6)
            {
                TxtSessioneChiaveFeedback.Text = Traduci(apa.bgt.kO());
                return;
            }
            // The on-screen keyboard is closed before the transfer starts.
            ChiudiTastiera();
            _ = TrasferisciSessioneAsync(codice, false);
        }

        private void TxtConfermaTransfer_TextChanged(object sender, TextChangedEventArgs e)
        {
            TxtConfermaTransferPlaceholder.Visibility = TxtConfermaTransfer.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void TxtConfermaTransfer_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter acts as the confirm button only while that button is enabled. Setting Handled
            // stops the key from routing further.
            if (e.Key != Key.Return || !BtnConfermaTransfer.IsEnabled) return;
            e.Handled = true;
            BtnConfermaTransfer_Click(BtnConfermaTransfer, e);
        }

        private void BtnSessioneNuovaLicenza_Click(object sender, RoutedEventArgs e)
        {
            OverlaySessioneAttiva.Visibility = Visibility.Collapsed;
            // The shop opens in new-licence mode, so ApriShop passes neither the stored key nor
            // the customer email to the shop window.
            ApriShop(true, null);
        }

        private void BtnSessioneEsci_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void ToastSupporto_Click(object sender, MouseButtonEventArgs e)
        {
            ToastSupporto.Visibility = Visibility.Collapsed;
            // Closes the toast first, then reuses the support button handler with a fresh
            // RoutedEventArgs.
            BtnAssistenza_Click(sender, new RoutedEventArgs());
        }

        /// <summary>
        /// The flag makes repeated calls do nothing while a retry loop is already running. The
        /// first call marks the licence as not verified online and starts
        /// RitentaVerificaOfflineAsync with a new token.
        /// </summary>
        private void AvviaRetryVerificaOffline()
        {
            if (_retryVerificaOfflineAttivo)
            {
                return;
            }
            _retryVerificaOfflineAttivo = true;
            _licenzaVerificataOnline = false;
            // The previous source is cancelled before it is replaced, so any loop still holding
            // the old token sees cancellation.
            _retryVerificaOfflineCts.Cancel();
            _retryVerificaOfflineCts = new CancellationTokenSource();
            CancellationToken token = _retryVerificaOfflineCts.Token;
            Task.Run(() => RitentaVerificaOfflineAsync(token), token);
        }

        private void AggiornaStatoServer(bool serverIrraggiungibile)
        {
            // Marshals the status change to the UI thread. Invoke blocks the calling background
            // thread until the update has run.
            Dispatcher.Invoke(() => ImpostaServerIrraggiungibile(serverIrraggiungibile));
        }

        private void AvviaHeartbeat()
        {
            // Interlocked.Exchange swaps in the new source atomically, so two concurrent calls
            // each cancel only the source they replaced. The empty catch covers Cancel throwing,
            // for example on a source already disposed or a registered callback that fails.
            CancellationTokenSource nuovo = new CancellationTokenSource();
            CancellationTokenSource vecchio = Interlocked.Exchange(ref _heartbeatCts, nuovo);
            try
            {
                vecchio?.Cancel();
            }
            catch
            {
            }
            CancellationToken token = nuovo.Token;
            // The consecutive-failure counter and the server status are reset before the new loop
            // starts, so the loop begins from a "reachable" state.
            _heartbeatFallitiConsecutivi = 0;
            AggiornaStatoServer(false);
            Task.Run(() => CicloHeartbeatLicenzaAsync(token), token);
        }

        private void BtnCreditiRicarica_Click(object sender, RoutedEventArgs e)
        {
            OverlayCreditiEsauriti.Visibility = Visibility.Collapsed;
            // With no admin PIN set, the shop opens directly; otherwise opening it goes through
            // EseguiConPinAdmin.
            if (string.IsNullOrEmpty(_pinAdmin))
            {
                ApriShop();
            }
            else
            {
                EseguiConPinAdmin(() => ApriShop());
            }
        }

        private void BtnCreditiContinuaSenzaAi_Click(object sender, RoutedEventArgs e)
        {
            // The flag turns AI off for the rest of the session. The Dispatcher.Invoke that
            // follows runs synchronously, because this handler is already on the UI thread.
            _aiDisabilitatoSessione = true;
            OverlayCreditiEsauriti.Visibility = Visibility.Collapsed;
            Dispatcher.Invoke(new Action(AggiornaDisponibilitaAi));
        }

        private void MostraAvvisoLicenza()
        {
            MostraOverlayErrore(Traduci(apa.bgt.ko()), null);
        }

        /// <summary>
        /// Returns the key saved in PendingKeyFile when it has non-blank content; otherwise derives
        /// one from CalcolaMachineID() plus a fixed suffix and saves it, so the same machine keeps offering the
        /// same pending key across restarts.
        /// </summary>
        private string OttieniPendingKey()
        {
            try
            {
                if (File.Exists(PendingKeyFile))
                {
                    string salvata = File.ReadAllText(PendingKeyFile).Trim();
                    if (!string.IsNullOrEmpty(salvata))
                    {
                        return salvata;
                    }
                }
                // The hash is taken over the machine ID plus a fixed suffix, so the same machine
                // always yields the same 16 bytes.
                byte[] bytes = MD5.HashData(Encoding.UTF8.GetBytes(CalcolaMachineID() + apa.bgt.kP()));
                string parte1 = new string(bytes[..4].Select((byte b) => "ABCDEFGHJKLMNPQRSTUVWXYZ"[b % 24]).ToArray());
                string parte2 = new string(bytes[4..8].Select((byte b) => "ABCDEFGHJKLMNPQRSTUVWXYZ"[b % 24]).ToArray());
                // The last 8 bytes map to seven digits (0, 1 and 8 are excluded) using byte % 7;
                // for example, byte 200 gives 200 % 7 = 4, which is '6'. The result is three
                // groups of 4 letters, 4 letters and 8 digits.
                string parte3 = new string(bytes[8..].Select((byte b) => "2345679"[b % 7]).ToArray());
                string chiave = $"{apa.bgt.kp()}{parte1}{apa.bgt.fi()}{parte2}{apa.bgt.fi()}{parte3}";
                // The key is saved so that later calls return it from the file. The Trim on read
                // means trailing whitespace or newlines in the file do not matter.
                File.WriteAllText(PendingKeyFile, chiave);
                return chiave;
            }
            catch (Exception ex)
            {
                // Any file or hashing failure is logged and a fallback value is returned. Nothing
                // is written in that case, so the next call tries again.
                AppLogger.Warn(apa.bgt.kQ() + ex.Message);
                return apa.bgt.J();
            }
        }

        private string CostruisciQueryShop(string extraParams = null)
        {
            // The stored licence key takes precedence. Only without one is the pending key used,
            // and that lookup may create PendingKeyFile.
            string chiave = string.IsNullOrEmpty(_chiaveLicenza) ? OttieniPendingKey() : _chiaveLicenza;
            // Language and key are escaped with Uri.EscapeDataString; for example, "pt BR" becomes
            // "pt%20BR".
            string query = apa.bgt.kq() + Uri.EscapeDataString(_lingua) + (string.IsNullOrEmpty(chiave) ? apa.bgt.J() : (apa.bgt.kR() + Uri.EscapeDataString(chiave)));
            if (!string.IsNullOrEmpty(extraParams))
            {
                // extraParams is appended as given, without escaping, so callers must pass
                // already-encoded name=value text.
                query = query + apa.bgt.kr() + extraParams;
            }
            return query;
        }

        private void AvviaPollingAcquisto(int creditiBaseline, string scadenzaBaseline, string pendingKey)
        {
            // Cancelling the previous source before replacing it leaves only the newest polling
            // loop with a live token. The same token is passed both to Task.Run and to the method
            // itself.
            _pollingAcquistoCts.Cancel();
            _pollingAcquistoCts = new CancellationTokenSource();
            CancellationToken token = _pollingAcquistoCts.Token;
            Task.Run(() => VerificaPagamentoInBackgroundAsync(creditiBaseline, scadenzaBaseline, pendingKey, token), token);
        }

        private void ApplicaAcquisto(int crediti, string scadenza, string chiave)
        {
            // A received key is stored in three places: the field, the DPAPI-protected file and
            // AppConfig. The pending key file is then deleted, because the machine now has a real
            // key. A failed delete is swallowed so that it cannot block applying the purchase.
            if (!string.IsNullOrEmpty(chiave))
            {
                _chiaveLicenza = chiave;
                ScriviFileDpapi(chiave, ChiaveLicenzaFile);
                AppConfig.LicenzaKey = chiave;
                try
                {
                    if (File.Exists(PendingKeyFile))
                    {
                        File.Delete(PendingKeyFile);
                    }
                }
                catch
                {
                }
                if (OverlayAttivazione.Visibility == Visibility.Visible)
                {
                    OverlayAttivazione.Visibility = Visibility.Collapsed;
                }
            }
            // Trial mode ends in two cases. The first is when a key arrives while in trial. The
            // second is when no key arrives but a non-empty expiry differs from the current one: a
            // trial with expiry A that receives expiry B is ended, while receiving A again keeps
            // the trial.
            bool chiaveSuTrial = !string.IsNullOrEmpty(chiave) && _isTrial;
            bool scadenzaCambiata = _isTrial && string.IsNullOrEmpty(chiave) && !string.IsNullOrEmpty(scadenza) && scadenza != _licenzaScadenza;
            if (chiaveSuTrial | scadenzaCambiata)
            {
                _isTrial = false;
                AppConfig.IsTrial = false;
                _trialAiRemaining = 0;
                try
                {
                    if (File.Exists(TrialFile))
                    {
                        File.Delete(TrialFile);
                    }
                }
                catch
                {
                }
                OverlayTrialScaduto.Visibility = Visibility.Collapsed;
            }
            if (OverlayScaduta.Visibility == Visibility.Visible)
            {
                OverlayScaduta.Visibility = Visibility.Collapsed;
            }
            if (OverlaySessioneAttiva.Visibility == Visibility.Visible)
            {
                OverlaySessioneAttiva.Visibility = Visibility.Collapsed;
            }
            // Credits and expiry replace the current values; they are not added to them. The UI
            // refreshes run after the assignment so they show the new state.
            _creditiTotali = crediti;
            _licenzaScadenza = scadenza;
            AggiornaCreditiUi();
            AggiornaBadgeScadenza();
            MostraToastAcquisto(crediti, scadenza);
            // The delayed refresh is fire-and-forget and is not awaited.
            Task.Run(new Func<Task>(DelayedRefreshAsync));
        }

        private void ApriShop(bool nuovaLicenza = false, string parametri = null)
        {
            // A pending key is sent only while no licence key is stored; the close check receives the
            // same value so the purchase can be matched to it.
            string pendingKey = string.IsNullOrEmpty(_chiaveLicenza) ? OttieniPendingKey() : null;
            int creditiPreShop = 0;
            string scadenzaPreShop = null;
            string flagNuova = (nuovaLicenza ? apa.bgt.kS() : null);
            // How the extras combine: with both values null the result is null; with one present
            // that one is used; with both the flag comes first, then the separator, then
            // parametri.
            string extra = (string.IsNullOrEmpty(parametri) ? flagNuova : (string.IsNullOrEmpty(flagNuova) ? parametri : (flagNuova + apa.bgt.kr() + parametri)));
            string query = CostruisciQueryShop(extra);
            // In new-licence mode the window receives no stored key or customer email, so the
            // purchase is not attached to the current licence.
            string chiave = (nuovaLicenza ? apa.bgt.J() : _chiaveLicenza);
            string email;
            if (!nuovaLicenza)
            {
                email = _clienteEmail ?? apa.bgt.J();
            }
            else
            {
                email = apa.bgt.J();
            }
            // Negative credit totals are passed as 0; for example, −1 is shown as 0 and also
            // becomes the baseline below.
            ShopWindow window = new ShopWindow(query, chiave, pendingKey, email, apa.bgt.ks(), (_creditiTotali < 0) ? 0 : _creditiTotali, _licenzaScadenza, OnPostPaymentExternalCloseCallback)
            {
                Owner = this
            };
            // The baseline is captured before Show so the close check can compare the values after the
            // shop closes with the values before it opened.
            creditiPreShop = ((_creditiTotali < 0) ? 0 : _creditiTotali);
            scadenzaPreShop = _licenzaScadenza ?? apa.bgt.J();
            // Resetting the confirmation flag before Show keeps a previous purchase from counting
            // as confirmed for this shop session.
            _acquistoConfermatoCorrente = false;
            // The close check gets the captured baseline and pending key. Its task is discarded,
            // so its exceptions are not observed by this handler.
            window.Closed += (s, e) => _ = VerificaAllaChiusuraPagamentoAsync(creditiPreShop, scadenzaPreShop, pendingKey);
            window.Show();
        }

        private void BtnScadutaAcquista_Click(object sender, RoutedEventArgs e)
        {
            ApriShop();
        }

        private void BtnScadutaEsci_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void BtnHoUnCodice_Click(object sender, RoutedEventArgs e)
        {
            // Finds which of the three overlays holds the clicked button. First throws
            // InvalidOperationException if none of them does, so this handler works only for
            // buttons inside those overlays.
            FrameworkElement overlay = new FrameworkElement[3] { OverlaySessioneAttiva, OverlayTrialScaduto, OverlayScaduta }
                .First(o => o.IsAncestorOf((DependencyObject)sender));
            overlay.Visibility = Visibility.Collapsed;
            OverlayAttivazione.Visibility = Visibility.Visible;
            TxtCodiceAttivazione.Text = apa.bgt.J();
            if (TxtAttivazioneErrore != null)
            {
                TxtAttivazioneErrore.Visibility = Visibility.Collapsed;
            }
            // The origin overlay is recorded, so Back from the code panel returns to it.
            ImpostaModalitaCodice(true, overlay);
        }

        private void MostraErroreAttivazione(string messaggio, string colore)
        {
            OverlayAttivazione.Visibility = Visibility.Visible;
            // The code field is prefilled with the stored key, so the user can correct it and
            // retry.
            TxtCodiceAttivazione.Text = _chiaveLicenza ?? apa.bgt.J();
            ImpostaModalitaCodice(true);
            TxtAttivazioneErrore.Text = messaggio;
            // colore must be a colour string that ColorConverter accepts, such as "#FF6666"; any
            // other text throws FormatException.
            TxtAttivazioneErrore.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colore));
            TxtAttivazioneErrore.Visibility = Visibility.Visible;
        }

        private void ImpostaModalitaCodice(bool attiva, FrameworkElement provenienza = null)
        {
            // _attivazioneDa is kept only when entering code mode and is cleared on exit, so
            // BtnCodiceIndietro_Click knows where to return.
            _attivazioneDa = (attiva ? provenienza : null);
            PnlScelte.Visibility = (attiva ? Visibility.Collapsed : Visibility.Visible);
            BrdAttivazioneProva.Visibility = BrdAttivazioneEmailCodice.Visibility = Visibility.Collapsed;
            PnlRecuperaEmail.Visibility = Visibility.Collapsed;
            TxtRecuperaEsito.Visibility = Visibility.Collapsed;
            Visibility visibilitaCodice = (attiva ? Visibility.Visible : Visibility.Collapsed);
            if (TxtAttivazioneErrore.Parent is Panel panel)
            {
                if (attiva && panel != PanelInserisciLicenza)
                {
                    // The original panel and index of the error text are recorded only once, so
                    // later activations cannot overwrite them with the code panel's position.
                    if (!_erroreAttivazionePosto.HasValue)
                    {
                        _erroreAttivazionePosto = (panel, panel.Children.IndexOf(TxtAttivazioneErrore));
                    }
                    panel.Children.Remove(TxtAttivazioneErrore);
                    // Insertion at BrdCodiceGdpr's index + 2 needs at least one element after
                    // BrdCodiceGdpr; for example, with BrdCodiceGdpr at index 3 in a 5-child
                    // panel, the text goes to index 5, the end of the panel.
                    PanelInserisciLicenza.Children.Insert(PanelInserisciLicenza.Children.IndexOf(BrdCodiceGdpr) + 2, TxtAttivazioneErrore);
                }
                else if (!attiva && panel == PanelInserisciLicenza && _erroreAttivazionePosto.HasValue)
                {
                    var (panelOriginale, indice) = _erroreAttivazionePosto.Value;
                    if (panelOriginale != null)
                    {
                        panel.Children.Remove(TxtAttivazioneErrore);
                        // Math.Min clamps the index if the original panel shrank; for example, a
                        // saved index of 7 with 5 children inserts the text at 5. The saved spot
                        // is kept after restoring and reused for later moves.
                        panelOriginale.Children.Insert(Math.Min(indice, panelOriginale.Children.Count), TxtAttivazioneErrore);
                    }
                }
            }
            if (attiva)
            {
                // GDPR consent from the trial panel is copied into the code panel, with a null
                // state treated as unchecked, so the user does not have to tick it again.
                ChkCodiceGdpr.IsChecked = ChkTrialGdpr.IsChecked.GetValueOrDefault();
            }
            AggiornaGdprCodice();
            BrdAttivazioneCodice.Visibility = visibilitaCodice;
            TxtCodicePlaceholder.Visibility = (TxtCodiceAttivazione.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed);
        }

        private void BtnIndietro_Click(object sender, RoutedEventArgs e)
        {
            // Routes Back according to which sub-panel of the activation overlay is visible;
            // any other sender goes back to the choice panel.
            bool inAttivazione = OverlayAttivazione.IsAncestorOf((DependencyObject)sender);
            if (inAttivazione && BrdAttivazioneCodice.Visibility == Visibility.Visible)
            {
                BtnCodiceIndietro_Click(sender, e);
            }
            else if (inAttivazione && BrdAttivazioneProva.Visibility == Visibility.Visible)
            {
                BtnProvaIndietro_Click(sender, e);
            }
            else if (inAttivazione && BrdAttivazioneEmailCodice.Visibility == Visibility.Visible)
            {
                BtnModificaEmailCodice_Click(sender, e);
            }
            else
            {
                BtnTornaIndietroAttivazione_Click(sender, e);
            }
        }

        private void BtnProva_Click(object sender, RoutedEventArgs e)
        {
            TxtAttivazioneErrore.Visibility = Visibility.Collapsed;
            PnlScelte.Visibility = Visibility.Collapsed;
            BrdAttivazioneProva.Visibility = Visibility.Visible;
        }

        private void BtnProvaIndietro_Click(object sender, RoutedEventArgs e)
        {
            TxtAttivazioneErrore.Visibility = Visibility.Collapsed;
            BrdAttivazioneProva.Visibility = Visibility.Collapsed;
            PnlScelte.Visibility = Visibility.Visible;
        }

        private void BtnCodiceIndietro_Click(object sender, RoutedEventArgs e)
        {
            // When code entry was opened from another overlay, Back hides the activation overlay
            // and shows that overlay again. Otherwise it returns to the choice panel inside the
            // activation overlay.
            if (_attivazioneDa != null)
            {
                FrameworkElement attivazioneDa = _attivazioneDa;
                OverlayAttivazione.Visibility = Visibility.Collapsed;
                attivazioneDa.Visibility = Visibility.Visible;
            }
            else
            {
                ImpostaModalitaCodice(false);
                TxtAttivazioneErrore.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnAttivazioneEsci_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void BtnAttivazioneAcquista_Click(object sender, RoutedEventArgs e)
        {
            ApriShop();
        }

        private void TxtTrialMarketing_Click(object sender, MouseButtonEventArgs e)
        {
            ChkTrialMarketing.IsChecked = !ChkTrialMarketing.IsChecked.GetValueOrDefault();
        }

        private void TxtTrialGdpr_Click(object sender, MouseButtonEventArgs e)
        {
            if (ChkTrialGdpr != null)
            {
                ChkTrialGdpr.IsChecked = !ChkTrialGdpr.IsChecked.GetValueOrDefault();
            }
        }

        private void TxtCodiceGdpr_Click(object sender, MouseButtonEventArgs e)
        {
            ChkCodiceGdpr.IsChecked = !ChkCodiceGdpr.IsChecked.GetValueOrDefault();
        }

        private void BtnInserisciCodice_Click(object sender, RoutedEventArgs e)
        {
            TxtCodiceAttivazione.Text = apa.bgt.J();
            TxtAttivazioneErrore.Visibility = Visibility.Collapsed;
            ImpostaModalitaCodice(true);
        }

        private void BtnRecuperaCodice_Click(object sender, RoutedEventArgs e)
        {
            // The button toggles the panel. Prefilling and focusing happen only when the panel is
            // being shown.
            bool mostra = PnlRecuperaEmail.Visibility != Visibility.Visible;
            PnlRecuperaEmail.Visibility = (mostra ? Visibility.Visible : Visibility.Collapsed);
            if (!mostra)
            {
                return;
            }
            if (TxtRecuperaEmail.Text.Length == 0)
            {
                // An empty recovery field is prefilled from the trial email, trimmed. The
                // null-conditional operators cover a missing TextBox.
                TxtRecuperaEmail.Text = TxtTrialEmail?.Text?.Trim() ?? apa.bgt.J();
            }
            TxtRecuperaEsito.Visibility = Visibility.Collapsed;
            TxtRecuperaEmail.Focus();
        }

        private void TxtRecuperaEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            TxtRecuperaEmailPlaceholder.Visibility = (TxtRecuperaEmail.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed);
        }

        private void TxtRecuperaEmail_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return || !BtnMandaCodice.IsEnabled)
            {
                return;
            }
            e.Handled = true;
            BtnMandaCodice_Click(BtnMandaCodice, e);
        }

        private void MostraEsitoRecupero(string messaggio, bool errore)
        {
            TxtRecuperaEsito.Text = messaggio;
            // Red marks an error and green marks success.
            TxtRecuperaEsito.Foreground = new SolidColorBrush(errore ? Color.FromRgb(255, 102, 102) : Color.FromRgb(0, 210, 160));
            TxtRecuperaEsito.Visibility = Visibility.Visible;
        }

        private void ApriShopRicarica(int quantita)
        {
            string parametri;
            // A positive quantity adds a shop parameter with the number appended; for example, 5
            // yields that prefix followed by "5". Zero or negative quantities open the plain shop.
            if (quantita > 0)
            {
                parametri = apa.bgt.kT() + quantita;
            }
            else
            {
                parametri = null;
            }
            ApriShop(false, parametri);
        }

        private string OttieniIdentificativoAd()
        {
            // Uses IdentificativoDaTesto of the ad name when that result has at least 6 characters, otherwise IdentificativoDaTesto of
            // the licence key. The result is capped at 40 characters.
            string text = (!string.IsNullOrWhiteSpace(_adNome) ? IdentificativoDaTesto(_adNome) : apa.bgt.J());
            if (text.Length < 6)
            {
                // The key-based fallback is not checked against the 6-character minimum again, so
                // it can be shorter.
                text = IdentificativoDaTesto(_chiaveLicenza);
            }
            if (text.Length <= 40)
            {
                return text;
            }
            // Longer results are cut to their first 40 characters; for example, a 55-character
            // identifier loses its last 15 characters.
            return text.Substring(0, 40);
        }
    }
}
