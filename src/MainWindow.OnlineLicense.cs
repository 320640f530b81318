/*
 * Tells the licence server, as a best effort, that this machine holds the current key temporarily,
 * posting the key, machine ID and licence hash as a form.
 */
using System;
using System.Collections.Generic;
using System.Windows;

// Helpers finestra: online activation / restore trial.
namespace Photobooth
{
    public partial class MainWindow
    {
        // =====================================================================
        //  LICENZA
        // =====================================================================

        private async System.Threading.Tasks.Task ActivateUploadTemporary(int timeoutSec) {
            try {
                // Sends nothing when no key is set or its hash cannot be computed.
                if (string.IsNullOrEmpty(_chiaveLicenza)) return;
                var licenzaHash = CalcolaHashLicenza();
                if (string.IsNullOrEmpty(licenzaHash)) return;
                var payload = new Dictionary<string, string> {
                    ["action"] = "activate_temporary",
                    ["licenseKey"] = _chiaveLicenza,
                    ["machineId"] = CalcolaMachineID(),
                    ["licenseHash"] = licenzaHash
                };
                // The timeout bounds the whole post; when it expires PostAsync throws and the
                // catch below logs it.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec));
                using var content = new System.Net.Http.FormUrlEncodedContent(payload!);
                // The response is disposed without reading its status or body; only exceptions are
                // noticed, logged at Info level and never rethrown to the caller.
                using var resp = await _uploadHttp.PostAsync(apa.bgt.ks(), content, cts.Token);
            } catch (Exception ex) { Services.AppLogger.Info($"[LIC] Upload temporaneo ignorato: {ex.Message}"); }
        }
    }
}
