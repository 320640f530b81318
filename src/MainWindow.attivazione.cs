/*
 * Handles the activation and trial screens of the main window: borderless dialogs built in code,
 * the request that unlocks a credit from the portal, and two signed local files that keep licence
 * and trial state between runs. Both files are signed with an HMAC keyed on the machine ID, so
 * reading either one fails when its content or the machine changes. Effect-pack ownership comes
 * either from the licence cache or from server metafields through CaricaFlagsEffetti. Diagnostic
 * steps and the hardware profile go out on background tasks, each sent at most once per session.
 * The activation panels switch between the email step and the email+code step without calling the
 * portal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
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
        // -------------------------------------------------------------------------
        //  ATTIVAZIONE  -  helpers UI + messaggi via email
        // -------------------------------------------------------------------------

        // Finestra di messaggio senza bordi, centrata sul proprietario: larghezza fissa, altezza secondo il contenuto.
        (Window w, StackPanel pannello) CreaFinestraMessaggio(double largh)
        {
            StackPanel sp = new StackPanel();
            // The window is 60 wider than the requested width because the card below has a margin
            // of 30 on each side; for a width of 500 the window is 560. WPF requires
            // WindowStyle.None whenever AllowsTransparency is true, and the transparent background
            // lets the rounded corners and the shadow show.
            Window dlg = new Window { Width = largh + 60, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                      Owner = this, Topmost = this.Topmost, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
                                      ShowInTaskbar = false, AllowsTransparency = true, Background = Brushes.Transparent };
            // The card carries the colours, corner radius, padding and shadow, and the returned
            // StackPanel is where callers add their content.
            Border card = new Border { Background = PennelloDaColore(apa.bgt.ju()), BorderBrush = PennelloDaColore(apa.bgt.jV()), BorderThickness = new Thickness(1),
                                      CornerRadius = new CornerRadius(AttesaVideoFps), Padding = new Thickness(VpMargine, 32, VpMargine, AttesaVideoFps), Margin = new Thickness(30),
                                      Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 40, ShadowDepth = 0, Opacity = 0.6, Color = System.Windows.Media.Colors.Black },
                                      Child = sp };
            // The window is returned unshown, so the caller fills the panel and then calls
            // ShowDialog itself.
            dlg.Content = card;
            return (dlg, sp);
        }

        TextBlock TestoStile(string testo, string stile, string colore = null, double? size = null)
        {
            // FindResource throws when no resource exists under the style key, so a missing style
            // stops the dialog from being built.
            TextBlock tb = new TextBlock { Text = testo, Style = (Style)FindResource(stile) };
            if (colore != null) tb.Foreground = PennelloDaColore(colore);
            if (size.HasValue) tb.FontSize = size.Value;
            return tb;
        }

        Button BottoneStile(string testo, string stile)
        {
            // Wrapping the label in a TextBlock lets long translated texts break onto several
            // lines inside the button.
            Button b = new Button
            {
                Content = new TextBlock { Text = testo, TextWrapping = TextWrapping.Wrap }
            };
            b.Style = (Style)FindResource(stile);
            return b;
        }

        void MostraUiCartaUsata()
        {
            // Dispatcher.Invoke runs the core method on the UI thread and blocks the calling
            // thread until it finishes, so background code can call this.
            Dispatcher.Invoke(new Action(MostraUiCartaUsataCore));
        }

        /// <summary>
        /// Blocks in ShowDialog until the dialog closes and returns the edited name. It returns
        /// null on Cancel, when the window is closed without OK, or when OK is pressed with an
        /// empty box.
        /// </summary>
        string MostraDialogoNomeCliente(string nomeAttuale = "")
        {
            string risultato = null;
            (Window w, StackPanel sp) = CreaFinestraMessaggio(500);
            sp.Children.Add(TestoStile(T(apa.bgt.jv()), apa.bgt.jW(), null, 28));
            sp.Children.Add(TestoStile(T(apa.bgt.jw()), apa.bgt.jX()));
            // A null current name is replaced before it reaches the TextBox.
            TextBox box = new TextBox { Text = nomeAttuale ?? apa.bgt.J(), Style = (Style)FindResource(apa.bgt.jx()) };
            sp.Children.Add(box);
            // Three columns: Cancel in column 0, a fixed 12-pixel gap, and OK in column 2; the two
            // outer columns share the remaining width equally.
            Grid bar = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            bar.ColumnDefinitions.Add(new ColumnDefinition());
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            bar.ColumnDefinitions.Add(new ColumnDefinition());
            Button ann = BottoneStile(T(apa.bgt.jY()), apa.bgt.jy()); ann.Click += (s, e) => { w.Close(); };
            // risultato is set only here, so any other way of closing the window leaves it null.
            Button ok = BottoneStile(T(apa.bgt.jZ()), apa.bgt.jz()); ok.Background = PennelloDaColore(apa.bgt.KA()); ok.Margin = new Thickness(0); ok.Click += (s, e) => { risultato = box.Text; w.Close(); };
            ann.Margin = new Thickness(0);
            Grid.SetColumn(ok, 2);
            bar.Children.Add(ann); bar.Children.Add(ok);
            sp.Children.Add(bar);
            // Focus dopo il caricamento della finestra
            w.Loaded += (s, e) => { box.Focus(); box.SelectAll(); };
            w.ShowDialog();
            return string.IsNullOrEmpty(risultato) ? null : risultato;
        }

        // -------------------------------------------------------------------------
        //  PACCHETTI EFFETTI  -  sblocco dal portale
        // -------------------------------------------------------------------------

        // Dalla prova finita: un credito sbloccato dal portale per questa macchina; con crediti
        // di nuovo disponibili e la prova non scaduta la schermata si chiude.
        private async void BtnSbloccaCredito_Click(object sender, RoutedEventArgs e)
        {
            // The awaited call handles all messages and state changes. The checks below only
            // decide whether the expired-trial overlay can now be hidden.
            await SbloccaCreditoSuEvsaroRemoto(CalcolaMachineID(), Environment.MachineName);
            // All three conditions must hold: still a trial, at least one AI credit, and an expiry
            // later than now, compared in UTC.
            if (_isTrial && _trialAiRemaining > 0 && _trialExpires.ToUniversalTime() > DateTime.UtcNow)
                OverlayTrialScaduto.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The guards run in order and each one stops with a warning: not on a trial, no customer
        /// email, no portal URL. Only after all three pass is the portal contacted.
        /// </summary>
        private async Task SbloccaCreditoSuEvsaroRemoto(string machineIdTarget, string machineName)
        {
            if (!_isTrial)
            {
                MessageBox.Show(T(apa.bgt.bn()),
                                T(apa.bgt.dZ()), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(_clienteEmail))
            {
                MessageBox.Show(T(apa.bgt.lL()),
                                T(apa.bgt.lM()), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string portale = ComUrlPortale();
            if (string.IsNullOrWhiteSpace(portale))
            {
                MessageBox.Show(T(apa.bgt.dW()),
                                T(apa.bgt.dX()), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SbloccaCreditoResult r;
            try
            {
                // Any exception from the request is turned into an error box that includes its
                // message, so nothing escapes this async method.
                r = await SbloccaCreditoViaEmail(portale, _clienteEmail, machineIdTarget, machineName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(T(apa.bgt.dY()), ex.Message),
                                T(apa.bgt.dZ()), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            switch (r.Esito)
            {
                case SbloccaCreditoEsito.Ok:
                    // On success the remaining credit count from the server replaces the local
                    // count, and the trial display is refreshed before the confirmation box.
                    _trialAiRemaining = r.CrediteRestant;
                    _trialAiConfirmed = true;
                    AggiornaDisplayTrial();
                    MessageBox.Show(T(apa.bgt.bo()),
                                    T(apa.bgt.ea()), MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                case SbloccaCreditoEsito.NessunCredito:
                    MessageBox.Show(T(apa.bgt.bp()),
                                    T(apa.bgt.eb()), MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
                // Any outcome other than Ok or NessunCredito gets the same generic error as a
                // failed request, without the exception text.
                default:
                    MessageBox.Show(T(apa.bgt.dY()),
                                    T(apa.bgt.dZ()), MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
            }
        }

        /// <summary>
        /// Writes the licence cache as Base64 of timestamp, email, machine ID, pack flags and their
        /// signature. Write failures are only logged, so the caller goes on unaware.
        /// </summary>
        private void SalvaCacheLocale(string email)
        {
            try
            {
                long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // One character per pack in a fixed order (2, 3, 4, 5, 6, 11); for example only
                // packs 2 and 11 bought gives 100001. LeggiCacheLocale reads the characters back
                // by these same positions.
                string effetti = $"{(_packEffetti2Acquistato ? 1 : 0)}{(_packEffetti3Acquistato ? 1 : 0)}{(_packEffetti4Acquistato ? 1 : 0)}{(_packEffetti5Acquistato ? 1 : 0)}{(_packEffetti6Acquistato ? 1 : 0)}{(_packEffetti11Acquistato ? 1 : 0)}";
                // The machine ID is stored in clear text and is also part of the HMAC key, so
                // LeggiCacheLocale checks it in both ways.
                string payload = $"{ts}{apa.bgt.aU()}{email ?? apa.bgt.J()}{apa.bgt.aU()}{CalcolaMachineID()}{apa.bgt.aU()}{effetti}";
                string hash = FirmaTrial(payload);
                // tmp + Move (rename atomico): mai file troncato se crash a meta'
                string tmp = LicenseCacheFile + apa.bgt.Ka();
                System.IO.File.WriteAllText(tmp, Convert.ToBase64String(Encoding.UTF8.GetBytes(payload + apa.bgt.aU() + hash)));
                System.IO.File.Move(tmp, LicenseCacheFile, overwrite: true);
            }
            catch (Exception ex)
            {
                AppLogger.Warn(apa.bgt.KB() + ex.Message);
            }
        }

        /// <summary>
        /// Returns (read ok, expired). Every failure — missing file, bad Base64, too few fields,
        /// bad signature, other machine, cache older than 240 hours, or any exception — returns
        /// (false, false).
        /// </summary>
        private (bool lettura_ok, bool scaduta) LeggiCacheLocale()
        {
            try
            {
                if (!System.IO.File.Exists(LicenseCacheFile)) return (false, false);

                string rawEncB64 = System.IO.File.ReadAllText(LicenseCacheFile).Trim();
                // A file that is not valid Base64 throws here, and the catch at the end turns that
                // into (false, false).
                string inner = Encoding.UTF8.GetString(Convert.FromBase64String(rawEncB64));
                string[] parts = inner.Split('|');

                // v1 (4 parti): ts|email|chiave|hash  -  v2 (5 parti): ts|email|chiave|effetti|hash
                if (parts.Length < 4) return (false, false);

                // Four fields mean the older layout without pack flags. Five fields are the layout
                // SalvaCacheLocale writes now, whose last field is the signature.
                bool isV1 = parts.Length == 4;
                string payload = isV1 ? string.Join(apa.bgt.aU(), parts[0], parts[1], parts[2])
                                       : string.Join(apa.bgt.aU(), parts[0], parts[1], parts[2], parts[3]);
                string hashOk = isV1 ? parts[3] : parts[4];

                // The payload is rebuilt the way SalvaCacheLocale built it, so any edit to a field
                // changes the HMAC and the file is rejected.
                if (!VerificaFirmaTrial(payload, hashOk))
                {
                    AppLogger.Warn(apa.bgt.Kb());
                    return (false, false);
                }

                if (parts[2] != CalcolaMachineID())
                {
                    AppLogger.Warn(apa.bgt.KC());
                    return (false, false);
                }

                // Pacchetti effetti  -  v2: dalla cache firmata; v1: default
                string effStr = isV1 ? apa.bgt.Kc() : parts[3];
                // Each flag is true only if its position exists and holds '1'; a shorter string
                // leaves the later packs false.
                _packEffetti2Acquistato = effStr.Length > 0 && effStr[0] == '1';
                _packEffetti3Acquistato = effStr.Length > 1 && effStr[1] == '1';
                _packEffetti4Acquistato = effStr.Length > 2 && effStr[2] == '1';
                _packEffetti5Acquistato = effStr.Length > 3 && effStr[3] == '1';
                _packEffetti6Acquistato = effStr.Length > 4 && effStr[4] == '1';
                _packEffetti11Acquistato = effStr.Length > 5 && effStr[5] == '1';

                string tsStr = parts[0];
                DateTime cacheTime = DateTimeOffset.FromUnixTimeSeconds(long.Parse(tsStr)).UtcDateTime;

                // A timestamp more than 5 minutes in the future is treated as a clock problem. The
                // cache is rewritten with the current time and the flags just loaded, and its age
                // counts from now.
                if (cacheTime > DateTime.UtcNow.AddMinutes(5))
                {
                    AppLogger.Warn(apa.bgt.KD() + cacheTime.ToString(apa.bgt.Kd()) + apa.bgt.KE());
                    SalvaCacheLocale(parts[1]);
                    cacheTime = DateTime.UtcNow;
                }

                // 240 hours is 10 days: a cache written 9 days ago passes, one written 11 days ago
                // is rejected.
                if ((DateTime.UtcNow - cacheTime).TotalHours > 240)
                {
                    AppLogger.Warn(apa.bgt.Ke() + cacheTime.ToString(apa.bgt.Kd()) + apa.bgt.DY());
                    return (false, false);
                }

                string emailC = parts[1];
                // Reports expired only if the second field parses as a date that is already in the
                // past. Otherwise the read counts as valid and not expired.
                if (!string.IsNullOrEmpty(emailC) && DateTime.TryParse(emailC, out DateTime scadData) && scadData < DateTime.UtcNow)
                    return (true, true);

                return (true, false);
            }
            catch (Exception ex)
            {
                AppLogger.Warn(apa.bgt.KF() + ex.Message + apa.bgt.Kf());
                return (false, false);
            }
        }

        // -------------------------------------------------------------------------
        //  HARDWARE DEVICE PROFILE
        // -------------------------------------------------------------------------

        // Invia il profilo hardware della macchina (una sola volta per sessione)
        private void InviaProfiloHardware()
        {
            // The flag is set before the task starts, so later calls in the same session never
            // send again, even if this send fails.
            if (_profiloHardwareInviato) return;
            _profiloHardwareInviato = true;
            // Task.Run: non va sul thread UI
            System.Threading.Tasks.Task.Run(ResportaDeviceProfile);
        }

        // Invia un passo diagnostico al portale (una sola volta per passo, fire and forget)
        private void InviaPassoDiagnostico(string passo, string dettaglio = "")
        {
            // The lock guards the shared set, since steps can be reported from several threads.
            // HashSet.Add returns false for a step already recorded, which makes each step name go
            // out only once.
            lock (_passiInviati)
            {
                if (!_passiInviati.Add(passo)) return;
            }
            // The key and the trial flag are read here on the calling thread and captured, so the
            // background task sends the values as they were at this moment.
            string chiave = _chiaveLicenza ?? apa.bgt.J();
            string trial = _isTrial ? apa.bgt.CI() : apa.bgt.Cw();
            System.Threading.Tasks.Task.Run(() => InviaPassoAlPortale(passo, dettaglio, chiave, trial));
        }

        // Carica i flag degli acquisti dai metafield del cliente.
        private void CaricaFlagsEffetti(Dictionary<string, JsonElement> r)
        {
            if (r.TryGetValue(apa.bgt.KG(), out JsonElement f2)) _packEffetti2Acquistato = f2.GetBoolean();
            if (r.TryGetValue(apa.bgt.Kg(), out JsonElement f3)) _packEffetti3Acquistato = f3.GetBoolean();
            if (r.TryGetValue(apa.bgt.KH(), out JsonElement f4)) _packEffetti4Acquistato = f4.GetBoolean();
            if (r.TryGetValue(apa.bgt.Kh(), out JsonElement f5)) _packEffetti5Acquistato = f5.GetBoolean();
            if (r.TryGetValue(apa.bgt.KI(), out JsonElement f6)) _packEffetti6Acquistato = f6.GetBoolean();
            if (r.TryGetValue(apa.bgt.Ki(), out JsonElement f11)) _packEffetti11Acquistato = f11.GetBoolean();

            // Set esplicito di tutti i prodotti posseduti
            if (r.TryGetValue(apa.bgt.KJ(), out JsonElement pos) && pos.ValueKind == JsonValueKind.Array)
            {
                // The owned set is replaced only when the array is present. Handles that do not
                // map to a pack code are skipped.
                _packPosseduti.Clear();
                foreach (JsonElement el in pos.EnumerateArray())
                    if (PaccodiDaHandle(el.GetString()) is int pc) _packPosseduti.Add(pc);
            }
            // I flag influenzano la visualizzazione  -  ridisegna sul thread UI
            Dispatcher.BeginInvoke(new Action(AggiornaBottoniPack));
        }

        // Estrae il codice pacchetto da un handle Shopify. null se non e' un pacchetto.
        private static int? PaccodiDaHandle(string handle)
        {
            // Returns null for a null handle, a wrong prefix, or a non-numeric tail. Otherwise it
            // parses everything after the first 13 characters; a handle with the right prefix and
            // tail 11 gives 11.
            if (handle == null || !handle.StartsWith(apa.bgt.Kj()) || !int.TryParse(handle.AsSpan(13), out int c)) return null;
            return c;
        }
        // -------------------------------------------------------------------------
        //  LICENSE
        // -------------------------------------------------------------------------

        // Assicura che il tag proxy sia nel cache prima che ValidaLicenza continui
        private async Task CaricaMoneyProxyTagSeNecessario()
        {
            // Does nothing without a current licence state or machine list.
            if (LicenseState.Current == null || LicenseState.Current.Machines == null) return;
            foreach (var m in LicenseState.Current.Machines)
            {
                // Machines with no ID or a blank metafield value are skipped, and an existing
                // entry for the same machine is overwritten with the newer value.
                if (string.IsNullOrEmpty(m.MachineId)) continue;
                var meta = m.Metafields.FirstOrDefault(k => k.Key == apa.bgt.KK() && k.Namespace == MagaiMetafieldNs);
                string? val = meta?.Value;
                if (string.IsNullOrWhiteSpace(val)) continue;
                _ltKeyMP[m.MachineId] = val;
            }
        }

        // -------------------------------------------------------------------------
        //  FINESTRA DI MESSAGGIO / ERRORE
        // -------------------------------------------------------------------------

        // Messaggio tradotto per il codice d'errore restituito dal server
        private string MessaggioErroreServer(string codice)
        {
            // Nine known codes map to their own translated texts. Any other code is inserted into
            // a generic template, so unknown codes still produce a message.
            if (codice == apa.bgt.KK()) return T(apa.bgt.Ko());
            if (codice == apa.bgt.Kk()) return T(apa.bgt.KP());
            if (codice == apa.bgt.KL()) return T(apa.bgt.Kp());
            if (codice == apa.bgt.KM()) return T(apa.bgt.KQ());
            if (codice == apa.bgt.Km()) return T(apa.bgt.Kq());
            if (codice == apa.bgt.Kn()) return T(apa.bgt.KR());
            if (codice == apa.bgt.KO()) return T(apa.bgt.Kr());
            if (codice == apa.bgt.Kl()) return T(apa.bgt.KS());
            if (codice == apa.bgt.KN()) return T(apa.bgt.Ks());
            return string.Format(T(apa.bgt.KT()), codice);
        }

        // -------------------------------------------------------------------------
        // TRIAL  -  cache firmata su file
        // -------------------------------------------------------------------------

        private static void ScriviTrialFirmato(string email, DateTime scadenza, int crediti)
        {
            // The trial record is a prefix, machine ID, email, UTC expiry and credits, followed by
            // its signature: six fields in all, which is what LeggiTrialFirmato expects.
            string mch = CalcolaMachineID();
            string em = email ?? apa.bgt.J();
            string exp = scadenza.ToUniversalTime().ToString(apa.bgt.Ci());
            string payload = $"{apa.bgt.Kt()}{apa.bgt.aU()}{mch}{apa.bgt.aU()}{em}{apa.bgt.aU()}{exp}{apa.bgt.aU()}{crediti}";
            string firma = FirmaTrial(payload);
            // Written directly, without the temporary file and rename used by SalvaCacheLocale.
            System.IO.File.WriteAllText(TrialFile, payload + apa.bgt.aU() + firma);
        }

        // Restituisce false e i valori Null se il file non esiste, e' corrotto o la firma non combacia.
        private static bool LeggiTrialFirmato(out int? creditiRestanti, out DateTime? scadenza)
        {
            // The outputs start as null so that every false return leaves them null.
            creditiRestanti = null;
            scadenza = null;

            if (!System.IO.File.Exists(TrialFile))
                return false;

            try
            {
                string raw = (System.IO.File.ReadAllText(TrialFile) ?? apa.bgt.J()).Trim();
                if (string.IsNullOrEmpty(raw))
                    return false;

                if (raw.StartsWith(apa.bgt.KU()))
                {
                    string[] parti = raw.Split('|');

                    // Exactly six fields are required, so an email that contains the separator
                    // also makes the file unreadable.
                    if (parti.Length != 6)
                    {
                        AppLogger.Warn(apa.bgt.Ku());
                        return false;
                    }

                    // The first five fields are rejoined to recompute the signature, and the sixth
                    // is the stored signature.
                    string payload = string.Join(apa.bgt.aU(), parti, 0, 5);
                    string firma = parti[5];

                    if (!VerificaFirmaTrial(payload, firma))
                    {
                        AppLogger.Warn(apa.bgt.KV());
                        return false;
                    }

                    if (parti[1] != CalcolaMachineID())
                    {
                        AppLogger.Warn(apa.bgt.Kv());
                        return false;
                    }

                    // RoundtripKind keeps the UTC kind written by ScriviTrialFirmato, so the
                    // comparison below is made against UtcNow.
                    if (!DateTime.TryParse(parti[3], null,
                                           System.Globalization.DateTimeStyles.RoundtripKind,
                                           out DateTime exp))
                    {
                        return false;
                    }
                    // A trial expired up to 30 days ago is still returned, and the caller decides
                    // what expiry means. Expired 20 days ago returns true, 31 days ago returns
                    // false.
                    if (DateTime.UtcNow > exp.AddDays(30))
                    {
                        AppLogger.Warn(apa.bgt.KW() + exp.ToString(apa.bgt.Kw()) + apa.bgt.KX());
                        return false;
                    }

                    // parti[4] = crediti restanti
                    if (int.TryParse(parti[4], out int cred))
                        creditiRestanti = cred;

                    scadenza = exp;
                    return true;
                }

                AppLogger.Warn(apa.bgt.Kx());
                return false;
            }
            catch (Exception ex)
            {
                AppLogger.Warn(apa.bgt.KY() + ex.Message);
                return false;
            }
        }

        // Firma HMAC-SHA256 in Base64, con chiave legata all'ID macchina
        private static string FirmaTrial(string dati)
        {
            // Because the key includes the machine ID, a file copied from another machine fails
            // verification even before the stored machine ID is compared.
            string chiaveMac = CalcolaMachineID() + apa.bgt.Ky();
            using var mac = new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.UTF8.GetBytes(chiaveMac));
            return Convert.ToBase64String(mac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(dati)));
        }

        /// <summary>
        /// Verification recomputes the signature and compares the two Base64 strings.
        /// </summary>
        private static bool VerificaFirmaTrial(string dati, string firma) => FirmaTrial(dati) == firma;

        // Mostra info del trial: effetti e sfondi disponibili e scadenza, senza chiamate al server.
        private void MostraInfoProva()
        {
            // Counts come from whole-number division of the credits by each cost; with 10 credits
            // and a cost of 3 it shows 3. A cost of 0 or less shows the raw credit count instead.
            int cr = CreditiCostoEffettoAi > 0 ? _trialAiRemaining / CreditiCostoEffettoAi : _trialAiRemaining;            // effetti rimasti
            int ef = CreditiCostoSfondo > 0 ? _trialAiRemaining / CreditiCostoSfondo : _trialAiRemaining;                  // sfondi disponibili
            // DateTime.MaxValue marks a trial without an expiry and is shown as text instead of a
            // date.
            string exp = _trialExpires == DateTime.MaxValue ? apa.bgt.bB() : _trialExpires.ToString(apa.bgt.hl());
            MessageBox.Show(string.Format(T(apa.bgt.KZ()), cr, ef, exp),
                            T(apa.bgt.Kz()), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // -------------------------------------------------------------------------

        private static bool IsValidEmail(string email) =>
            System.Text.RegularExpressions.Regex.IsMatch(email, apa.bgt.kA(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // Mostra errore nel riquadro e opzionalmente bordo rosso sul campo
        private void MostraErroreProva(string msg, TextBox campo = null)
        {
            // Both parts are optional: the error text only if the control exists, and the red
            // border only if a field is given.
            if (TxtAttivazioneErrore != null)
            {
                TxtAttivazioneErrore.Text = msg;
                TxtAttivazioneErrore.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xFF, 0x44, 0x44));
                TxtAttivazioneErrore.Visibility = Visibility.Visible;
            }
            if (campo != null)
                campo.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xFF, 0x44, 0x44));
        }

        // Registra l'esito dell'attivazione; in prova chiude l'overlay
        private void RegistraEsitoAttivazione()
        {
            // Only three outcomes are reported, and only the trial case hides the activation
            // overlay.
            if (_isTrial)
            {
                InviaPassoDiagnostico(apa.bgt.ka(), apa.bgt.J());
                OverlayAttivazione.Visibility = Visibility.Collapsed;
                return;
            }
            if (_ultimoErroreProva == apa.bgt.kB())
            {
                InviaPassoDiagnostico(apa.bgt.kb(), apa.bgt.J());
                return;
            }
            // Sends the last error as detail, or the kc() text when the last error equals the J()
            // value.
            InviaPassoDiagnostico(apa.bgt.kC(), _ultimoErroreProva == apa.bgt.J() ? apa.bgt.kc() : _ultimoErroreProva);
        }

        // -------------------------------------------------------------------------
        //  INPUT EMAIL PROVA
        // -------------------------------------------------------------------------

        // Mostra il passaggio email+codice
        private void AvviaFlussoEmailProva()
        {
            // Nasconde scelte e riquadri di prova e codice
            if (PnlScelte != null) PnlScelte.Visibility = Visibility.Collapsed;
            if (BrdAttivazioneProva != null) BrdAttivazioneProva.Visibility = Visibility.Collapsed;
            if (BrdAttivazioneCodice != null) BrdAttivazioneCodice.Visibility = Visibility.Collapsed;

            // Prepara lo step email+codice
            TxtEmailCodiceSpiega.Text = string.Format(T(apa.bgt.kD()), _provaEmail);
            TxtEmailCodiceErrore.Visibility = Visibility.Collapsed;
            // Clearing the code box fires TextChanged, which shows the placeholder again.
            TxtCodiceEmailProva.Text = apa.bgt.J();
            BrdAttivazioneEmailCodice.Visibility = Visibility.Visible;
        }

        // Avviso nella fase email+codice; se il riquadro non e' visibile usa il messaggio d'errore della prova
        private void DaiAvvisoAccesso(string msg)
        {
            // Also true when the panel is null, because ?. then yields null. In that case the
            // message goes to the trial error line with the email field marked.
            if (BrdAttivazioneEmailCodice?.Visibility != Visibility.Visible)
            {
                MostraErroreProva(msg, TxtTrialEmail);
                return;
            }
            TxtEmailCodiceErrore.Text = msg;
            TxtEmailCodiceErrore.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xFF, 0x6B, 0x6B));
            TxtEmailCodiceErrore.Visibility = Visibility.Visible;
        }

        // Modifica email: torna all'inserimento email senza richiamare il portale
        private void BtnModificaEmailCodice_Click(object sender, RoutedEventArgs e)
        {
            // Only switches panels and hides the old error; the email the user typed stays in its
            // field.
            BrdAttivazioneEmailCodice.Visibility = Visibility.Collapsed;
            TxtAttivazioneErrore.Visibility = Visibility.Collapsed;
            BrdAttivazioneProva.Visibility = Visibility.Visible;
        }

        private void TxtCodiceEmailProva_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder is visible only while the code box is empty.
            TxtCodiceEmailProvaPlaceholder.Visibility = TxtCodiceEmailProva.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // Invio nel campo codice conferma il codice
        private void TxtCodiceEmailProva_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter does nothing while the confirm button is disabled, so the keyboard cannot
            // bypass the checks that keep the button disabled.
            if (e.Key != Key.Enter || !BtnConfermaCodiceProva.IsEnabled) return;
            // Marking the key as handled stops it from going on to other handlers before the click
            // handler is called directly.
            e.Handled = true;
            VerificaCodiceEmailProva_Click(BtnConfermaCodiceProva, e);
        }

        private void BtnTornaIndietroAttivazione_Click(object sender, RoutedEventArgs e)
        {
            // Leaves code mode, passing null as the second argument.
            ImpostaModalitaCodice(false, null);
        }
    }
}
