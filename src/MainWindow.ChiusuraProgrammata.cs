/*
 * Runs the booth's timed closing and reopening, restores a party in progress after a restart,
 * drives the optional AI video pack and refreshes parts of the admin party panel. A 15-second
 * DispatcherTimer calls OrariTimer_Tick, which reads and updates the shared fields _progChiude,
 * _chiusuraInAttesa, _standbyBloccato and _bloccoRiapre. The closing schedule and the running
 * party are stored in ProgrammaChiudeFile and FestaInCorsoFile, and the restore methods read them
 * back before starting the timer and running one tick. PreparaVideoAi saves the AI photo and a
 * sidecar file beside the final photo, and RipristinaVideoAi rebuilds the video state from that
 * sidecar. Text edits on the party page are debounced by a 700 ms timer before the party panel is
 * rebuilt.
 */
using apa;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Interop;
using Photobooth.Services;
using QRCoder;
using Print = System.Drawing.Printing;
using OpenQr = OpenCvSharp.QRCodeDetector;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MessageBox = System.Windows.MessageBox;
using ProgressBar = System.Windows.Controls.ProgressBar;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;

namespace Photobooth
{
    public partial class MainWindow : Window
    {
        // lingua 
        private static string SfondoLabelMenu(string testo)
        {
            // Splits the label into two lines at the space closest to the middle. For "Start new
            // party" (length 15, meta 7) the spaces at 5 and 9 are both 2 away, so the split is at
            // 5: "Start" and "new party". Text without a space is returned unchanged.
            int meta = testo.Length / 2;
            int spazio = -1;
            for (int i = 0; i < testo.Length; i++)
            {
                if (testo[i] == ' ')
                {
                    // The strict "<" keeps the earlier space when two spaces are the same distance
                    // from the middle.
                    if (spazio < 0 || Math.Abs(i - meta) < Math.Abs(spazio - meta)) spazio = i;
                }
            }
            return spazio >= 0 ? testo[..spazio] + Environment.NewLine + testo[(spazio + 1)..] : testo;
        }

        /// <summary>
        /// Picks the UI language. A saved choice wins when it is a known key in _tr. If the file
        /// exists but holds an unknown key, _lingua keeps its current value and does not fall back
        /// to the system language.
        /// </summary>
        private void InizializzaLingua()
        {
            // The translator is hooked into AppConfig before any of the refresh calls below run.
            AppConfig.Tr = Traduci; // collega la config
            if (File.Exists(LastLangFile))
            {
                string salvata = File.ReadAllText(LastLangFile).Trim();
                if (_tr.ContainsKey(salvata)) _lingua = salvata;
            }
            else
            {
                // With no saved file, uses the system UI language's two-letter code if it is
                // translated, otherwise the bgt.lJ() default.
                string sistema = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                _lingua = _tr.ContainsKey(sistema) ? sistema : bgt.lJ();
            }
            // Selects the combo entry whose Tag matches; if none matches, the selection is left as
            // it is.
            foreach (ComboBoxItem voce in CmbLingua.Items)
                if ((voce.Tag as string) == _lingua) { voce.IsSelected = true; break; }
            AggiornaTextBlock();
            SincronizzaLinguaTopBar(_lingua);
            AggiornaLinguaOverlay(_lingua);
        }
        /// <summary>
        /// Turns minutes since midnight into hour and minute parts, so 605 becomes 10 and 5 joined
        /// by the bgt.CD() separator.
        /// </summary>
        private static string FormattaOrario(int minuti) => (minuti / 60).ToString(bgt.nn()) + bgt.CD() + (minuti % 60).ToString(bgt.nn());
        /// <summary>
        /// Returns the next time of day strictly after da. With da at 22:00 and minuti 480, today's
        /// 08:00 is not later, so the result is 08:00 tomorrow; an exactly equal time also moves to
        /// the next day.
        /// </summary>
        private static DateTime ProssimoOrario(int minuti, DateTime da)
        {
            DateTime istante = da.Date.AddMinutes(minuti);
            return istante > da ? istante : istante.AddDays(1);
        }
        private DateTime ApreScelto => ProssimoOrario(_blApre, DateTime.Now);
        /// <summary>
        /// When reopening is enabled, the close time is measured from the reopen time, so a close
        /// chosen together with a reopen always falls after it.
        /// </summary>
        private DateTime ChiudeScelto => ProssimoOrario(_blChiude, TglBlApre.IsChecked == true ? ApreScelto : DateTime.Now);
        private void AvviaTimerOrari()
        {
            // The timer is created only once and then reused.
            _orariTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            // Removing the handler before adding it keeps repeated calls from attaching it twice.
            _orariTimer.Tick -= OrariTimer_Tick; _orariTimer.Tick += OrariTimer_Tick;
            _orariTimer.Start();
        }
        private void OrariTimer_Tick(object? s, EventArgs e)
        {
            DateTime adesso = DateTime.Now;
            // Lifts the lock once the stored reopen time has passed, and only while the booth is
            // locked.
            if (_standbyBloccato && _bloccoRiapre is { } riapre && adesso >= riapre) EseguiRiaperturaProgrammata();
            // The scheduled close only clears the plan and marks a pending close; the actual lock
            // waits for a moment when ChiusuraPossibileOra allows it, so a capture or AI job in progress is never
            // cut off.
            if (_progChiude is { } chiude && adesso >= chiude) { ImpostaChiusuraProgrammata(null); _chiusuraInAttesa = true; } // programmato: primo stacco libero
            if (_chiusuraInAttesa && ChiusuraPossibileOra()) EseguiChiusuraProgrammata();
            // Minutes left until the scheduled close, rounded up: 90 s left gives 1.5, which
            // becomes 2. The value is -1 when nothing is scheduled or the booth is already locked.
            int minuti = _progChiude is { } fine && !_standbyBloccato ? (int)Math.Ceiling((fine - adesso).TotalMinutes) : -1;
            // The warning banner appears only in the last MaxPackNormali minutes before the close.
            bool avviso = minuti > 0 && minuti <= MaxPackNormali;
            BdrAvvisoChiusura.Visibility = avviso ? Visibility.Visible : Visibility.Collapsed;
            if (avviso && _progChiude is { } ora) TxtAvvisoChiusura.Text = string.Format(Traduci(bgt.nO()), minuti, ora.ToString(bgt.CF()));
            if (OverlayBlocco.Visibility == Visibility.Visible && _bloccoProg) AggiornaPannelloOrariBlocco();
            // The party panel reloads on each tick while the setup page is open; the result is
            // discarded.
            if (PageSetup.Visibility == Visibility.Visible) _ = AggiornaPannelloFestaAsync();
        }
        /// <summary>
        /// Returns false while a capture or AI job is running. On the idle page, a close is allowed
        /// only if the booth is not already locked. Otherwise it is allowed only on the capture
        /// page with neither the admin nor the colour overlay open.
        /// </summary>
        private bool ChiusuraPossibileOra()
        {
            if (_session.IsCapturing || _aiInCorso) return false;
            if (PageIdle.Visibility == Visibility.Visible) return !_standbyBloccato;
            return PageScatto.Visibility == Visibility.Visible && OverlayAdmin.Visibility != Visibility.Visible &&
                   OverlayColore.Visibility != Visibility.Visible;
        }
        /// <summary>
        /// Clears the pending flag first so the next tick does not repeat the lock.
        /// </summary>
        private void EseguiChiusuraProgrammata()
        {
            _chiusuraInAttesa = false;
            BdrAvvisoChiusura.Visibility = Visibility.Collapsed;
            // Setting no reopen time means this lock does not lift itself.
            _bloccoRiapre = null; _bloccoNota = bgt.J();
            AppLogger.Info(bgt.no());
            AttivaStandbyBloccato();
            if (PageIdle.Visibility == Visibility.Visible) ResetIdleTimer();
        }
        /// <summary>
        /// Unlocks and returns to the idle screen.
        /// </summary>
        private void EseguiRiaperturaProgrammata()
        {
            AppLogger.Info(bgt.nP());
            _standbyBloccato = false;
            RimuoviBloccoStandby();
            // The admin overlay is closed only while it still shows PIN entry; if the action panel
            // is open, it stays.
            if (OverlayAdmin.Visibility == Visibility.Visible && PnlAdminActions.Visibility != Visibility.Visible)
            { OverlayAdmin.Visibility = Visibility.Collapsed; TxtPin.Password = bgt.J(); }
            if (PageIdle.Visibility == Visibility.Visible) ResetIdleTimer(); else MostraSchermataAttesa(true);
        }
        /// <summary>
        /// The in-memory value is set before the file write, so a failed write, which is only
        /// logged, still leaves the schedule active for this run.
        /// </summary>
        private void ImpostaChiusuraProgrammata(DateTime? quando) // null = pianificazione annullata
        {
            _progChiude = quando;
            try
            {
                // Stores the time so the restore methods can reload it after a restart; with null
                // the file is deleted.
                if (quando is { } istante) AppPaths.ScriviAtomico(ProgrammaChiudeFile, istante.ToString(bgt.Ci()));
                else if (File.Exists(ProgrammaChiudeFile)) File.Delete(ProgrammaChiudeFile);
            }
            catch (Exception ex) { AppLogger.Silent(bgt.np(), ex); }
        }
        /// <summary>
        /// Logs the start of the party, records a statistic and sets _festaInQuestaApertura, which
        /// RinviaBloccoPerFesta checks.
        /// </summary>
        private void SegnaFestaAvviata(SessionState.Modalita modalita)
        {
            AppLogger.Info($"{bgt.nQ()}{modalita}{bgt.nq()}{_nomeEventoCorrente}{bgt.nR()}");
            RegistraStatistica(bgt.nr(), modalita.ToString());
            _festaInQuestaApertura = true;
            try
            {
                // The file holds mode and event name joined by bgt.aO(); its presence is what RipristinaOrariEFestaAsync
                // and RipristinaOrariEFesta use to restore the party.
                AppPaths.ScriviAtomico(FestaInCorsoFile, modalita + bgt.aO() + _nomeEventoCorrente);
                // The mode is also saved on its own as the last mode used.
                AppPaths.ScriviAtomico(UltimaModalitaFile, modalita.ToString());
            }
            catch (Exception ex) { AppLogger.Silent(bgt.nS(), ex); }
        }
        private void CancellaFestaInCorso()
        {
            try { if (File.Exists(FestaInCorsoFile)) File.Delete(FestaInCorsoFile); }
            catch (Exception ex) { AppLogger.Silent(bgt.ns(), ex); }
        }
        /// <summary>
        /// Returns true when a party was started during this opening. The log entry is written only
        /// the first time, because _bloccoRinviato stays set.
        /// </summary>
        private bool RinviaBloccoPerFesta()
        {
            if (!_festaInQuestaApertura) return false;
            if (!_bloccoRinviato) AppLogger.Info(bgt.nT());
            _bloccoRinviato = true;
            return true;
        }
        private async Task RipristinaOrariEFestaAsync()
        {
            string contesto = bgt.nt();
            try
            {
                // Text that does not parse leaves _progChiude as it was; read errors are logged
                // silently.
                if (File.Exists(ProgrammaChiudeFile) && DateTime.TryParse(await File.ReadAllTextAsync(ProgrammaChiudeFile, Encoding.UTF8),
                        null, DateTimeStyles.RoundtripKind, out DateTime chiude))
                    _progChiude = chiude;
            }
            catch (Exception ex) { AppLogger.Silent(contesto, ex); }
            // The 15 s timer checks the loaded schedule from now on.
            AvviaTimerOrari();
            // Without a saved party, or while the activation overlay is showing, only the schedule
            // is restored.
            if (!File.Exists(FestaInCorsoFile) || OverlayAttivazione.Visibility == Visibility.Visible) return;
            AppLogger.Info(bgt.nU() + (_standbyBloccato ? bgt.nV() : bgt.nu()));
            if (!_standbyBloccato) MostraSchermataAttesa(true);
            // An immediate tick handles a close or reopen that fell due while the app was closed,
            // without waiting 15 s.
            OrariTimer_Tick(null, EventArgs.Empty);
        }
        private void RipristinaOrariEFesta()
        {
            try
            {
                // Synchronous twin of RipristinaOrariEFestaAsync with the same restore order; here the text is trimmed
                // before parsing.
                if (File.Exists(ProgrammaChiudeFile) && DateTime.TryParse(File.ReadAllText(ProgrammaChiudeFile).Trim(),
                        null, DateTimeStyles.RoundtripKind, out DateTime chiude))
                    _progChiude = chiude;
            }
            catch (Exception ex) { AppLogger.Silent(bgt.nt(), ex); }
            // The timer starts only after _progChiude is loaded, so the first tick sees the
            // restored schedule.
            AvviaTimerOrari();
            if (!File.Exists(FestaInCorsoFile) || OverlayAttivazione.Visibility == Visibility.Visible) return;
            AppLogger.Info(bgt.nU() + (_standbyBloccato ? bgt.nV() : bgt.nu()));
            // Unlike the async version, this also starts PosticipaRipristinoAsync when the booth
            // is not locked.
            if (!_standbyBloccato) { MostraSchermataAttesa(true); _ = PosticipaRipristinoAsync(); }
            OrariTimer_Tick(null, EventArgs.Empty);
        }
        /// <summary>
        /// Proposes default times for the lock panel: reopening is enabled and closing is disabled.
        /// </summary>
        private void ProponiOrariBlocco()
        {
            DateTime adesso = DateTime.Now;
            int minuti = adesso.Hour * 60 + adesso.Minute;
            // Adds MaxPackNormali to the current minute and rounds up to a multiple of 5. If the
            // sum is 847, (847+4)/5*5 gives 850, which is 14:10; % 1440 wraps past midnight.
            _blApre = (minuti + MaxPackNormali + 4) / 5 * 5 % 1440; // prossimo multiplo di 5 min
            // The close proposal is the reopen minute plus GracePeriodOre, wrapped to the same
            // 0–1439 range.
            _blChiude = (_blApre + GracePeriodOre) % 1440;
            TglBlApre.IsChecked = true; TglBlChiude.IsChecked = false;
        }
        private void TglBlOrario_Click(object sender, RoutedEventArgs e)
        {
            if (_bloccoProg) AggiornaPannelloOrariBlocco();
        }
        private void BtnBlRegolaOrario_Click(object sender, RoutedEventArgs e)
        {
            // The button Tag holds three ':'-separated parts: the target field, the unit and a
            // signed amount. A unit equal to bgt.nv() multiplies the amount by 60.
            string[] parti = ((string)((FrameworkElement)sender).Tag).Split(':', StringSplitOptions.None);
            int delta = int.Parse(parti[2]) * (parti[1] == bgt.nv() ? 60 : 1);
            // The double modulo keeps negative results in 0–1439. 10 minus 15 gives -5, -5 % 1440
            // is -5, adding 1440 gives 1435, which is 23:55.
            if (parti[0] == bgt.nW()) _blApre = ((_blApre + delta) % 1440 + 1440) % 1440;
            else _blChiude = ((_blChiude + delta) % 1440 + 1440) % 1440;
            AggiornaPannelloOrariBlocco();
        }
        private void AggiornaPannelloOrariBlocco()
        {
            bool apre = TglBlApre.IsChecked == true, chiude = TglBlChiude.IsChecked == true;
            TxtBlApreOre.Text = (_blApre / 60).ToString(bgt.nn()); TxtBlApreMin.Text = (_blApre % 60).ToString(bgt.nn());
            TxtBlChiudeOre.Text = (_blChiude / 60).ToString(bgt.nn()); TxtBlChiudeMin.Text = (_blChiude % 60).ToString(bgt.nn());
            // A disabled time block is dimmed to 0.35 and cannot be edited.
            PnlBlApre.Opacity = TxtBlApreTra.Opacity = apre ? 1 : 0.35; PnlBlApre.IsEnabled = apre;
            PnlBlChiude.Opacity = TxtBlChiudeTra.Opacity = chiude ? 1 : 0.35; PnlBlChiude.IsEnabled = chiude;
            TxtBlApreTra.Text = TestoTempoMancante(ApreScelto); TxtBlChiudeTra.Text = TestoTempoMancante(ChiudeScelto);
            string testoApre = FormattaOrario(_blApre), testoChiude = FormattaOrario(_blChiude);
            // Picks one of four summary texts depending on which of the two toggles are on.
            TxtBlInfo.Text = apre && chiude ? string.Format(Traduci(bgt.nY()), testoApre, testoChiude)
                            : apre ? string.Format(Traduci(bgt.nx()), testoApre)
                            : chiude ? string.Format(Traduci(bgt.nX()), testoChiude) : Traduci(bgt.nw());
            BtnBloccoConferma.IsEnabled = apre || chiude; BtnBloccoConferma.Opacity = apre || chiude ? 1 : 0.4;
        }
        private void ConfermaBloccoProgrammato() // conferma: applica
        {
            bool apre = TglBlApre.IsChecked == true, chiude = TglBlChiude.IsChecked == true;
            // With neither toggle on the confirm is ignored; AggiornaPannelloOrariBlocco also disables the button in that
            // case.
            if (!apre && !chiude) return; // nulla scelto: tocco a vuoto
            // Without the close toggle this passes null, which cancels any earlier schedule and
            // deletes its file.
            ImpostaChiusuraProgrammata(chiude ? ChiudeScelto : null);
            // Drops any close still waiting for a free moment, so only the newly confirmed plan
            // applies.
            _chiusuraInAttesa = false;
            AvviaTimerOrari();
            AppLogger.Info(bgt.ny() + (apre ? ApreScelto.ToString(bgt.nZ()) : bgt.fi()) + bgt.nz() + (_progChiude?.ToString(bgt.nZ()) ?? bgt.fi()));
            // With reopening chosen, the booth locks at once and lifts itself at ApreScelto; the
            // method returns before the admin overlay code below.
            if (apre) { _bloccoRiapre = ApreScelto; _bloccoNota = bgt.J(); AttivaStandbyBloccato(); return; }
            // With only a close chosen, the booth stays open and the admin overlay is closed and
            // reset.
            OverlayAdmin.Visibility = Visibility.Collapsed; TxtPin.Password = bgt.J(); PnlAdminActions.Visibility = Visibility.Collapsed;
        }
        private void AggiornaTestiBloccoProg()
        {
            TxtBlApre.Text = Traduci(bgt.OA());
            TxtBlChiude.Text = Traduci(bgt.Oa());
            BtnBloccoProg.Content = Traduci(bgt.OB());
        }

        // motore video AI 
        private bool _packVideoAcquistato => _packPosseduti.Contains(9);
        private bool PackVideoVisibile => _packVideoAcquistato && AppConfig.MostraPackVideo;
        /// <summary>
        /// A pack must exist on the server. Pack 9 is hidden only when it is owned and the
        /// show-video setting is off, so an unowned pack 9 is still listed.
        /// </summary>
        private bool PackMostrabile(int pack) => PromptSyncService.PackEsisteSulServer(pack) && (pack != 9 || !_packVideoAcquistato || AppConfig.MostraPackVideo);
        private void AggiornaStatoPackVideo()
        {
            // Returns quietly when the controls do not exist yet.
            if (ChkPackVideo == null) return;
            ChkPackVideo.IsChecked = PackVideoVisibile;
            TxtPackVideoDesc.Text = Traduci(bgt.Ob());
            TxtPackVideoStato.Text = Traduci(_packVideoAcquistato ? bgt.Oc() : bgt.OC());
            TxtPackVideoStato.Foreground = _packVideoAcquistato ? new SolidColorBrush(Color.FromRgb(15, 36, 24))
                                                               : (Brush)FindResource(bgt.Cq());
            BrdPackVideoStato.Background = _packVideoAcquistato ? new SolidColorBrush(Color.FromRgb(63, 208, 143))
                                                               : (Brush)FindResource(bgt.CA());
        }
        // true se la foto corrente ha davvero un video generato col motore AI
        private bool VideoAiPerFotoCorrente => _videoEffetto != null && _videoFotoAi != bgt.J() && File.Exists(_videoFotoAi) && PackVideoVisibile
                                               && string.Equals(_videoPerFinale, _session.PathFinale, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Resets the video state first, so a video from the previous photo is never offered for
        /// this one. Continues only for pack 9 when it is visible.
        /// </summary>
        private void PreparaVideoAi(Mat immagine, string nome, string effetto, string fotoBase64)
        {
            _videoFotoAi = bgt.J(); _videoFotoVera = bgt.J(); _videoEffetto = null;
            if (_packCorrente != 9 || !PackVideoVisibile) return;
            // Finds the effect by name, ignoring case, in the cached pack 9 list; a missing cache
            // counts as an empty list.
            var voce = (PromptSyncService.CaricaDaCache(9) ?? [])
                .FirstOrDefault(t => string.Equals(t.Nome, effetto, StringComparison.OrdinalIgnoreCase));
            // The effect must have both a video engine and a video prompt; otherwise the case is
            // only logged.
            if (voce == null || string.IsNullOrWhiteSpace(voce.VideoMotore) || string.IsNullOrWhiteSpace(voce.VideoPrompt))
            { AppLogger.Info(bgt.OD() + effetto + bgt.Od()); return; }
            try
            {
                // One timestamp is shared by the AI file and the original photo so the two names
                // match.
                string stamp = DateTime.Now.ToString(bgt.ar());
                string pathAi = Path.Combine(_session.CartellaOut, $"{bgt.OE()}{nome}{bgt.Bg()}{stamp}{bgt.B()}"); // gemello AI sotto lo stesso nome
                // The AI result is saved as JPEG at quality 92.
                Cv2.ImWrite(pathAi, immagine, [new ImageEncodingParam(ImwriteFlags.JpegQuality, 92)]);
                if (voce.VideoDaFotoVera) // la foto originale
                {
                    string pathVera = Path.Combine(_session.CartellaOut, $"{bgt.Oe()}{nome}{bgt.Bg()}{stamp}{bgt.B()}");
                    // The original photo is decoded from its base64 form and saved only for
                    // effects that build the video from the real photo.
                    File.WriteAllBytes(pathVera, Convert.FromBase64String(fotoBase64));
                    _videoFotoVera = pathVera;
                }
                _videoFotoAi = pathAi;
                // A copy of the effect record with the event name inserted into the video prompt;
                // the cached record is not changed.
                _videoEffetto = voce with { VideoPrompt = ApplicaNomeEventoAlPrompt(voce.VideoPrompt) };
                _videoPerFinale = _session.PathFinale;
                // The sidecar records three lines (effect, AI file, original file or empty); RipristinaVideoAi
                // reads them back with paths relative to the photo's folder.
                File.WriteAllLines(_session.PathFinale + bgt.OF(), [effetto, Path.GetFileName(pathAi), _videoFotoVera == bgt.J() ? bgt.J() : Path.GetFileName(_videoFotoVera)]);
                // The button is shown later on the UI thread, and only if the same photo is still
                // showing and the template Tag still equals this effect.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_videoPerFinale == _session.PathFinale && ImgTemplate?.Tag is string tag && tag == effetto)
                        BtnCreaVideo.Visibility = Visibility.Visible;
                }));
            }
            catch (Exception ex) { AppLogger.Silent(bgt.Of(), ex); }
        }
        /// <summary>
        /// Does nothing if a valid video is already linked to the current photo or there is no
        /// final photo.
        /// </summary>
        private void RipristinaVideoAi()
        {
            if (VideoAiPerFotoCorrente || string.IsNullOrEmpty(_session.PathFinale)) return;
            string pathInfo = _session.PathFinale + bgt.OF();
            if (!File.Exists(pathInfo)) return;
            try
            {
                string[] righe = File.ReadAllLines(pathInfo);
                string? cartella = Path.GetDirectoryName(pathInfo);
                var voce = (PromptSyncService.CaricaDaCache(9) ?? [])
                    .FirstOrDefault(t => string.Equals(t.Nome, righe[0], StringComparison.OrdinalIgnoreCase));
                string pathAi = Path.Combine(cartella!, righe[1]);
                // Gives up without changing state when the effect is no longer in the cache, has
                // no engine, or the AI file is gone.
                if (voce == null || string.IsNullOrWhiteSpace(voce.VideoMotore) || !File.Exists(pathAi)) return;
                _videoEffetto = voce with { VideoPrompt = ApplicaNomeEventoAlPrompt(voce.VideoPrompt) };
                _videoFotoAi = pathAi;
                // The third line is optional; when it is missing or equals bgt.J(), there is no
                // original photo.
                _videoFotoVera = righe.Length > 2 && righe[2] != bgt.J() ? Path.Combine(cartella!, righe[2]) : bgt.J();
                _videoPerFinale = _session.PathFinale;
                AppLogger.Info(bgt.OG() + voce.Nome + bgt.nR());
            }
            catch (Exception ex) { AppLogger.Silent(bgt.Og(), ex); }
        }
        /// <summary>
        /// Returns bgt.J() when the setting that puts the name into effects is off; otherwise
        /// returns the trimmed event name.
        /// </summary>
        private string NomeEventoPerEffetti() // il nome dell'evento entra negli effetti AI solo se il festeggiato lo vuole: privacy è lui a scegliere
        {
            if (!AppConfig.NomeNegliEffetti) return bgt.J();
            return (_session.NomeEvento ?? bgt.J()).Trim();
        }
        private string ApplicaNomeEventoAlPrompt(string p) // segnaposto → nome evento; senza nome il segnaposto viene tolto
        {
            // Prompts without the placeholder are returned as they are, and a null prompt becomes
            // bgt.J().
            if (string.IsNullOrEmpty(p) || !p.Contains(bgt.bA())) return p ?? bgt.J();
            // In the name, each bgt.OH() is replaced by bgt.nR() before the name goes into the
            // prompt.
            string nome = NomeEventoPerEffetti().Replace(bgt.OH(), bgt.nR());
            // Without a name, the bgt.Oh() pattern removes the placeholder and the result is
            // trimmed.
            return nome != bgt.J() ? p.Replace(bgt.bA(), nome) : Regex.Replace(p, bgt.Oh(), bgt.J()).Trim();
        }
        private string TestoBtnCreaVideo() => Traduci(VideoAiPerFotoCorrente ? bgt.Oi() : bgt.OI());
        private string SottotitoloBtnCreaVideo() => VideoAiPerFotoCorrente ? bgt.OK() + Traduci(bgt.Ok()) : bgt.OJ() + Traduci(bgt.Oj());
        /// <summary>
        /// Moves the video button between the large result-action row and the compact right panel;
        /// returns early if it is already in the right place.
        /// </summary>
        private void SpostaBtnCreaVideo(bool grande)
        {
            if (BtnCreaVideo.Parent == (grande ? (Panel)PnlAzioniRisultato : RightPanel)) return;
            ((Panel)BtnCreaVideo.Parent).Children.Remove(BtnCreaVideo);
            if (grande)
            {
                BtnCreaVideo.Height = 110; BtnCreaVideo.MinWidth = 370; BtnCreaVideo.Margin = new Thickness(0, 0, 18, 0);
                PnlAzioniRisultato.Children.Insert(0, BtnCreaVideo);
            }
            else
            {
                // ClearValue removes the sizes set for the large layout, so the button falls back
                // to its style or default values.
                BtnCreaVideo.ClearValue(FrameworkElement.HeightProperty);
                BtnCreaVideo.ClearValue(FrameworkElement.MinWidthProperty);
                BtnCreaVideo.Margin = new Thickness(0, 0, 0, 6);
                RightPanel.Children.Add(BtnCreaVideo); // compresso: in fondo
            }
        }
        /// <summary>
        /// When the pack is not bought, the box is unchecked and the shop opens instead.
        /// </summary>
        private void ChkPackVideo_Click(object sender, RoutedEventArgs e)
        {
            if (!_packVideoAcquistato) { ChkPackVideo.IsChecked = false; AppLogger.Info(bgt.OL()); ApriShop(false, null); return; }
            var selezionato = ChkPackVideo.IsChecked;
            // An indeterminate (null) check state counts as false.
            AppConfig.MostraPackVideo = selezionato.GetValueOrDefault();
            AppLogger.Info(bgt.Ol() + AppConfig.MostraPackVideo);
            AggiornaBottoniPack(); // la lista va riletta
        }
        // adminpanel fest 
        private void DatiPubblicitari_TextChanged(object sender, TextChangedEventArgs args)
        {
            AggiornaEsempioFirma();
            PianificaAggiornamentoFesta();
        }
        private void ChkQrOpzioni_Click(object sender, RoutedEventArgs e)
        {
            AggiornaEsempioFirma();
            PianificaAggiornamentoFesta();
        }
        private void AggiornaEsempioFirma()
        {
            // Skips updates while guest data is loading, so filling the fields does not trigger
            // refreshes.
            if (_ospiteCaricando) return;
            // Leading '@' signs are removed so the prefix is not doubled.
            string instagram = TxtAdInstagram.Text.Trim().TrimStart('@');
            string tiktok = TxtAdTikTok.Text.Trim().TrimStart('@');
            string nome = TxtAdNome.Text.Trim();
            // The signature uses Instagram first, then the name, otherwise bgt.J().
            TxtEsFirma.Text = instagram.Length > 0 ? bgt.Om() + instagram : nome.Length > 0 ? bgt.OM() + nome : bgt.J();
            // The follow line uses Instagram first, then TikTok.
            string segui = instagram.Length > 0 ? bgt.ON() + instagram : tiktok.Length > 0 ? bgt.ON() + tiktok : bgt.J();
            TxtEsSegui.Text = Traduci(bgt.On()) + segui;
            // Options that are turned off stay visible but dimmed to 0.4.
            PnlQrCtaFrase.Opacity = ChkQrCta.IsChecked == true ? 1 : 0.4;
            PnlEsFirma.Opacity = ChkQrWm.IsChecked == true ? 1 : 0.4;
            BrdEsSegui.Opacity = ChkQrSegui.IsChecked == true ? 1 : 0.4;
        }
        private void BtnQrProva_Click(object sender, RoutedEventArgs e)
        {
            MostraQrProva();
        }
        private void BtnChiudiQrProva_Click(object sender, RoutedEventArgs e)
        {
            PnlQrProva.Visibility = Visibility.Collapsed;
        }
        private void AggiornaAnteprimaLogoQr() // di solito siamo in standby: in catalogo ha più senso mostrare qui il logo usato dal QR
        {
            string path = bgt.J();
            // Read errors are swallowed and the default path is kept.
            try { if (File.Exists(LastLogoFile)) path = File.ReadAllText(LastLogoFile).Trim(); } catch { /* annotazione locale: meglio default di exception */ }
            bool presente = path.Length > 0 && File.Exists(path);
            // Without a saved logo the preview shows the standby logo, or the AI logo if there is
            // no standby preview.
            ImgLogoPreview.Source = presente ? Photobooth.Services.BitmapHelper.CaricaSafe(path)
                                      : ImgLogoStandbyPreview?.Source ?? ImgLogoAI.Source;
            LblInfoLogo.Text = presente ? Traduci(bgt.Oo()) : Traduci(bgt.OO());
            BtnResetLogoQr.IsEnabled = presente;
        }
        /// <summary>
        /// Debounces the refresh: each call restarts the 700 ms timer, so the update runs only
        /// after edits pause. It does nothing while loading or when the party page is hidden.
        /// </summary>
        private void PianificaAggiornamentoFesta()
        {
            if (_ospiteCaricando || PageDatiPubblicitari.Visibility != Visibility.Visible) return;
            if (_ospiteTimer == null) { _ospiteTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) }; _ospiteTimer.Tick += OspiteTimer_Tick; }
            _ospiteTimer.Stop(); _ospiteTimer.Start();
        }
        private async Task AggiornaPannelloFestaAsync()
        {
            string contesto = bgt.nt();
            try
            {
                // Reads the check log only when _log reports that it exists within the fast
                // timeout; otherwise the list is empty.
                string[] righe = !_log.Exists(Portale.CheckTimeoutFast) ? [] : await File.ReadAllLinesAsync(_log.Path, Encoding.UTF8);
                var verifiche = new List<CheckLine>();
                // Only the last five non-blank lines are shown.
                foreach (string riga in righe.Where(x => !string.IsNullOrWhiteSpace(x)).TakeLast(5))
                {
                    DateTime quando = DateTime.Now;
                    string testo = bgt.J();
                    // The first 19 characters are parsed as a timestamp and the text starts at
                    // index 20. A line without a valid timestamp keeps the current time and the
                    // default text, so it is classified from that text and not from the line.
                    if (riga.Length >= 19 && DateTime.TryParseExact(riga[..19], bgt.Cr(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime letto))
                    { quando = letto; testo = riga[20..]; }
                    // Any of five markers marks the entry as an error; an error takes priority
                    // over the other keywords below.
                    bool errore = testo.Contains(bgt.OQ()) || testo.Contains(bgt.OR()) || testo.Contains(bgt.OS()) || testo.Contains(bgt.OT()) || testo.Contains(bgt.OU());
                    string chiave = errore ? bgt.Oq()
                        : testo.Contains(bgt.OV()) ? bgt.Or()
                        : testo.Contains(bgt.OW()) ? bgt.Os()
                        : testo.Contains(bgt.OX()) ? bgt.Ot()
                        : testo.Contains(bgt.OY()) ? bgt.OZ().Trim()
                        : bgt.OO();
                    verifiche.Add(new CheckLine { Icon = errore ? bgt.Pa() : bgt.OZ(), TextKey = chiave, Time = quando.ToString(bgt.Pb()), IsSuccess = !errore });
                }
                // Reversed so the newest check comes first.
                verifiche.Reverse();
                // When there are no entries the list falls back to the items returned by ListaVerificheVuota.
                ListaUltimeVerifiche.ItemsSource = verifiche.Count == 0 ? ListaVerificheVuota() : verifiche;
                // The generate button is green and enabled only when PortaleFile exists; otherwise
                // it is grey with an explanatory tooltip.
                BtnGeneraFesta.Background = File.Exists(PortaleFile) ? new SolidColorBrush(Color.FromRgb(63, 208, 143)) : Brushes.Gray;
                BtnGeneraFesta.IsEnabled = File.Exists(PortaleFile);
                BtnGeneraFesta.ToolTip = File.Exists(PortaleFile) ? null : Traduci(bgt.Pc());
                // Activating the party needs an event name; without one a tooltip explains why the
                // button is disabled.
                BtnAttivaFesta.IsEnabled = !string.IsNullOrWhiteSpace(_session.NomeEvento);
                BtnAttivaFesta.ToolTip = string.IsNullOrWhiteSpace(_session.NomeEvento) ? Traduci(bgt.Pd()) : null;
            }
            catch (Exception ex) { AppLogger.Silent(contesto, ex); }
        }
    }
}
