/*
 * Asks the licence server to restore a trial tied to the typed email and a target machine ID, then
 * shows the result: the active panel once the temporary event downloads, or the trial panel with
 * an error or status message.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;

// Helpers finestra: online activation / restore trial.
namespace Photobooth
{
    public partial class MainWindow
    {
        private async System.Threading.Tasks.Task DownloadTrialRestore(string machineName, string machineIdTarget) {
            var emailRichiesta = TxtTrialEmail?.Text?.Trim() ?? "";
            var emailNormalizzata = NormalizzaEmail(emailRichiesta);
            // An empty or unnormalizable email ends the call with no request and no message.
            if (string.IsNullOrEmpty(emailNormalizzata)) return;
            try {
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
                var payload = new Dictionary<string, string> {
                    ["action"] = apa.bgt.akb(),
                    ["licenseKey"] = _chiaveLicenza ?? "",
                    ["machineId"] = CalcolaMachineID(),
                    [apa.bgt.akC()] = machineIdTarget,
                    [apa.bgt.akc()] = emailNormalizzata
                };
                using var content = new FormUrlEncodedContent(payload!);
                using var resp = await _uploadHttp.PostAsync(apa.bgt.ks(), content, cts.Token);
                var text = await resp.Content.ReadAsStringAsync();
                // The body must be a JSON object; anything else throws into the catch, while a
                // literal null leaves ok null and falls through to the status branch.
                var ok = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(text);
                // Caso 1: trial ripristinato, scarica la festa temporanea
                if (ok != null && ok.TryGetValue(apa.bgt.Jb(), out var okEl) && okEl.GetBoolean()) {
                    Services.AppLogger.Info(apa.bgt.akD() + machineName + apa.bgt.ahN() + machineIdTarget + apa.bgt.akd());
                    var (confOk, confErr) = await TryDownloadFestaTemporaneaAsync(_chiaveLicenza ?? "");
                    if (confOk) {
                        Dispatcher.Invoke(MostraPanelAttiva);
                    } else {
                        Dispatcher.Invoke(() => MostraTrialPanel(confErr));
                    }
                    return;
                }
                // Caso 2: esito dal campo status
                var status = ok?.TryGetValue(apa.bgt.aFI(), out var statusEl) == true ? statusEl.GetString() ?? apa.bgt.tw() : apa.bgt.tw();
                string msg;
                if (status == apa.bgt.akE()) {
                    msg = Txt(apa.bgt.akG());
                } else if (status == apa.bgt.ake()) {
                    msg = Txt(apa.bgt.akg());
                } else if (status == apa.bgt.akF()) {
                    msg = Txt(apa.bgt.akH());
                } else if (status == apa.bgt.KM()) {
                    msg = Txt(apa.bgt.akh());
                } else if (status == apa.bgt.Km()) {
                    msg = Txt(apa.bgt.akI());
                } else if (status == apa.bgt.akf()) {
                    msg = Txt(apa.bgt.aki());
                } else {
                    // Unknown statuses are inserted into a message template as its first argument,
                    // so the user still sees the raw value.
                    msg = string.Format(Txt(apa.bgt.akJ()), status);
                }
                Dispatcher.Invoke(() => MostraTrialPanel(msg));
            } catch (Exception ex) {
                Services.AppLogger.Warn(apa.bgt.akj() + ex.Message);
                Dispatcher.Invoke(MostraPanelAttiva);
            }
        }
    }
}
