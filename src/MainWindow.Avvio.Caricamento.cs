/*
 * Startup for the main window runs here: the Loaded handler picks the kiosk or normal window,
 * restores the standby lock, settles the license or trial state, and then starts background update
 * checks, a startup report and the crash consent prompt. Timer handlers re-check the lock, refresh
 * the guest panel and reload credits. Network calls post form-encoded fields through the shared
 * _uploadHttp client and swallow all failures. Work that touches the UI is marshalled through
 * Dispatcher.
 */
using System.IO;
using System.Management;
using System.Net.Http;
using System.Printing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using QRCoder;
using DrawingColor = System.Drawing.Color;
using WpfColor = System.Windows.Media.Color;

namespace Photobooth
{
public partial class MainWindow : Window
{
    private async void Page_Loaded(object sender, RoutedEventArgs e)
    {
        Services.AppLogger.Info($"{Photobooth.Loc.Get("boot.loaded_in")}{_bootStopwatch.ElapsedMilliseconds}{Photobooth.Loc.Get("boot.ms")}");

        VerificaEsitoAggiornamento();
        CollegaTastieraETelecomando();

        Application.Current.SessionEnding += App_SessionEnding;

        VerificaCreditoPendente();

        // True only when no license key is stored and no trial file exists, so kiosk mode is
        // applied only if one of the two is present.
        bool senzaLicenza = string.IsNullOrWhiteSpace(LeggiFileDpapi(ChiaveLicenzaFile)) && !File.Exists(TrialFile);
        if (AppConfig.KioskMode && !senzaLicenza)
        {
            // If TryAutoLaunchKiosk() returns false, kiosk mode is switched off for this session and
            // the normal window path is taken instead.
            if (!TryAutoLaunchKiosk())
            {
                AppConfig.KioskMode = false;
                ApplicaFinestraNormale();
            }
            else
            {
                ApplyKiosk();
            }
        }
        else
        {
            ApplicaFinestraNormale();
        }

        InizializzaLingua();
        // L'elenco delle webcam si riempie subito: barra "pronto" e sessioni usano la scelta salvata.
        RicaricaElencoCamere();

        // The lock file alone is not enough: the lock screen is shown only if a PIN or a reopen
        // time was read back, otherwise the leftover lock is removed.
        if (File.Exists(StandbyBloccatoFile))
        {
            LeggiBloccoStandby();
            // Se era attivo il blocco automatico o c'è un PIN, mostra subito la schermata di blocco
            if (!string.IsNullOrEmpty(_pinAdmin) || _bloccoRiapre != null)
            {
                _standbyBloccato = true;
                // The idle timer is stopped so it cannot act while the forced lock screen is up.
                _idleTimer?.Stop();
                MostraSchermataAttesa(forzaMostra: true);
                Services.AppLogger.Info(Photobooth.Loc.Get("boot.blocco_attivato") +
                    (_bloccoRiapre.HasValue
                        ? apa.bgt.adU() + _bloccoRiapre.Value.ToString(Photobooth.Loc.Get("boot.blocco_riapre_at"))
                        : Photobooth.Loc.Get("boot.blocco_permanente")));
            }
            else
            {
                RimuoviBloccoStandby();
            }
        }

        // The key file is read again here. Without it, a server check runs: only apu.Recuperata
        // counts as active, and apu.EmailInviata shows the code-sent screen but leaves the license
        // inactive, so the trial or activation branch below still runs.
        bool licenzaAttiva = !string.IsNullOrWhiteSpace(LeggiFileDpapi(ChiaveLicenzaFile));
        if (!licenzaAttiva)
        {
            var risultatoAttivazione = await VerificaLicenzaAsync(apa.bgt.J());
            licenzaAttiva = risultatoAttivazione == apu.Recuperata;
            if (risultatoAttivazione == apu.EmailInviata) MostraAttivazioneCodiceInviato();
        }

        if (licenzaAttiva)
        {
            await ControllaLicenzaBackgroundAsync();
            AggiornaUiLicenza();
        }
        else if (File.Exists(TrialFile))
        {
            await AttivaProvaOnlineAsync(Photobooth.Loc.Get("boot.trial_title"), false, true, apa.bgt.J(), apa.bgt.J());
        }
        else
        {
            OverlayAttivazione.Visibility = Visibility.Visible;
        }

        Services.AppLogger.Info($"{Photobooth.Loc.Get("boot.ready_in")}{_bootStopwatch.ElapsedMilliseconds}{Photobooth.Loc.Get("boot.ms")}");

        AvviaRicontrolloBlocco();

        // This comes after the lock check, so a visible setup page grants admin access only when
        // the standby lock did not engage.
        if (PageSetup.Visibility == Visibility.Visible && !_standbyBloccato)
        {
            _adminSbloccato = true;
        }

        RipristinaOrariEFesta();
        _ = PosticipaAggiornamentoAsync();

        // With damaged program files the update starts directly on the UI dispatcher; otherwise
        // the new-version check runs on the thread pool.
        if (FileProgrammaRovinati)
            _ = Dispatcher.InvokeAsync(() => AvviaAggiornamento());
        else
            _ = Task.Run(ControllaNuovaVersioneAsync);

        _ = Task.Run(InviaReportAvvioAsync);

        // Finito l'avvio, un crash della sessione precedente chiede il consenso alla segnalazione
        // (in attesa lo rimanda al prossimo accesso al setup).
        ChiediConsensoCrash();
    }

    private async void OspiteTimer_Tick(object sender, EventArgs e)
    {
        // Stopping first makes each start of this timer produce a single refresh.
        _ospiteTimer.Stop();
        await AggiornaPannelloFestaAsync();
    }

    private async void TimerRicontrolloBlocco_Tick(object sender, EventArgs e)
    {
        // The post-increment compares the old count: while it is below 5 the next check comes in 2
        // minutes, then every MaxPackNormali minutes. From a count of 0, ticks one to five use 2
        // minutes.
        _timerRicontrolloBlocco.Interval = TimeSpan.FromMinutes(_ricontrolliBlocco++ < 5 ? 2 : MaxPackNormali);
        await RicontrollaLicenzaAsync();
    }

    private async void RicaricaStato(object sender, EventArgs e)
    {
        await AggiornaCreditiAsync();
    }

    private async Task<byte[]> OttieniAnteprimaAsync()
    {
        // Milliseconds left until the next preview is due. With the last capture at 10000, an
        // interval of 300 and now 10100, it waits 200 ms; a larger gap is capped at 500 ms.
        long attesa = _teleAnteprimaTick + _teleAnteprimaOgniMs - Environment.TickCount64;
        if (attesa > 0)
            await Task.Delay((int)Math.Min(attesa, 500)).ConfigureAwait(false);

        // The capture runs on the UI thread through the dispatcher, while the surrounding awaits
        // avoid capturing that context.
        return await Dispatcher.InvokeAsync(CatturaAnteprimaTelefono).Task.ConfigureAwait(false);
    }

    private async Task InviaReportAvvioAsync()
    {
        try
        {
            // The 20-second delay keeps the report away from the busy startup phase.
            await Task.Delay(TimeSpan.FromSeconds(20)).ConfigureAwait(false);
            var datiCrash = await Services.CrashReporter.RaccogliDiagnosticaAsync().ConfigureAwait(false);

            string infoRegistro = apa.bgt.J();
            // The registry read has its own try, so a failure keeps the default value and the
            // report is still sent.
            try
            {
                using var chiaveRegistro = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(apa.bgt.adV());
                infoRegistro = chiaveRegistro?.GetValue(apa.bgt.adv())?.ToString()?.Trim() ?? apa.bgt.J();
            }
            catch { }

            double memoriaGb = 0;
            try
            {
                // Divides by 1073741824 (2^30) and keeps one decimal: 17179869184 bytes gives
                // 16.0.
                memoriaGb = Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824.0, 1);
            }
            catch { }

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var campi = new Dictionary<string, string>();
            campi[apa.bgt.WW()] = _chiaveLicenza ?? apa.bgt.J();
            campi[apa.bgt.Ly()] = CalcolaMachineID();
            campi[apa.bgt.aAV()] = _isTrial ? apa.bgt.CI() : apa.bgt.Cw();
            campi[apa.bgt.aAT()] = AppVersion;
            campi[apa.bgt.aAt()] = RuntimeInformation.OSDescription;
            campi[apa.bgt.adW()] = infoRegistro;
            // Invariant culture keeps the decimal point as "." on every system locale.
            campi[apa.bgt.adw()] = memoriaGb.ToString(System.Globalization.CultureInfo.InvariantCulture);
            campi[apa.bgt.adX()] = JsonSerializer.Serialize(datiCrash);
            using var contenuto = new FormUrlEncodedContent(campi);
            await _uploadHttp.PostAsync(apa.bgt.adx(), contenuto, cts.Token).ConfigureAwait(false);
        }
        catch { }
    }

    private async Task AggiornaCreditiAsync()
    {
        try
        {
            // Waits 1.2 seconds, then allows 8 seconds for the request.
            await Task.Delay(1200);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var campi = new Dictionary<string, string>();
            campi[apa.bgt.WW()] = _chiaveLicenza;
            campi[apa.bgt.LX()] = apa.bgt.adY();
            using var contenuto = new FormUrlEncodedContent(campi);
            using var risposta = await _uploadHttp.PostAsync(apa.bgt.ady(), contenuto, cts.Token);
            // A non-success status leaves the current credits unchanged.
            if (!risposta.IsSuccessStatusCode)
                return;

            var radice = JsonDocument.Parse(await risposta.Content.ReadAsStringAsync()).RootElement;
            // A missing property leaves the credits as they were; a non-integer value throws
            // inside GetInt32 and is swallowed by the catch.
            if (radice.TryGetProperty(apa.bgt.hP(), out var crediti))
            {
                _creditiTotali = crediti.GetInt32();
                // The UI update goes through the dispatcher so it runs on the UI thread.
                Dispatcher.Invoke(AggiornaCreditiUi);
            }
        }
        catch { }
    }
}
}
