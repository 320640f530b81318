/*
 * Uploads an advertising logo and event files to remote storage, charges credits for paid
 * operations, and applies a chosen frame to the current session. Each upload has two steps: a
 * service request returns a destination address, an optional content-disposition value and a
 * public address, and the file bytes are then sent to that destination with PUT. Credit charging
 * works on shared fields (_creditiTotali, _creditiEvento, _sfondoEvento, the pending-credit flag
 * and the trial allowance) and refreshes the UI through Dispatcher.Invoke. Both frame methods mark
 * the choice as manual, refresh the frame list, then set the session frame.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Management;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Wpf;
using Photobooth.Services;
using Microsoft.Win32;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;

namespace Photobooth;

public partial class MainWindow : System.Windows.Window
{
    private async Task CaricaLogoPubblicitaAsync(string localPath)
    {
        // Without a license key or an existing file the method only logs and returns, so no
        // request is made.
        if (string.IsNullOrEmpty(_chiaveLicenza) || !File.Exists(localPath))
        {
            AppLogger.Info(apa.bgt.aLS());
            return;
        }

        try
        {
            // The extension is lower-cased without its dot, any value outside the three accepted
            // ones falls back to the first, and the third is then mapped to the second, so only
            // two values reach the request.
            string estensione = Path.GetExtension(localPath).TrimStart('.').ToLowerInvariant();
            if (estensione != apa.bgt.hH() && estensione != apa.bgt.agk() && estensione != apa.bgt.aLs())
            {
                estensione = apa.bgt.hH();
            }
            if (estensione == apa.bgt.aLs())
            {
                estensione = apa.bgt.agk();
            }

            // The escaped license key and the normalized extension are appended to the request
            // address, and the request is cancelled after 10 seconds.
            string url = apa.bgt.aGn() + Uri.EscapeDataString(_chiaveLicenza) + apa.bgt.aGO() + estensione;
            using var ctsRichiesta = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var risposta = await _uploadHttp.GetAsync(url, ctsRichiesta.Token);
            if (!risposta.IsSuccessStatusCode)
            {
                AppLogger.Warn($"{apa.bgt.aLT()}{(int)risposta.StatusCode}");
                return;
            }

            var root = JsonDocument.Parse(await risposta.Content.ReadAsStringAsync()).RootElement;
            // Both the upload and logo properties are required and a missing one ends the method
            // silently, while the disposition property is optional and defaults to the same
            // fallback string.
            if (!root.TryGetProperty(apa.bgt.aGp(), out var uploadEl) || !root.TryGetProperty(apa.bgt.aGQ(), out var logoEl))
            {
                return;
            }

            string uploadUrl = uploadEl.GetString() ?? apa.bgt.J();
            string logoUrl = logoEl.GetString() ?? apa.bgt.J();
            string disposition = root.TryGetProperty(apa.bgt.aGT(), out var dispositionEl)
                ? dispositionEl.GetString() ?? apa.bgt.J()
                : apa.bgt.J();

            byte[] dati = await File.ReadAllBytesAsync(localPath);
            using var contenuto = new ByteArrayContent(dati);
            // The media type depends on the extension: the first accepted value gets one type and
            // the other value gets the second.
            contenuto.Headers.ContentType = new MediaTypeHeaderValue(estensione == apa.bgt.hH() ? apa.bgt.aGr() : apa.bgt.aGs());
            if (!string.IsNullOrEmpty(disposition))
            {
                // TryAddWithoutValidation sends the disposition string exactly as the service
                // returned it.
                contenuto.Headers.TryAddWithoutValidation(apa.bgt.aGt(), disposition);
            }

            using var richiesta = new HttpRequestMessage(HttpMethod.Put, uploadUrl) { Content = contenuto };
            using var ctsUpload = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var rispostaUpload = await _uploadHttp.SendAsync(richiesta, ctsUpload.Token);
            if (!rispostaUpload.IsSuccessStatusCode)
            {
                AppLogger.Warn($"{apa.bgt.aLt()}{(int)rispostaUpload.StatusCode}");
                return;
            }

            // The logo address is stored only after a successful upload, and writing it to disk is
            // best-effort so that a write failure does not stop the profile from being sent.
            _adLogoUrl = logoUrl;
            try
            {
                File.WriteAllText(AdLogoUrlFile, logoUrl);
            }
            catch
            {
            }

            await InviaProfiloAsync();
            AppLogger.Info(apa.bgt.aLU() + logoUrl);
            // BeginInvoke queues the rescheduling on the UI thread without waiting for it.
            Dispatcher.BeginInvoke(new Action(PianificaAggiornamentoFesta));
        }
        catch (Exception ex)
        {
            // Timeouts, HTTP errors and malformed JSON all end here as a warning and are not
            // rethrown.
            AppLogger.Warn(apa.bgt.aLu() + ex.Message);
        }
    }

    /// <summary>
    /// If no target is supplied, one is requested first, and the whole file is then read into
    /// memory and passed to the retrying upload; errors from these calls propagate to the caller.
    /// </summary>
    private async Task<string> CaricaFileAsync(string filePath, UploadTarget pronto = null)
    {
        if (pronto == null)
        {
            pronto = await RichiediPostoCaricamentoAsync();
        }

        string uploadUrl = pronto.UploadUrl;
        string qrUrl = pronto.QrUrl;
        string disposition = pronto.Disposition;
        byte[] dati = await File.ReadAllBytesAsync(filePath);
        return await CaricaConRetryAsync(dati, disposition, uploadUrl, qrUrl);
    }

    private async Task ApplicaCorniceDaFileAsync(string file)
    {
        // A missing file, or a null result from normalization, leads to the error overlay.
        string percorso = File.Exists(file) ? await NormalizzaFormatoStampa(Path.GetFullPath(file)) : null;
        if (percorso == null)
        {
            MostraOverlayErrore(Traduci(apa.bgt.Fw()), null);
            return;
        }

        _corniceAMano = true;
        AggiornaCornici();
        ImpostaCorniceInSession(percorso);
    }

    /// <summary>
    /// Returns true when the operation may proceed; the method contains no await, so it completes
    /// synchronously.
    /// </summary>
    private async Task<bool> ScalaCreditoAsync(string tipo)
    {
        // Trial mode without a license charges the local trial allowance, using the background
        // cost for the background type and the AI-effect cost for every other type.
        if (_isTrial && string.IsNullOrEmpty(_chiaveLicenza))
        {
            int costoTrial = tipo == apa.bgt.hO() ? CreditiCostoSfondo : CreditiCostoEffettoAi;
            // A pending credit of the same type is consumed in place of a charge; it still counts
            // toward the event counters but does not call ScalaCreditoEvento.
            if (_creditoPendente && _tipoCreditoPendente == tipo)
            {
                AppLogger.Info(apa.bgt.aLV() + tipo);
                ImpostaCreditoPendente(false, apa.bgt.J());
                _creditiEvento++;
                if (tipo == apa.bgt.hO())
                {
                    _sfondoEvento++;
                }
                Dispatcher.Invoke(AggiornaCreditiUi);
                return true;
            }

            if (_trialAiRemaining < costoTrial)
            {
                return false;
            }

            // Example: 5 remaining with a cost of 2 leaves 3.
            _trialAiRemaining = Math.Max(0, _trialAiRemaining - costoTrial);
            _creditiEvento++;
            ScalaCreditoEvento(costoTrial);
            if (tipo == apa.bgt.hO())
            {
                _sfondoEvento++;
            }
            Dispatcher.Invoke(AggiornaCreditiUi);
            return true;
        }

        if (string.IsNullOrEmpty(_chiaveLicenza))
        {
            return false;
        }

        if (_creditoPendente && _tipoCreditoPendente == tipo)
        {
            AppLogger.Info(apa.bgt.aLv() + tipo + apa.bgt.aLW());
            ImpostaCreditoPendente(false, apa.bgt.J());
            _creditiEvento++;
            if (tipo == apa.bgt.hO())
            {
                _sfondoEvento++;
            }
            Dispatcher.Invoke(AggiornaCreditiUi);
            return true;
        }

        // Any type that is not recognized falls back to the AI-effect cost.
        int costo = tipo == apa.bgt.hO() ? CreditiCostoSfondo
            : tipo == apa.bgt.JX() ? CreditiCostoPro
            : tipo == apa.bgt.Jx() ? CreditiCostoScheda
            : CreditiCostoEffettoAi;

        // A negative total skips both the check and the deduction. Example: a total of 3 with a
        // cost of 5 shows the exhausted dialog and returns false, while a total of -1 stays -1.
        if (_creditiTotali >= 0 && _creditiTotali < costo)
        {
            MostraCreditiEsauriti();
            return false;
        }

        if (_creditiTotali >= 0)
        {
            _creditiTotali = Math.Max(0, _creditiTotali - costo);
        }
        _creditiEvento++;
        ScalaCreditoEvento(costo);
        if (tipo == apa.bgt.hO())
        {
            _sfondoEvento++;
        }
        Dispatcher.Invoke(AggiornaCreditiUi);

        // The low-credit check runs once, when a licensed total drops below 30. Example: 35 minus
        // 10 leaves 25, which triggers it.
        if (!_isTrial && !_avvisoCreditiEventoMostrato && _creditiTotali >= 0 && _creditiTotali < 30)
        {
            _avvisoCreditiEventoMostrato = true;
            Dispatcher.Invoke(ControllaCreditiBassi);
        }
        return true;
    }

    private async void UsaCorniceRecente(string f)
    {
        // Ignored while _ecLavoro is set or when the file is missing.
        if (_ecLavoro || !File.Exists(f))
        {
            return;
        }

        if (!await ChiediConfermaAsync(Traduci(apa.bgt.aLw()), Traduci(apa.bgt.aLX()), Traduci(apa.bgt.aLx()), Traduci(apa.bgt.aq())))
        {
            return;
        }

        try
        {
            // Updating the timestamp is best-effort, and a failure does not prevent the frame from
            // being applied.
            File.SetLastWriteTimeUtc(f, DateTime.UtcNow);
        }
        catch
        {
        }

        _corniceAMano = true;
        AggiornaCornici();
        ImpostaCorniceInSession(f);
        AppLogger.Info(apa.bgt.aLY() + Path.GetFileName(f) + apa.bgt.aLy());
        MostraAvviso(Traduci(apa.bgt.aLZ()), 5);
        await ControllaCambioGraficaFestaCertificatoAsync(null);
        // The cancel-print-queue handler is called directly with a new RoutedEventArgs after the
        // frame has been applied.
        BtnAnnullaCodaStampa_Click(this, new RoutedEventArgs());
    }
}
