using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Photobooth.Services;

namespace Photobooth
{
    public partial class MainWindow
    {
        /// <summary>
        /// Each call replaces the timer, so activity restarts the countdown from zero. A timeout of
        /// zero or less disables idle entirely.
        /// </summary>
        private void ResetIdleTimer()
        {
            _idleTimer?.Stop();
            _idleTimer = null;
            if (_idleTimeoutSeconds <= 0) return;
            _idleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(_idleTimeoutSeconds) };
            _idleTimer.Tick += IdleTimer_Tick;
            _idleTimer.Start();
        }
        /// <summary>
        /// The IsLoaded guard stops the initial binding state from applying or undoing kiosk mode
        /// during startup.
        /// </summary>
        private void ChkKiosk_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || ChkKioskMode is null) return;
            bool attiva = ChkKioskMode.IsChecked == true;

            // Se l'admin prova ad attivare e non ha ancora visto la guida,
            // mostriamo il wizard. Se annulla, la checkbox rimane spenta
            // (azione annullata senza side-effect).
            if (attiva && !TryAutoLaunchKiosk())
            {
                ChkKioskMode.IsChecked = false;
                return;
            }

            // The setting is stored before applying. If ApplyKiosk or Restore throws, the error is
            // only logged and the stored value keeps the requested state.
            AppConfig.KioskMode = attiva;
            try
            {
                if (attiva) ApplyKiosk();
                else Restore();
                AggiornaStilePillolaKiosk(attiva);
                AppLogger.Info($"Kiosk cambiato da UI: {attiva}");
            }
            catch (Exception ex) { AppLogger.Warn($"Errore cambio kiosk: {ex.Message}"); }
        }

        /// <summary>
        /// In prima volta (flag <see cref="AppConfig.KioskWizardCompletato"/> = false),
        /// presenta una finestra di guida all'admin. Con "Si'" mostra il desktop
        /// e poi le istruzioni. Mostrata SOLO la prima volta: dopo, la scelta e'
        /// persistita e il kiosk si attiva/disattiva con la checkbox nuda.
        /// </summary>
        /// <returns>
        /// <c>true</c> se il kiosk puo' essere attivato (wizard completato O
        /// flag gia' settato). <c>false</c> se l'admin annulla la modale.
        /// </returns>
        internal bool TryAutoLaunchKiosk()
        {
            // After the first pass through the wizard, No and Yes both count as completed, so the
            // dialog never shows again.
            if (AppConfig.KioskWizardCompletato) return true;

            var msg = Traduci("Per non rischiare di restare bloccato nel kiosk all'avvio:\n" +
                "prima di attivare questa funzione, crea un utente Windows DEDICATO contenuto\n" +
                "(senza password) e un collegamento \"Win+D\" sul Desktop per tornare al desktop\n" +
                "in caso di assistenza.\n\n" +
                "Premi:\nANNULLA: per prima cosa, cliccare sul desktop che verra' mostrato,\npoi tornare a McBooth e premere di nuovo 'KIOSK' per completare la configurazione\n\nSI': per attivare il kiosk subito");
            var r = MessageBox.Show(msg,
                Traduci("Prima volta al kiosk Windows"), MessageBoxButton.YesNoCancel, MessageBoxImage.Information);
            // Only Cancel blocks activation. "No" activates without the desktop step or the
            // instructions.
            if (r == MessageBoxResult.Cancel) return false;

            // "Si'" lancia subito il comando "mostra desktop" e le istruzioni.
            if (r == MessageBoxResult.Yes)
            {
                // Kiosk behaviour is suspended while the shell command runs, so the desktop can
                // actually come to the front. The scope closes before the instructions box
                // appears.
                using (SuspendKioskForModal())
                {
                    try
                    {
                        // The shell folder identifier opens the shell's show-desktop command
                        // through the shell. A launch failure is logged and the wizard still goes
                        // on.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = @"shell:::{3080F90D-D7AD-11D9-BD98-0000947B0257}",
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warn($"Mostra desktop prima-kiosk fallito: {ex.Message}");
                    }
                }

                MessageBox.Show(
                    Traduci("Adesso, dal desktop, apri il prompt dei comandi (cmd) e dai il comando:\ncontrol userpasswords2\n\nNella finestra che si apre:\n  1) Togli la spunta a \"utenti devono inserire nome utente e password\"\n  2) Clicca Applica: Windows ti chiede la password dell'utente corrente - inseriscila\n  3) Nella nuova finestra seleziona l'utente dedicato per il chiosco (quello senza password)\n  4) Inserisci la password dell'utente selezionato"),
                    Traduci("Prima volta al kiosk Windows"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            AppConfig.KioskWizardCompletato = true;
            return true;
        }

        private void AggiornaStilePillolaKiosk(bool attivo)
        {
            if (ChkKioskMode is null) return;
            ChkKioskMode.Foreground = attivo
                ? new SolidColorBrush(Color.FromRgb(242, 204, 0))
                : new SolidColorBrush(Color.FromRgb(68, 68, 68));
            ChkKioskMode.Background = attivo
                ? new SolidColorBrush(Color.FromRgb(40, 32, 0))
                : new SolidColorBrush(Color.FromRgb(28, 31, 48));
        }

        /// <summary>
        /// Returns true only if the Run value exists and is not blank. Any registry error counts as
        /// absent.
        /// </summary>
        private static bool EsisteVoceAutoLaunchRun()
        {
            try
            {
                using var rk = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", false);
                var v = rk?.GetValue("McBoothAutoLaunch") as string;
                return v is not null && !string.IsNullOrWhiteSpace(v);
            }
            catch { return false; }
        }
    }
}
