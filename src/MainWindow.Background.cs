/*
 * Background helpers for MainWindow that run after a delay or on a timer: delayed licence and
 * advertising-settings refreshes, a poll for credits, and closing and reopening the camera. The
 * camera paths clear _cameraChiudendo after closing and report the reopen result to
 * EsitoRiaperturaCamera on the dispatcher thread. Most failures are caught and logged or ignored
 * rather than rethrown.
 */
using System;
using System.Threading.Tasks;
using Photobooth.Services;

namespace Photobooth;

public partial class MainWindow
{
    private async Task DelayedRefreshAsync()
    {
        try
        {
            // Runs in order after 1.5 s; if the licence check throws, the advertising settings are
            // not fetched.
            await Task.Delay(1500);
            await ControllaLicenzaBackgroundAsync();
            await ScaricaImpostazioniPubblicitaAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Silent("[Refresh] Aggiornamento ritardato fallito", ex);
        }
    }

    private async Task WaitForCreditsAsync()
    {
        // Polls at most 20 times, 30 s apart, so it gives up after about 10 minutes; the delay
        // comes first, so the first check is at 30 s, and a failed check still uses up a try.
        for (int tentativo = 0; tentativo < 20; tentativo++)
        {
            await Task.Delay(30000);
            try
            {
                await AggiornaCreditiAsync();
                if (_creditiTotali > 0)
                {
                    AppLogger.Info($"[Crediti] Crediti disponibili: {_creditiTotali}");
                    // OnCreditsAvailable runs synchronously on the UI thread.
                    Dispatcher.Invoke(OnCreditsAvailable);
                    return;
                }
            }
            catch
            {
            }
        }
    }

    private async Task CloseWinRtCameraAsync()
    {
        try
        {
            await _camWinRt.CloseAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[Camera] Chiusura fallita: " + ex.Message);
        }
        finally
        {
            // Cleared whether the close succeeded or threw.
            _cameraChiudendo = false;
        }
    }

    private async Task ReopenCameraAsync()
    {
        // 800 ms for WinRT or Pocket3, 1200 ms for Insta360, 300 ms otherwise; the WinRT test wins
        // when several apply.
        int attesa;
        if (_useWinRtCamera || _cam.IsPocket3)
            attesa = 800;
        else if (_cam.IsInsta360)
            attesa = 1200;
        else
            attesa = 300;

        await Task.Delay(attesa);

        if (_cam.IsInsta360)
        {
            // Forces a full collection and waits for finalizers before an Insta360 reopen.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        bool ok = false;
        if (_useWinRtCamera && _cameraCorrente != null)
            ok = await _camWinRt.OpenAsync(_cameraCorrente, _camWinRt.FormatoCorrente);
        else
            ok = _cam.Open(_cam.LastIndex, _cam.IsBrio, _cam.IsPocket3, _cam.IsInsta360, null, "camera");

        // Unlike RestartWinRtCameraAsync, an exception from Open propagates here and
        // EsitoRiaperturaCamera is not called.
        await Dispatcher.InvokeAsync(() => EsitoRiaperturaCamera(ok));
    }

    private async void ProTvInvio_Tick(object? sender, EventArgs e)
    {
        // Stopping first makes each Start produce one send.
        _proTvInvio.Stop();
        await SendProTvAsync();
    }

    private async Task RestartWinRtCameraAsync()
    {
        try
        {
            await _camWinRt.CloseAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[Camera] Chiusura fallita: " + ex.Message);
        }
        finally
        {
            _cameraChiudendo = false;
        }

        await Task.Delay(800);

        bool ok = false;
        try
        {
            // With no current camera OpenAsync is skipped and a failure is still reported.
            ok = _cameraCorrente != null
                 && await _camWinRt.OpenAsync(_cameraCorrente, _camWinRt.FormatoCorrente);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[Camera] Riapertura fallita: " + ex.Message);
        }

        await Dispatcher.InvokeAsync(() => EsitoRiaperturaCamera(ok));
    }

    private async Task DelayedLicenseRefreshAsync()
    {
        try
        {
            // Shorter wait than DelayedRefreshAsync, and only the licence is checked.
            await Task.Delay(300);
            await ControllaLicenzaBackgroundAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Silent("[Refresh] Aggiornamento licenza fallito", ex);
        }
    }
}
