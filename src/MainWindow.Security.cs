/*
 * Keeps a per-user machine identifier, encrypts license secrets with DPAPI, checks trial expiry,
 * verifies whether an update was applied, and shows update progress windows. The readers
 * (LeggiRegistroDpapi, LeggiFileDpapi) fetch a raw value and pass it to DecifraDpapi, which
 * decrypts prefixed text and returns unprefixed text unchanged. The readers then rewrite
 * unprefixed values through CifraDpapi, so later reads find ciphertext. The two update windows and
 * ChiudiProgressoAggiornamento share the _updateProgressWin and _updateProgressTxt fields, so only
 * the most recently opened window is tracked for closing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Photobooth.Services;

namespace Photobooth
{
    public partial class MainWindow
    {
        // ============================================================
        // MACHINE ID (HKCU, con migrazione dal vecchio file)
        // ============================================================
        internal static string CalcolaMachineID()
        {
            // Lookup order is the registry value, then the legacy file (moved into the registry
            // and deleted), then a fresh GUID saved to the registry. At each stage, values shorter
            // than six characters are ignored and lookup falls through to the next source.
            try
            {
                // CreateSubKey opens the key or creates it when absent, so the SetValue calls
                // below always have a key to write into.
                using var key = Registry.CurrentUser.CreateSubKey(VariabiliSegrete.RegistryKLIPath);
                var salvato = key?.GetValue(VariabiliSegrete.RegistryMachineIdValue) as string;
                if (!string.IsNullOrWhiteSpace(salvato) && salvato.Length >= 6) return salvato;
                if (File.Exists(MachineIdFile))
                {
                    var daFile = File.ReadAllText(MachineIdFile).Trim();
                    if (daFile.Length >= 6)
                    {
                        // The value is copied into the registry before the file is removed, so a
                        // failed delete only leaves a file that the registry value overrides on
                        // later calls.
                        key?.SetValue(VariabiliSegrete.RegistryMachineIdValue, daFile);
                        try { File.Delete(MachineIdFile); } catch { }
                        return daFile;
                    }
                }
                // A new ID is an upper-cased GUID rendered with the format held in
                // VariabiliSegrete, then persisted so later calls return the same value.
                var nuovo = Guid.NewGuid().ToString(VariabiliSegrete.MachineIdGuidFormat).ToUpperInvariant();
                key?.SetValue(VariabiliSegrete.RegistryMachineIdValue, nuovo);
                return nuovo;
            }
            catch
            {
                // On any registry or file error a random ID is returned without being stored, so
                // two calls can disagree; HmacSign keys on this ID, so signatures made with one
                // value will not verify under another.
                return Guid.NewGuid().ToString(VariabiliSegrete.MachineIdGuidFormat).ToUpperInvariant();
            }
        }

        // ============================================================
        // SCADENZA TRIAL: avviso 24h / scaduta
        // ============================================================
        private void ControllaScadenzaTrial()
        {
            // A trial with DateTime.MaxValue as its expiry never expires, so neither the warning
            // nor the expired screen is shown.
            if (!_isTrial) return;
            if (_trialExpires == DateTime.MaxValue) return;
            // Example: expiry 30 hours ahead gives TotalHours 30, which returns at the 24-hour
            // check; expiry 10 hours ahead shows the warning; a negative remainder shows the
            // expired screen.
            var residuo = _trialExpires.ToUniversalTime() - DateTime.UtcNow;
            if (residuo.TotalSeconds <= 0)
            {
                // The expired screen has no shown-flag, so it is invoked again on every call after
                // expiry.
                Dispatcher.Invoke(new Action(MostraTrialScaduta));
                return;
            }
            if (residuo.TotalHours > 24 || _trialWarning24hShown) return;
            // The flag is set before invoking the warning so it appears once for the lifetime of
            // this window instance.
            _trialWarning24hShown = true;
            Dispatcher.Invoke(new Action(MostraAvvisoScadenzaTrial));
        }

        // ============================================================
        // CHIAVE LICENZA: FILE LOCALE (machine-specific via DPAPI)
        // ============================================================

        // Helper DPAPI: protegge/decifra stringhe legate alla macchina corrente.
        // Una stringa cifrata su PC A NON si decifra su PC B -> c'e' tracciamento sia per i trial
        // (solo file locale) sia per le licenze paid (file + registro + progettoID).
        // Lo scope e' CurrentUser perche' il progetto gira come normale utente (non SYSTEM);
        // i segreti sono salvati in HKCU + AppData\Roaming dell'utente corrente.
        //
        // Difesa-in-profondità: oltre a DPAPI di per sé (hwid-bound), aggiungiamo una
        // stringa "entropy" hardcoded. Cosi' un attaccante può massivamente clonare il
        // PC (export registry+AppData) ma senza questa app non potrà nemmeno provare a
        // decifrare la chiave licenza, perche' anche lo scope DPAPI sarebbe lo stesso ma
        // l'entropy gli serve disperatamente da estrarre dal binario.
        private static readonly byte[] _dpapiEntropy = VariabiliSegrete.DpapiEntropy;

        /// <summary>Cifra una stringa con DPAPI.</summary>
        private static string CifraDpapi(string? plain)
        {
            // Null or empty input is returned unchanged, with no prefix, so callers store it as
            // is.
            if (string.IsNullOrEmpty(plain)) return plain;
            try
            {
                var bytes = Encoding.UTF8.GetBytes(plain);
                var prot  = ProtectedData.Protect(bytes, _dpapiEntropy, DataProtectionScope.CurrentUser);
                // The prefix marks ciphertext, letting DecifraDpapi and both readers distinguish
                // encrypted values from legacy plain text.
                return DpapiPrefix + Convert.ToBase64String(prot);
            }
            catch (Exception exCp) { AppLogger.Warn(VariabiliSegrete.CifraturaFallita + exCp.Message); return plain; }  // fallback non cifrato
        }

        /// <summary>Decifra una stringa DPAPI.</summary>
        private static string? DecifraDpapi(string? cipher)
        {
            if (string.IsNullOrEmpty(cipher)) return cipher;
            // Unprefixed text is returned as-is and treated as plain; the calling reader is
            // responsible for re-encrypting it.
            if (!cipher.StartsWith(DpapiPrefix))
            {
                // Non cifrato (migration automatica da versioni vecchie)
                return cipher;
            }
            try
            {
                // The first six characters are dropped before Base64 decoding; a malformed payload
                // or a value protected for another user ends in the catch below.
                var bytes = Convert.FromBase64String(cipher.Substring(6));
                var plain = ProtectedData.Unprotect(bytes, _dpapiEntropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception exCp)
            {
                AppLogger.Warn(VariabiliSegrete.DecifraturaFallitaPrefix + exCp.Message + VariabiliSegrete.DecifraturaFallitaSuffixInvalidato);
                // Null means the stored value is unusable; callers treat it the same as a missing
                // value.
                return null;
            }
        }

        // --- Registry (HKCU — scrivibile da utente standard) ---
        private static string? LeggiRegistroDpapi()
        {
            try
            {
                // HKCU: scoped per-utente — un utente standard può leggere/scrivere senza admin
                using var key = Registry.CurrentUser.OpenSubKey(VariabiliSegrete.RegistryKLIPath);
                // A missing key or missing value yields null, which is returned directly without
                // attempting decryption.
                var raw = key?.GetValue(VariabiliSegrete.RegistryValueKey) as string;
                if (string.IsNullOrEmpty(raw)) return raw;
                var plain = DecifraDpapi(raw);   // decifra o migra plain-text automaticamente
                // Migrazione: se era plain-text (no prefisso), cifralo dopo la lettura
                if (plain != null && !raw.StartsWith(DpapiPrefix))
                    ScriviInRegistroDpapi(plain);
                // After migration the plain value is still returned, so callers never see the
                // encrypted form.
                return plain;
            }
            catch (Exception exCp) { AppLogger.Warn(VariabiliSegrete.RegistroLetturaFallita + exCp.Message); return null; }
        }

        /// <summary>
        /// Stores the value encrypted under the same registry name LeggiRegistroDpapi reads; errors
        /// are logged and swallowed, so callers cannot tell whether the write succeeded.
        /// </summary>
        private static void ScriviInRegistroDpapi(string value)
        {
            try
            {
                // HKCU: scoped per-utente — un utente standard può leggere/scrivere senza admin
                using var key = Registry.CurrentUser.CreateSubKey(VariabiliSegrete.RegistryKLIPath);
                key?.SetValue(VariabiliSegrete.RegistryValueKey, CifraDpapi(value) ?? value);
            }
            catch (Exception exCp) { AppLogger.Warn(VariabiliSegrete.RegistroScritturaFallita + exCp.Message); }
        }

        // --- File (AppData, cifrato) ---
        private static void ScriviFileDpapi(string value, string path)
        {
            // Failures are only logged, so callers such as trial activation carry on even when the
            // key file could not be written.
            try { AppPaths.ScriviAtomico(path, CifraDpapi(value) ?? value); }
            catch (Exception exCp) { AppLogger.Warn(VariabiliSegrete.ScritturaFileFallitaPrefix + exCp.Message); }
        }

        /// <summary>
        /// File counterpart of LeggiRegistroDpapi: a missing file, an empty or whitespace-only
        /// file, or an undecryptable value all return null.
        /// </summary>
        private static string? LeggiFileDpapi(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var raw = File.ReadAllText(path).Trim();
                if (string.IsNullOrEmpty(raw)) return null;
                var plain = DecifraDpapi(raw);
                // Plain-text content is rewritten encrypted through ScriviFileDpapi, so the next
                // read takes the decryption path.
                if (plain != null && !raw.StartsWith(DpapiPrefix))
                    ScriviFileDpapi(plain, path);   // migra plain-text a cifrato
                return plain;
            }
            catch (Exception exCp) { AppLogger.Warn(VariabiliSegrete.LetturaFileFallitaPrefix + exCp.Message); return null; }
        }

        /// <summary>
        /// Salva la chiave precedente su un file secondario cifrato DPAPI,
        /// solo se scade fra più di 7 giorni.
        /// </summary>
        private void SalvaChiavePrecedente(string ch, string scadenza)
        {
            if (string.IsNullOrEmpty(ch)) return;
            // An unparsable expiry date skips saving silently, without the log entry used for near
            // expiries.
            if (!DateTime.TryParse(scadenza, out var exp)) return;
            // Example: an expiry five days from now is skipped and logged; one ten days out is
            // written to the secondary file.
            if (exp <= DateTime.UtcNow.AddDays(7))   // mantieni solo se scade oltre 7gg
            {
                AppLogger.Info(VariabiliSegrete.ChiavePrecedenteSaltataPrefix + scadenza + VariabiliSegrete.ChiavePrecedenteSaltataSuffix);
                return;
            }
            try
            {
                // Cifrata DPAPI: legata alla macchina corrente.
                AppPaths.ScriviAtomico(ChiaveLicenzaPrevFile, CifraDpapi(ch) ?? ch);
            }
            catch (Exception exCp) { AppLogger.Warn(VariabiliSegrete.ScritturaPrecedenteFallitaPrefix + exCp.Message); }
        }

        /// <summary>
        /// Legge la chiave dal file secondario (se decifrabile).
        /// </summary>
        private static string? LeggiChiavePrecedente() => LeggiFileDpapi(ChiaveLicenzaPrevFile);

        /// <summary>Cancella il file della chiave precedente (dopo uso non necessario).</summary>
        private static void CancellaChiavePrecedente()
        {
            // Missing file or delete errors are ignored; a remaining file is still read back
            // through LeggiChiavePrecedente.
            try { if (File.Exists(ChiaveLicenzaPrevFile)) File.Delete(ChiaveLicenzaPrevFile); } catch { /* best-effort */ }
        }

        // ============================================================
        // AGGIORNAMENTI: verifica esito e finestre di avanzamento
        // ============================================================
        private static void VerificaEsitoAggiornamento()
        {
            try
            {
                // The marker file holds the version the update was expected to install; no marker
                // means no update is pending verification.
                if (!File.Exists(SegnoAggiornamento)) return;
                var attesa = File.ReadAllText(SegnoAggiornamento).Trim();
                // The marker is deleted before the comparison, so each update is checked once even
                // if the logging below fails.
                File.Delete(SegnoAggiornamento);
                var corrente = Assembly.GetExecutingAssembly().GetName().Version;
                // Example: marker 2.3.0 with running 2.3.1 counts as success; running 2.2.9, or a
                // marker that does not parse as a Version, falls through to the warning path.
                if (Version.TryParse(attesa, out var richiesta) && corrente != null && corrente.CompareTo(richiesta) >= 0)
                {
                    AppLogger.Info(VariabiliSegrete.AggiornamentoRiuscitoPrefix + attesa + VariabiliSegrete.AggiornamentoRiuscitoSuffix);
                    return;
                }
                AppLogger.Warn($"{VariabiliSegrete.AggiornamentoNonApplicatoPrefix}{attesa}{VariabiliSegrete.AggiornamentoVersioneCorrente}{corrente}");
                // On failure the tail of the installer log is copied into the application log.
                LogRegistroSetup();
            }
            catch (Exception exCp) { AppLogger.Silent(VariabiliSegrete.VerificaAggiornamentoFallita, exCp); }
        }

        private static void LogRegistroSetup()
        {
            try
            {
                if (!File.Exists(RegistroSetup))
                {
                    AppLogger.Warn(VariabiliSegrete.RegistroSetupMancante);
                    return;
                }
                var righe = File.ReadAllLines(RegistroSetup);
                AppLogger.Warn($"{VariabiliSegrete.RegistroSetupRighePrefix}{righe.Length}{VariabiliSegrete.RegistroSetupRigheSuffix}");
                // Example: a 100-line log skips 60 and logs the last 40; a 10-line log skips none.
                foreach (var riga in righe.Skip(Math.Max(0, righe.Length - 40)))
                    AppLogger.Info(VariabiliSegrete.RegistroSetupRigaPrefix + riga);
            }
            catch (Exception exCp) { AppLogger.Silent(VariabiliSegrete.RegistroSetupLetturaFallita, exCp); }
        }

        /// <summary>
        /// Opens a maximized, topmost, borderless window for the download phase. The returned
        /// Progress&lt;int&gt; captures the current synchronization context at construction, so
        /// reports from background code reach AggiornaTestoProgresso on this thread.
        /// </summary>
        private IProgress<int> MostraProgressoAggiornamento()
        {
            _updateProgressTxt = new TextBlock
            {
                Foreground          = Brushes.White,
                FontSize            = 22,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
                Text                = T("txt.updateDownloading")
            };
            _updateProgressWin = new Window
            {
                WindowStyle   = WindowStyle.None,
                Background    = new SolidColorBrush(Color.FromRgb(13, 15, 24)),
                WindowState   = WindowState.Maximized,
                ResizeMode    = ResizeMode.NoResize,
                Topmost       = true,
                ShowInTaskbar = false,
                Content       = _updateProgressTxt
            };
            // A failed Show is ignored; progress reports still update the text block even though
            // no window is visible.
            try { _updateProgressWin.Show(); } catch { }
            return new Progress<int>(AggiornaTestoProgresso);
        }

        /// <summary>
        /// Shows a smaller centred window owned by the main window for the install phase, with no
        /// progress reporter; it overwrites the shared fields that ChiudiProgressoAggiornamento
        /// closes.
        /// </summary>
        private void MostraAttesaAggiornamento()
        {
            _updateProgressTxt = new TextBlock
            {
                Foreground        = Brushes.White,
                FontSize          = FpsMinimi,
                TextAlignment     = TextAlignment.Center,
                TextWrapping      = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(30),
                Text              = T("txt.updateInstalling")
            };
            _updateProgressWin = new Window
            {
                WindowStyle           = WindowStyle.None,
                Background            = new SolidColorBrush(Color.FromRgb(13, 15, 24)),
                Width                 = 820,
                Height                = 260,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode            = ResizeMode.NoResize,
                ShowInTaskbar         = false,
                Owner                 = this,
                Content               = _updateProgressTxt
            };
            try { _updateProgressWin.Show(); } catch { }
        }

        /// <summary>
        /// Closes whichever progress window is tracked and clears both fields, so a repeated call
        /// does nothing and later reports have no stored text block through these fields.
        /// </summary>
        private void ChiudiProgressoAggiornamento()
        {
            try { _updateProgressWin?.Close(); } catch { }
            _updateProgressWin = null;
            _updateProgressTxt = null;
        }

        /// <summary>
        /// Shows a completion banner at the top of the main window for five seconds; it is only
        /// added when the window's Content is a Grid.
        /// </summary>
        private void MostraToastAggiornamentoCompletato()
        {
            try
            {
                var toast = new TextBlock
                {
                    Text                = T("txt.updateCompleted"),
                    Background          = new SolidColorBrush(Color.FromArgb(230, MaxPackNormali, 30, 20)),
                    Foreground          = Brushes.LightGreen,
                    Padding             = new Thickness(FpsMinimi, 12, FpsMinimi, 12),
                    FontSize            = EffettiTapTolleranza,
                    FontWeight          = FontWeights.SemiBold,
                    TextWrapping        = TextWrapping.Wrap,
                    MaxWidth            = 480,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Top,
                    Margin              = new Thickness(0, 30, 0, 0)
                };
                var root = Content as Grid;
                if (root != null)
                {
                    // The high Z-index places the toast above the other children of the root grid.
                    Panel.SetZIndex(toast, 9999);
                    root.Children.Add(toast);
                    var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                    t.Tick += (_, _) =>
                    {
                        // Stopping inside Tick makes the timer fire once, and the toast is then
                        // removed from the grid it was added to.
                        t.Stop();
                        root.Children.Remove(toast);
                    };
                    t.Start();
                }
            }
            catch (Exception exCp) { AppLogger.Warn(VariabiliSegrete.ToastAggiornamentoFallito + exCp.Message); }
        }
    }
}
