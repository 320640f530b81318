/*
 * Runs the background license heartbeat and a retry loop for offline verification, both off the UI
 * thread because of ConfigureAwait(false), so every UI change goes through Dispatcher.Invoke. The
 * heartbeat loop posts the license key and machine data to the server, backs off as consecutive
 * failures grow, and shows the offline badge from the third failure on. It ends on a 409 with a
 * matching reason or on a 401/400, and blocks while the stored expiry is in the past. The retry
 * loop re-runs ControllaLicenzaBackgroundAsync until _licenzaVerificataOnline turns true.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using apa;

namespace Photobooth;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Makes at most 30 attempts, each after a 60-second wait, so it gives up after about 30
    /// minutes.
    /// </summary>
    private async Task RitentaVerificaOfflineAsync(CancellationToken token)
    {
        try
        {
            for (int tentativo = 0; tentativo < 30 && !token.IsCancellationRequested; tentativo++)
            {
                // The wait comes before each check. Cancelling during the wait throws
                // OperationCanceledException, which the catch below swallows.
                await Task.Delay(TimeSpan.FromSeconds(60), token).ConfigureAwait(false);
                if (token.IsCancellationRequested) break;

                await ControllaLicenzaBackgroundAsync().ConfigureAwait(false);
                if (_licenzaVerificataOnline)
                {
                    Services.AppLogger.Info(bgt.aoD());
                    break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Services.AppLogger.Silent(bgt.aod(), ex); }
        finally
        {
            // Reset on every exit path, including cancellation and errors, so the flag is true
            // only while this loop is running.
            _retryVerificaOfflineAttivo = false;
        }
    }

    private void ImpostaServerIrraggiungibile(bool serverIrraggiungibile)
    {
        // Returns quietly when BadgeServerOffline is null, and assigns Visibility only when the
        // value actually changes.
        Dispatcher.Invoke(() =>
        {
            if (BadgeServerOffline == null) return;
            var visibilita = serverIrraggiungibile ? Visibility.Visible : Visibility.Collapsed;
            if (BadgeServerOffline.Visibility != visibilita)
                BadgeServerOffline.Visibility = visibilita;
        });
    }

    private async Task CicloHeartbeatLicenzaAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Attesa crescente in base ai heartbeat falliti di fila.
                int falliti = _heartbeatFallitiConsecutivi;
                // Examples: 0 to 2 failures wait 60s, 3 to 5 wait 120s, 6 up to below
                // MaxPackNormali wait 300s, and anything higher waits 900s. If MaxPackNormali is 6
                // or less, the 300s tier never applies.
                int attesaSec = falliti < 3 ? 60
                    : falliti < 6 ? 120
                    : falliti < MaxPackNormali ? 300
                    : 900;

                await Task.Delay(TimeSpan.FromSeconds(attesaSec), token).ConfigureAwait(false);
                if (token.IsCancellationRequested) break;

                try
                {
                    var campi = new Dictionary<string, string>
                    {
                        [bgt.LX()] = bgt.aoE(),
                        [bgt.LY()] = _chiaveLicenza,
                        [bgt.Ly()] = CalcolaMachineID()
                    };
                    // The installation id is sent only when it is non-empty.
                    string extra = OttieniIdInstallazione();
                    if (!string.IsNullOrEmpty(extra))
                        campi[bgt.la()] = extra;

                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
                    // The 8-second timeout is linked to the loop token. A timeout throws into the
                    // catch below and counts as a failed heartbeat.
                    cts.CancelAfter(TimeSpan.FromSeconds(8));
                    using var contenuto = new FormUrlEncodedContent(campi);
                    using var risposta = await _uploadHttp.PostAsync(bgt.ks(), contenuto, cts.Token);

                    // Any HTTP response, whatever its status, proves the server is reachable, so
                    // it clears the failure count and hides the badge.
                    _heartbeatFallitiConsecutivi = 0;
                    ImpostaServerIrraggiungibile(false);

                    if (risposta.StatusCode == HttpStatusCode.Conflict)
                    {
                        string corpo = await risposta.Content.ReadAsStringAsync();
                        try
                        {
                            // If the body is malformed or the reason does not match, the empty
                            // catch lets the loop continue as a normal heartbeat.
                            var root = JsonDocument.Parse(corpo).RootElement;
                            if (root.TryGetProperty(bgt.aFI(), out var motivo) && motivo.GetString() == bgt.alB())
                            {
                                // When the name field is missing or null, the translated default
                                // text is shown instead.
                                string nomeAltra = root.TryGetProperty(bgt.aje(), out var nome)
                                    ? nome.GetString() ?? Traduci(bgt.alb())
                                    : Traduci(bgt.alb());

                                ImpostaStatoLicenza(5);
                                Dispatcher.Invoke(() =>
                                {
                                    TxtSessioneAttivaNome.Text = nomeAltra;
                                    OverlaySessioneAttiva.Visibility = Visibility.Visible;
                                });
                                Services.AppLogger.Info(bgt.aoe() + nomeAltra + bgt.aoF());
                                // Returning stops all further heartbeats and also skips the expiry
                                // check.
                                return;
                            }
                        }
                        catch { }
                    }
                    else if (risposta.StatusCode == HttpStatusCode.Unauthorized || risposta.StatusCode == HttpStatusCode.BadRequest)
                    {
                        // A 401 or 400 leads to one full background check, and then the heartbeat
                        // loop ends.
                        Services.AppLogger.Info($"{bgt.aof()}{(int)risposta.StatusCode}{bgt.aoG()}");
                        await ControllaLicenzaBackgroundAsync().ConfigureAwait(false);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    _heartbeatFallitiConsecutivi++;
                    // Warnings are logged only on the 1st failure, the 3rd failure, and every
                    // multiple of MaxPackNormali, which keeps long outages from flooding the log.
                    if (_heartbeatFallitiConsecutivi == 1 || _heartbeatFallitiConsecutivi == 3 || _heartbeatFallitiConsecutivi % MaxPackNormali == 0)
                        Services.AppLogger.Warn($"{bgt.aog()}{_heartbeatFallitiConsecutivi}{bgt.Eo()}{ex.GetType().Name}{bgt.Bx()}{ex.Message}{bgt.DY()}");
                    if (_heartbeatFallitiConsecutivi >= 3)
                        ImpostaServerIrraggiungibile(true);
                }

                // Runs after every heartbeat, whether it succeeded or failed. Trials, an empty
                // expiry and an unparseable expiry all skip this check.
                if (!_isTrial
                    && !string.IsNullOrEmpty(_licenzaScadenza)
                    && DateTime.TryParse(_licenzaScadenza, out var scadenza)
                    && scadenza < DateTime.UtcNow)
                {
                    Dispatcher.Invoke(() => OverlayScaduta.Visibility = Visibility.Visible);

                    // Licenza scaduta: ricontrolla ogni minuto finche' non torna valida.
                    while (!token.IsCancellationRequested)
                    {
                        // While this inner loop runs, no heartbeats are sent. It checks once a
                        // minute until the refreshed expiry is in the future.
                        await Task.Delay(TimeSpan.FromSeconds(60), token).ConfigureAwait(false);
                        try
                        {
                            // Errors from the check are swallowed so the minute loop keeps going.
                            await ControllaLicenzaBackgroundAsync().ConfigureAwait(false);
                            if (!string.IsNullOrEmpty(_licenzaScadenza)
                                && DateTime.TryParse(_licenzaScadenza, out var nuovaScadenza)
                                && nuovaScadenza > DateTime.UtcNow)
                                break;
                        }
                        catch { }
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Services.AppLogger.Silent(bgt.aoH(), ex); }
    }
}
