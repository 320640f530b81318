/*
 * Checks a licence code against a remote server and runs two guarded photo-booth actions, AI
 * background replacement and capture. TermClient posts machine details, refreshes credits, expiry,
 * location and network settings from a positive reply, and otherwise returns the server's message.
 * It may also rebuild the list of active machines. AIBackground reads the credit total kept by
 * TermClient before spending credits on a background. AIBackground and Capture each set a busy
 * flag at the start and clear it in a finally block, so a second call made while one is running
 * returns at once.
 */
using Microsoft.Win32;
using Photobooth.Models;
using Photobooth.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Printing;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

using Image = System.Drawing.Image;
using Ellipse = System.Windows.Shapes.Ellipse;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using QRCoder;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = OpenCvSharp.Size;

namespace Photobooth
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Returns (true, "") only when the status field in the reply is boolean true; otherwise it
        /// returns false with a message from the server, a translated fallback, or the
        /// offline-first text when an exception occurs.
        /// </summary>
        private async Task<(bool success, string macchinaDisattivata)> TermClient(string codice)
        {
            try
            {
                // The 15-second token goes only to PostAsync, so it limits the request and
                // response headers; the body read that follows gets no token.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var postData = new Dictionary<string, string>
                {
                    [VarHelper.ChiaveSos1()] = VarHelper.ValSos1(),
                    [VarHelper.ChiaveSos2()] = codice,
                    [VarHelper.ChiaveSos3()] = GetInstallerVersion(),
                    [VarHelper.ChiaveSos4()] = AppVersion,
                    [VarHelper.ChiaveSos5()] = CalcolaFingerprint(false),
                    [VarHelper.ChiaveNomeHost()] = Environment.MachineName,
                    [VarHelper.ChiaveSos7()] = VarHelper.ValSos2()
                };
                using var content = new FormUrlEncodedContent(postData);
                using var response = await _uploadHttp.PostAsync(VarHelper.BuildServer(), content, cts.Token);
                var result = await response.Content.ReadAsStringAsync();
                var json = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(result);
                // The last-contact time is recorded for any reply that deserialises, including a
                // refusal.
                if (json != null)
                    _ultimaRispostaServerLicenzeUtc = DateTime.UtcNow;
                // GetBoolean throws if the status is not a JSON boolean, and that exception lands
                // in the catch below as the offline-first result.
                if (json?.TryGetValue(VarHelper.ChiaveKsStatus(), out var ks) is true && ks.GetBoolean())
                {
                    AggiornaUbicazioneDaRisposta(json);
                    AggiornaTimestampSessione(json);
                    if (json.TryGetValue(VarHelper.ChiaveCrediti(), out var creditiEl))
                    {
                        _creditiTotali = creditiEl.GetInt32();
                        // Dispatcher.Invoke runs the UI refresh on the window's thread, whichever
                        // thread the await resumed on.
                        Dispatcher.Invoke(new Action(AggiornaCreditiUi));
                    }
                    ClearLicenzaBloccata(json);
                    if (json.TryGetValue(VarHelper.ChiaveEndTimestamp(), out var tsEl))
                    {
                        // A JSON null expiry becomes an empty string, so later string handling
                        // never sees null.
                        _licenzaScadenza = tsEl.GetString() ?? "";
                        Dispatcher.Invoke(new Action(AggiornaBadgeScadenza));
                    }
                    if (json.TryGetValue(VarHelper.ChiaveInNetwork(), out var inNetEl))
                    {
                        var inNet = inNetEl.GetString();
                        if (!string.IsNullOrEmpty(inNet))
                            ApplicaInNetworkImpostazione(inNet);
                    }
                    return (true, "");
                }
                var messaggioTermClient = json != null ? json.GetValueOrDefault(VarHelper.ChiaveKsMessage()).GetString() : null;
                // A body that does not deserialise, or deserialises to null, gets the translated
                // "response not received" text.
                if (messaggioTermClient == null)
                    messaggioTermClient = Traduci(VarHelper.MsgRespNonReceived());

                // The machine list is rebuilt only when the message is exactly the
                // machine-not-active marker and the reply carries an array under the machine key.
                if (messaggioTermClient == VarHelper.ChiaveMachineNotActive() && json != null
                    && json.TryGetValue(VarHelper.ChiaveCodiceMac(), out var macAttEl) && macAttEl.ValueKind == JsonValueKind.Array)
                {
                    var macchineAttive = new List<MacchinaRegistrata>();
                    foreach (var item in macAttEl.EnumerateArray())
                    {
                        var codiceAtt = item.TryGetProperty(VarHelper.ChiaveSos3(), out var cEl) ? cEl.GetString() ?? "" : "";
                        var nomeAtt = item.TryGetProperty(VarHelper.ChiaveNomeHost(), out var nEl) ? nEl.GetString() ?? "" : "";
                        var dataAtt = item.TryGetProperty(VarHelper.ChiaveDataUltimoAccesso(), out var dEl) ? dEl.GetString() ?? "" : "";
                        // Entries with no code are dropped, and an entry with no host name shows
                        // its code instead.
                        if (!string.IsNullOrEmpty(codiceAtt))
                            macchineAttive.Add(new MacchinaRegistrata(codiceAtt, string.IsNullOrEmpty(nomeAtt) ? codiceAtt : nomeAtt, dataAtt));
                    }
                    // Replaces the previous list outright, so an empty array leaves an empty list.
                    _macchineRegistrateUltime = macchineAttive;
                }
                return (false, messaggioTermClient);
            }
            catch (Exception ex)
            {
                // A timeout, network failure or malformed JSON is logged and reported as
                // offline-first, not as a refusal.
                AppLogger.Warn(VarHelper.MsgTermClientError() + ex.Message);
                return (false, VarHelper.MsgTermClientOfflineFirst());
            }
        }

        /// <summary>
        /// Runs its checks in order before any credit is spent: busy flags, chosen background file,
        /// original photo, trial allowance or credits, then connectivity.
        /// </summary>
        private async Task AIBackground(int slot, bool fromAiPage = false)
        {
            if (_aiInCorso || IsBusy()) return;
            _session.SfondoScelto = slot;
            // The slot must be a valid index into SfondiPercorso, because this lookup runs outside
            // the try block.
            var selectedBg = _session.SfondiPercorso[slot] ?? "";
            if (string.IsNullOrEmpty(selectedBg) || !File.Exists(selectedBg))
            {
                MostraOverlayErrore(Traduci(VarHelper.MsgBgNotSelected()), null);
                return;
            }
            if (!File.Exists(_session.PathOriginale)) { MostraOverlayErrore(Traduci(VarHelper.MsgOriginalNotExist()), null); return; }
            if (_isTrial && _trialAiRemaining <= 0) { MostraTrialEsaurito(); return; }
            if (!_isTrial)
            {
                // A negative total marks credits as unknown and triggers a refresh. If the total
                // is still negative afterwards, the check is skipped. For example, 3 credits
                // against a cost of 5 stops here, while -1 passes.
                if (_creditiTotali < 0) await AggiornaCreditiAsync();
                if (_creditiTotali >= 0 && _creditiTotali < CreditiCostoSfondo) { MostraCreditiEsauriti(); return; }
            }
            AvviaAttesaAISuOriginale();
            _aiInCorso = true;
            _session.IsBgReplacementSelected = true;
            
            if (fromAiPage)
            {
                _session.IsPromptSet = true;
                _session.IsApplicaDopo = false;
            }

            if (!_internet.IsOnline)
            {
                // The busy flag was set just above, so it is cleared here before this early
                // return.
                _aiInCorso = false;
                MostraOverlayErrore(Traduci(VarHelper.MsgNoInternetAi()), null);
                return;
            }
            try
            {
                // The final-image suffix is removed from the original's name before that name
                // becomes the base for the saved file.
                string nomeBase = Path.GetFileNameWithoutExtension(_session.PathOriginale).Replace(VarHelper.SuffixFinale(), "");
                using Mat result = new Mat(_session.PathOriginale);
                
                // The Mat is loaded from the original before the AI call and disposed when this
                // block ends.
                bool aiSuccess = await SostituisciSfondoAi(VarHelper.PromptPattern());
                
                if (aiSuccess)
                {
                    string prevPathFinale = _session.PathFinale;
                    await SalvaImmagineFinale(result, nomeBase);
                    
                    // If saving left the final path unchanged, or the new path is outside the
                    // final-images folder, the effect is recorded through RegistraEffetto;
                    // otherwise only the applied-effects counter goes up.
                    if (_session.PathFinale == prevPathFinale || !_session.PathFinale.Contains(VarHelper.FolderFinale()))
                        RegistraEffetto(true, VarHelper.PromptPattern());
                    else
                        _session.EffettiApplicati++;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("AIBackground", ex);
                MostraOverlayErrore(Traduci(VarHelper.MsgErrorGeneric()), null);
            }
            finally
            {
                // Clearing the flag in finally means a failed run doesn't block the next AI
                // request.
                _aiInCorso = false;
            }
        }

        private async Task Capture(int secondiCountdown)
        {
            // Ignores a new request while a shot is in progress. The flag is cleared in finally,
            // so an exception during the countdown or shot doesn't lock out later captures.
            if (_session.IsCapturing) return;
            _session.IsCapturing = true;
            try
            {
                await ScattaAsync(secondiCountdown);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Capture", ex);
                MostraOverlayErrore(Traduci(VarHelper.MsgCaptureError()), null);
            }
            finally
            {
                _session.IsCapturing = false;
            }
        }
    }
}
