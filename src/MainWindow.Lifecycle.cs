/*
 * Runs the online licence check in the background. It posts the licence request to the licence
 * endpoint with a 12-second timeout, reads the JSON reply into a field dictionary and branches on
 * its "attiva" flag. An active reply refreshes credits, expiry, trial state and cached data, then
 * starts the panel and daily checks, package loading and the pending support send. An inactive
 * reply branches on "motivo" into reactivation, a recovery prompt, or a block popup followed by a
 * background retry. Any exception falls back to the signed local cache for grace mode, and the
 * finally block hides the status indicator shown at the start.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Printing;

using System.Runtime.InteropServices;
using Photobooth.Services;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using Microsoft.Win32;
using System.Text.Json;
using System.Net.Http;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Security.Cryptography;
namespace Photobooth;

public partial class MainWindow
{

    private async Task ControllaLicenzaBackgroundAsync()
    {
        // With no stored key the method returns before the indicator is shown and before any
        // request is made.
        if (string.IsNullOrEmpty(_chiaveLicenza))
            return;
        try
        {
            // Showing the indicator is wrapped in its own try so that a dispatcher failure cannot
            // stop the check itself.
            Dispatcher.Invoke(() => StatoLicenza.Visibility = Visibility.Visible);
        }
        catch { }
        try
        {
            var parametri = ParametriRichiestaLicenza();
            // The 12-second token only bounds PostAsync; reading the body afterwards is not tied
            // to it.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(12));
            using var contenu = new FormUrlEncodedContent(parametri);
            var risposta = await _uploadHttp.PostAsync(LicenzeEndpoint, contenu, cts.Token);
            var responseContent = await risposta.Content.ReadAsStringAsync();
            // A reply whose body is the JSON literal null deserializes to null, skips every branch
            // and goes straight to the finally block without entering grace mode.
            var datiServer = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>>(responseContent);

            if (datiServer != null)
            {
                // The timestamp is set for any parsed reply, whether the licence is active or
                // blocked, because it records that the server answered rather than what it said.
                _ultimaRispostaServerLicenzeUtc = DateTime.UtcNow;
                if (datiServer.TryGetValue("attiva", out var attivaNode) && attivaNode.GetBoolean())
                {
                    ClearLicenzaBloccata(datiServer);
                    // UI refreshes go through Dispatcher.Invoke so they run on the window's thread
                    // whichever thread resumes after the awaits.
                    if (datiServer.TryGetValue("crediti_totali", out var ct)) { _creditiTotali = ct.GetInt32(); Dispatcher.Invoke(AggiornaCreditiUi); }
                    VerificaAnticipoCrediti(datiServer);
                    string scadenzaServer = string.Empty;
                    if (datiServer.TryGetValue("scadenza", out var scad)) { scadenzaServer = scad.GetString() ?? string.Empty; _licenzaScadenza = scadenzaServer; Dispatcher.Invoke(AggiornaBadgeScadenza); }

                    if (datiServer.TryGetValue("trial", out var isTrialNode) && isTrialNode.GetBoolean())
                    {
                        _isTrial = true;
                        AppConfig.IsTrial = true; // Abilita watermark e altre restrizioni
                        // Leggi crediti trial residui dalla risposta del server
                        if (datiServer.TryGetValue("trial_ai_remaining", out var trialRemainingNode))
                            _trialAiRemaining = trialRemainingNode.GetInt32();
                        else
                            _trialAiRemaining = _creditiTotali; // fallback

                        // Salva anche in locale per funzionamento offline
                        try
                        {
                            var now = DateTime.UtcNow;
                            // If "scadenza" is missing, empty or fails DateTime.TryParse, the
                            // trial is stored as expiring seven days after now (UTC).
                            var trialExpires = now.AddDays(7); // fallback
                            if (!string.IsNullOrEmpty(scadenzaServer) && DateTime.TryParse(scadenzaServer, out var sc))
                                trialExpires = sc;

                            _trialExpires = trialExpires;
                            ScriviTrialFirmato(LeggiChiaveLicenza() ?? string.Empty, trialExpires, _trialAiRemaining);
                        }
                        catch (Exception ex)
                        {
                            Photobooth.Services.AppLogger.Warn("[Trial] Salvataggio trial fallito: " + ex.Message);
                        }
                    }
                    // Se licenza attiva e non trial: pulisce il flag
                    else if (_isTrial || System.IO.File.Exists(TrialFile))
                    {
                        _isTrial = false;
                        AppConfig.IsTrial = false;
                        try { if (System.IO.File.Exists(TrialFile)) System.IO.File.Delete(TrialFile); } catch { }
                        Photobooth.Services.AppLogger.Info("[Licenza Online OK] Stato Trial Annullato dal Server.");
                        Dispatcher.Invoke(RimuoviWatermarkTrial);
                    }

                    GestisciGdprDaRemoto(scadenzaServer);
                    RinnovaCachePrima(datiServer);
                    // L'e-mail del cliente che lo sblocco del credito dal portale manda.
                    SalvaEmailClienteDaServer(datiServer);
                    Dispatcher.Invoke(MostraNotificheServer);
                    // The verified flag is set before CtrlPanel and ControlloGiornaliero run, so
                    // both see the licence as verified online.
                    _licenzaVerificataOnline = true;
                    CtrlPanel(); ControlloGiornaliero();  // checked on start + every day
                    // The task is started on the UI thread and discarded; Invoke returns as soon
                    // as the loader reaches its first await.
                    Dispatcher.Invoke(() => _ = CaricaPacchettiDaServerAsync());
                    // Tenta l'invio del supporto pendente
                    CrashReporter.InviaRichiestaSupportoInAttesaAsync(apa.bgt.aKz());
                    _bloccoRinviato = false; // nessun re-invio richiesto
                }
                else
                {
                    var stato = datiServer.GetValueOrDefault("motivo").GetString() ?? "Bloccata";
                    if (stato == "PROMO_TERMINATA")
                    {
                        // For an ended promotion the popup appears only if reactivation fails and
                        // reset protection is absent.
                        var okPromo = await RiattivaLicenzaConLasciapassareAsync();
                        if (!okPromo && !ResetProtezionePresente())
                            Dispatcher.Invoke(() => MostraPopupLicenzaBloccata(stato, TestoLicenzaPromoTerminata));
                    }
                    else if (stato == "RECUPERO_DISPONIBILE")
                    {
                        // The translated generic name is used when "nome_altra" is missing or
                        // null.
                        var nomeAltra = datiServer.TryGetValue("nome_altra", out var n) ? (n.GetString() ?? T("altra installazione")) : T("altra installazione");
                        var ok = await MostraPopupRecuperoLicenzaAsync(nomeAltra);
                        if (!ok)
                            Dispatcher.Invoke(() => MostraPopupLicenzaBloccata(stato, ""));
                    }
                    else
                    {
                        if (stato == "SCONOSCIUTA")
                        {
                            // Il server non riconosce la chiave/PC: se le credenziali
                            // sono ancora disponibili, riprova una volta.
                            if (_lasciapassareRichiesto)
                            {
                                // A successful re-association returns at once and skips the popup
                                // and the background retry; the finally block still hides the
                                // indicator.
                                var okRiassocia = await RiattivaLicenzaConLasciapassareAsync();
                                if (okRiassocia) return;
                            }
                        }

                        string msgErrore;
                        if (stato == "SCONOSCIUTA") msgErrore = T("Il server non riconosce la chiave o questo PC. Contatta l'assistenza.");
                        else if (stato == "REVOCATA") msgErrore = T("Licenza revocata. Contatta l'assistenza.");
                        else if (stato == "SCADUTA") msgErrore = T("Licenza scaduta. Contatta l'assistenza per un rinnovo.");
                        else msgErrore = T("Licenza bloccata. Contatta l'assistenza.");
                        // Both day counts are passed only when the field is a JSON number,
                        // otherwise the popup receives null.
                        int? recScad = datiServer.TryGetValue("giorni_al_recupero_scadenza", out var n_sc) && n_sc.ValueKind == System.Text.Json.JsonValueKind.Number
                            ? n_sc.GetInt32() : null;
                        int? remScad = datiServer.TryGetValue("giorni_alla_rimozione", out var r_sc) && r_sc.ValueKind == System.Text.Json.JsonValueKind.Number
                            ? r_sc.GetInt32() : null;
                        _lasciapassareAppDisabilitato = datiServer.TryGetValue("lasciapassare_app_disabilitato", out var lad) && lad.GetBoolean();
                        // With reset protection present, neither the popup nor CtrlLicenzaBlocc
                        // runs, but the background recovery below still does.
                        if (!ResetProtezionePresente())
                        {
                            Dispatcher.Invoke(() => MostraPopupLicenzaBloccata(stato, msgErrore, recScad, remScad));
                            if (!_lasciapassareAppDisabilitato)
                                CtrlLicenzaBlocc();
                        }
                        // In background prova silenziosamente a recuperare le credenziali e
                        // aggiornare flag remoti (gdpr_non_richiesto, lasciapassare_app_disabilitato).
                        _ = Task.Run(async () =>
                        {
                            var okBg = await RiattivaLicenzaConLasciapassareAsync();
                            // Se le credenziali ci sono ma il primo tentativo ha fallito,
                            // riprova *una* volta dopo 10s.
                            if (!okBg && _lasciapassareRichiesto && !_lasciapassareAppDisabilitato)
                            {
                                Photobooth.Services.AppLogger.Info("[Licenza BG] lasciapassare retry in 10s...");
                                await Task.Delay(TimeSpan.FromSeconds(10));
                                var retryRecuperato = await RiattivaLicenzaConLasciapassareAsync();
                                if (!retryRecuperato)
                                    Photobooth.Services.AppLogger.Warn("[Licenza BG] lasciapassare retry fallito: " + (_lasciapassareAppDisabilitato ? "disabilitato" : "rifiutato"));
                            }
                        });
                    }
                }
            }
        }
        catch
        {
            // Any exception from the try lands here, including network errors, the 12-second
            // timeout, a body that is not a JSON object, or a field such as "attiva" of an
            // unexpected kind.
            Photobooth.Services.AppLogger.Info("[Check Licenza] Fallimento invio/connessione. Controllo GRACE MODE...");
            // The signed local cache decides the grace outcome. In every branch the indicator ends collapsed, and
            // reset protection only affects the isGB case.
            var (isGA, isGB) = LeggiCacheLocale();
            if (isGB)
            {
                if (!ResetProtezionePresente())
                    Dispatcher.Invoke(() => StatoLicenza.Visibility = Visibility.Collapsed);
            }
            else if (!isGA)
            {
                Dispatcher.Invoke(() => StatoLicenza.Visibility = Visibility.Collapsed);
            }
            else
            {
                Dispatcher.Invoke(() => StatoLicenza.Visibility = Visibility.Collapsed);
                // Cache valida: si lavora offline e la verifica si ritenta finche' il server risponde.
                AvviaRetryVerificaOffline();
            }
        }
        finally
        {
            // This also runs after the early return above, and it swallows any exception from the
            // dispatcher call so that cleanup cannot throw.
            try { Dispatcher.Invoke(() => StatoLicenza.Visibility = Visibility.Collapsed); } catch { }
        }

    }
}
