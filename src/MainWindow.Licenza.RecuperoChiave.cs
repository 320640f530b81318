/*
 * Asks the licence server for this PC's key, closes an active projection session, and takes a
 * photo through either camera SDK. VerificaLicenzaAsync posts machine identifiers and turns the
 * JSON reply into an EsitoLicenza value. On success it stores the key in memory, in a DPAPI file
 * and in the config, then sends the profile and sets the current event. _TerminaProiezioneAsync
 * resets the projection state before telling the server, so the interface is cleared even when the
 * server never confirms. Both shooting methods subscribe a one-shot PhotoReady handler before
 * triggering the shutter and wait on a result that a timer can complete with null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Photobooth.Services;
using Photobooth.Services.Licensing;

namespace Photobooth;

public partial class MainWindow
{
    private async Task<EsitoLicenza> VerificaLicenzaAsync(string? email = null)
    {
        try
        {
            // A timeout or network failure throws, and the outer catch reports it as Offline.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            var payload = new Dictionary<string, string>
            {
                [apa.bgt.LX()] = apa.bgt.aLJ(),
                [apa.bgt.Ly()] = MainWindow.CalcolaMachineID(),
                [apa.bgt.LZ()] = MainWindow.NomePc(),
                [apa.bgt.Lz()] = MainWindow.CalcolaFingerprint(false),
            };
            // The e-mail field is sent only when a non-empty address is passed in.
            if (!string.IsNullOrEmpty(email)) payload[apa.bgt.afc()] = email;
            using var content = new FormUrlEncodedContent(payload);

            var resp = await client.PostAsync(apa.bgt.ks(), content);
            var json = await resp.Content.ReadAsStringAsync();
            // A reply that is not a JSON object throws here and also ends up as Offline.
            var result = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);

            // The timestamps are updated whenever the reply parses, even when the server then
            // refuses.
            if (result != null) _ultimaRispostaServerLicenzeUtc = _ultimoTentativoPcUtc = DateTime.UtcNow;
            // If the field is present but not a boolean, GetBoolean throws and the result is
            // Offline rather than NonTrovata.
            if (result == null || !result.TryGetValue(apa.bgt.Jb(), out var okEl) || !okEl.GetBoolean())
            {
                // PC segnalato come sconosciuto dal server.
                return result != null && result.TryGetValue(apa.bgt.aFI(), out var err) && err.GetString() == apa.bgt.Km()
                    ? EsitoLicenza.DevImeiSconosciuto
                    : EsitoLicenza.NonTrovata;
            }

            // A missing or null field falls back to apa.bgt.J(), which then reaches the log at the
            // end.
            string operatore = result.TryGetValue(apa.bgt.aLj(), out var o) ? o.GetString() ?? apa.bgt.J() : apa.bgt.J();

            // In this branch no key is saved. The caller gets EmailInviata and the address
            // reported by the server is kept in _emailCodiceMandato.
            if (operatore == apa.bgt.aLK())
            {
                AppLogger.Info(apa.bgt.aLk());
                _emailCodiceMandato = result.TryGetValue(apa.bgt.afc(), out var e) ? e.GetString() ?? apa.bgt.J() : apa.bgt.J();
                return EsitoLicenza.EmailInviata;
            }

            // Se il server non manda una chiave (risposta inattesa) salto il salvataggio
            // invece di scrivere spazzatura.
            if (!result.TryGetValue(apa.bgt.WW(), out var keyEl))
            {
                return EsitoLicenza.NonTrovata;
            }

            var chiave = keyEl.GetString() ?? apa.bgt.J();
            // A key that is present but empty is treated the same as a missing one.
            if (string.IsNullOrEmpty(chiave))
            {
                return EsitoLicenza.NonTrovata;
            }

            // The key is saved in memory, on disk and in the config before InviaProfiloAsync runs.
            // If that call throws, the method returns Offline even though the key is already
            // saved.
            _chiaveLicenza = chiave;
            ScriviFileDpapi(chiave, ChiaveLicenzaFile);
            AppConfig.LicenzaKey = chiave;
            await InviaProfiloAsync();

            // When the server names an event, it is written to the registry and write errors are
            // ignored. Otherwise the event is fetched separately, and a failure there is only
            // logged, so it does not change the result.
            if (result.TryGetValue(apa.bgt.la(), out var eventoEl))
            {
                var eventoAttuale = eventoEl.GetString() ?? apa.bgt.J();
                if (!string.IsNullOrEmpty(eventoAttuale))
                {
                    try { using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(apa.bgt.jA()); k?.SetValue(apa.bgt.jK(), eventoAttuale); }
                    catch { }
                }
            }
            else
            {
                try
                {
                    await _SelezionaEventoAttivoDaServerAsync(chiave);
                }
                catch (Exception ex)
                {
                    AppLogger.Silent(apa.bgt.aLL(), ex);
                }
            }

            try
            {
                // Once a key is obtained the trial file is removed, and a failed delete is
                // ignored.
                if (File.Exists(TrialFile)) File.Delete(TrialFile);
            }
            catch { }

            // Only the last four characters stay visible, so "ABCD-1234" is logged as "*****1234"
            // and a three-character key as "***".
            var chiaveMascherata = chiave.Length > 4
                ? new string('*', chiave.Length - 4) + chiave[^4..]
                : new string('*', chiave.Length);
            AppLogger.Info(apa.bgt.aLl() + chiaveMascherata + apa.bgt.aLM() + operatore + apa.bgt.Re());
            return EsitoLicenza.Recuperata;
        }
        catch (Exception ex)
        {
            AppLogger.Warn(apa.bgt.aLm() + ex.Message);
            return EsitoLicenza.Offline;
        }
    }

    private async Task _TerminaProiezioneAsync()
    {
        // The code and folder are copied first because the next lines clear those fields.
        var codice = _proCode;
        var cartella = _proCartella;
        ProiezioneAttiva = false;
        _proCode = _proPin = _proUrl = _proCartella = apa.bgt.J();
        _proInviate.Clear();
        _proChiavi.Clear();
        _proInCoda = 0;
        _proSchermi = 0;
        if (ImgProiezioneQr != null) ImgProiezioneQr.Source = null;
        ImpostaStato(apa.bgt.aKF(), apa.bgt.J());
        AggiornaCartellinoProiezione();
        // Without a code there is no session to close on the server.
        if (codice == apa.bgt.J()) return;

        if (cartella != apa.bgt.J())
            EventStore.AggiornaMeta(cartella, _ChiudiMetaProiezione);

        // There are up to three attempts with a 2-second pause after each failure, including the
        // last, so the user is warned only after all three calls and pauses.
        for (int tentativo = 0; tentativo < 3; tentativo++)
        {
            var resp = await ProxyLicenzaAsync(apa.bgt.Pb(),
                new Dictionary<string, object?> { [apa.bgt.@or()] = _chiaveLicenza, [apa.bgt.oy()] = codice }, 15);
            // A null response or any value other than JSON true counts as a failure.
            if (resp is { } r && r.TryGetProperty(apa.bgt.Jb(), out var okEl) && okEl.ValueKind == JsonValueKind.True)
            {
                AppLogger.Info(string.Concat(apa.bgt.PC(), codice));
                return;
            }
            await Task.Delay(2000);
        }

        AppLogger.Warn(string.Concat(apa.bgt.Pi(), codice, apa.bgt.aLN()));
        MostraAvviso(Traduci(apa.bgt.aLn()), null);
    }

    private async Task<string?> ScattaConCanonAsync(int timeoutMs)
    {
        // The method returns null without waiting when the SDK is absent or disconnected.
        if (_canonSdk == null || !_canonSdk.IsConnected) return null;

        // RunContinuationsAsynchronously keeps the code after the await from running inline on the
        // thread that raises PhotoReady.
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<string>? handler = null;
        // The handler removes itself, and TrySetResult makes whichever comes second, the photo or
        // the timeout, a no-op.
        handler = path =>
        {
            _canonSdk.PhotoReady -= handler;
            tcs.TrySetResult(path);
        };
        _canonSdk.PhotoReady += handler;
        var cronometro = Stopwatch.StartNew();
        if (!_canonSdk.TriggerShutter())
        {
            _canonSdk.PhotoReady -= handler;
            AppLogger.Warn(apa.bgt.aLO());
            return null;
        }

        using var cts = new CancellationTokenSource(timeoutMs);
        // With timeoutMs 5000 and no photo, the timer completes the task with null after about
        // five seconds.
        using var registrazione = cts.Token.Register(() => tcs.TrySetResult(null));
        var percorso = await tcs.Task;
        // This removal covers the timeout case, where the handler never ran.
        _canonSdk.PhotoReady -= handler;
        AppLogger.Info($"{apa.bgt.aLo()}{cronometro.ElapsedMilliseconds}{apa.bgt.XT()}");
        if (string.IsNullOrEmpty(percorso))
            AppLogger.Warn($"{apa.bgt.aLP()}{timeoutMs}{apa.bgt.aLp()}");
        return percorso;
    }

    private async Task<string?> ScattaConSonyAsync(int timeoutMs)
    {
        if (_sonySdk == null || !_sonySdk.IsConnected) return null;

        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<string>? handler = null;
        handler = path =>
        {
            _sonySdk.PhotoReady -= handler;
            tcs.TrySetResult(path);
        };
        _sonySdk.PhotoReady += handler;
        // A refused shutter gets one retry after ForcePcRemotePriority and a 120 ms pause. A
        // second refusal returns null.
        if (!_sonySdk.TriggerShutter())
        {
            AppLogger.Warn(apa.bgt.aLQ());
            _sonySdk.ForcePcRemotePriority();
            await Task.Delay(120);
            if (!_sonySdk.TriggerShutter())
            {
                _sonySdk.PhotoReady -= handler;
                AppLogger.Warn(apa.bgt.aLq());
                return null;
            }
        }

        using var cts = new CancellationTokenSource(timeoutMs);
        using var registrazione = cts.Token.Register(() => tcs.TrySetResult(null));
        var percorso = await tcs.Task;
        _sonySdk.PhotoReady -= handler;
        if (string.IsNullOrEmpty(percorso))
            AppLogger.Warn($"{apa.bgt.aLR()}{timeoutMs}{apa.bgt.aLr()}");
        return percorso;
    }

    private async Task<string> CaricaFotoUrlAsync(string filePath)
    {
        // Only the first element of the returned tuple is passed on.
        var esito = await CaricaFileSuR2Async(filePath, true, true);
        return esito.Item1;
    }
}
