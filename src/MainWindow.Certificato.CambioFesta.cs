using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Net.Http;
using System.Net.Http.Json;
using System.Printing;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using QRCoder;
using Winforms = System.Windows.Forms;
using DrawingColorPalette = System.Drawing.Imaging.ColorPalette;
using DrawingPixelFormat = System.Drawing.Imaging.PixelFormat;
using DrawingBitmapData = System.Drawing.Imaging.BitmapData;
using Luxand;
using Photobooth.Services;
using Microsoft.Win32;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaImage = System.Windows.Controls.Image;
using MediaPixelFormats = System.Windows.Media.PixelFormats;

namespace Photobooth
{
    public partial class MainWindow
    {
        /// <summary>
        /// Verifica se il certificato attivo deve passare a una nuova grafica festa.
        /// Se l'utente accetta, il certificato viene disattivato in locale e salvato,
        /// poi l'interfaccia viene sbloccata per il rinnovo.
        /// </summary>
        private async Task ControllaCambioGraficaFestaCertificatoAsync(string? festaNuova)
        {
            // The field is read once into a local so every later step works on the same
            // certificate, even if the field changes while the dialog is awaited.
            var cert = _certificato;
            if (cert == null || !cert.Attivo) return;
            // A null theme never matches, so it always leads to the prompt; the comparison ignores
            // case.
            if (festaNuova != null &&
                string.Equals(cert.FestaGrafica, festaNuova, StringComparison.OrdinalIgnoreCase))
                return;

            // When the theme equals Loc.Not the certificate name is shown in its place.
            var festaAttuale = cert.FestaGrafica != Photobooth.Loc.Not ? cert.FestaGrafica : cert.Nome;
            var confermato = await ConfermaAsync(
                Traduci(Photobooth.Loc.C(119)!),
                string.Format(Traduci(Photobooth.Loc.C(120)!), festaAttuale),
                Traduci(Photobooth.Loc.C(121)!),
                Traduci(Photobooth.Loc.C(122)!)
            );
            if (!confermato) return;

            // The flag is cleared before saving, so the certificate stays deactivated in memory
            // even if the save fails.
            cert.Attivo = false;
            AppLogger.Info(Photobooth.Loc.C(123)! + festaAttuale + Photobooth.Loc.C(124)!);
            // A failed save is only logged; the renewal UI is still unlocked and the badge
            // redrawn.
            try { cert.Salva(); }
            catch (Exception ex) { AppLogger.Warn(Photobooth.Loc.C(314)! + ex.Message); }
            // Unlocking comes before the redraw so the badge reflects the inactive state.
            SbloccaUiPerRinnovoCertificato();
            DisegnaBollino();
        }

        // ======================================================================================
        //  RICHIESTA LICENZA — chiamata POST al server. Torna il dizionario dei campi in caso
        //  di successo o null se la chiamata e' fallita per qualunque motivo (rete, DNS,
        //  timeout, risposta non valida).
        // ======================================================================================
        private async Task<Dictionary<string, JsonElement>?> OttieniLicenzaFresteAsync()
        {
            try
            {
                // Timeout stretto: se la rete e' lenta vogliamo scendere velocemente nello stato
                // offline invece di bloccare la UI.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                using var content = new FormUrlEncodedContent(ParametriRichiestaLicenza());
                // The token covers only the send and response headers; reading the body below runs
                // without it.
                using var rep = await _uploadHttp.PostAsync(LicenzeEndpoint, content, cts.Token);
                var json = await rep.Content.ReadAsStringAsync();
                // A literal JSON null deserializes to null, which is returned as is without
                // updating the last-response time.
                var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);

                // Il server ha risposto: registriamo l'ora dell'ultima risposta valida.
                if (dict != null) _ultimaRispostaServerLicenzeUtc = DateTime.UtcNow;
                return dict;
            }
            catch (Exception ex)
            {
                // Invalid JSON and cancellation also land here, so every failure returns null.
                AppLogger.Warn($"licenze: chiamata al server fallita ({ex.GetType().Name}: {ex.Message}). Modalita offline: {(_internet.IsOnline ? "considerata online" : "offline reale")}");
                return null;
            }
        }
    }
}
