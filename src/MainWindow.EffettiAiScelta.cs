/*
 * Drives the AI effect choice in the main window and a few related actions. An effect click works
 * out the effect index and pack, then checks pack ownership, the source photo, the trial allowance
 * and the credit balance. It charges a credit, runs the effect on the first pose frame or on the
 * original photo, and counts successful effects per name in a persisted JSON file. The
 * `_aiInCorso` flag blocks new effect clicks until a run ends. Other handlers reset the background
 * slots, switch packs, sync prompt lists for owned packs and refresh the visible pack, and post
 * the operator profile to a server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using Photobooth.Services;
using QRCoder;
using Color = System.Windows.Media.Color;
using DragEventArgs = System.Windows.DragEventArgs;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using ListView = System.Windows.Controls.ListView;
using Path = System.IO.Path;
using Size = System.Windows.Size;
using Image = System.Windows.Controls.Image;
using Button = System.Windows.Controls.Button;
using ColorConverter = System.Windows.Media.ColorConverter;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using ScrollEventArgs = System.Windows.Controls.Primitives.ScrollEventArgs;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Cursor = System.Windows.Input.Cursor;

namespace Photobooth;

public partial class MainWindow : System.Windows.Window
{
    private async void BtnEffetto_Click(object s, RoutedEventArgs e)
    {
        if (_aiInCorso) return;

        // The button name, after one `apa.bgt` string is replaced with another, must parse as a
        // one-based integer, or `int.Parse` throws; subtracting one gives the zero-based effect
        // index, so a name yielding 3 selects index 2.
        int indice = int.Parse(((Button)s).Name.Replace(apa.bgt.ap(), apa.bgt.J())) - 1;
        int pack = _packCorrente;
        // In the compact view, button indices from CorniciRecentiMax upward belong to the pack
        // returned by PackAbbinatoCorrente, not to the current pack. A result of 0 or less keeps
        // the current pack.
        if (_aiVistaCompatta && _packCorrente > 0 && indice >= CorniciRecentiMax)
        {
            int packReale = PackAbbinatoCorrente();
            if (packReale > 0) pack = packReale;
        }
        // Packs 0 and 1 are never locked here; only packs numbered 2 or higher need ownership, and
        // a locked pack stops the click before any session state changes.
        if (pack >= 2 && !PackPosseduto(pack))
        {
            MostraPopupPackBloccato(pack);
            return;
        }

        // The selection is written to the session before the file, trial and credit checks, so it
        // stays recorded even when one of them returns early.
        _session.PromptScelto = indice;
        // Il template scelto, col nome dell'effetto che il video AI confronta (A).
        ImgTemplate.Tag = NomeSlotAi(indice);
        ImgTemplate.Source = (FindName($"ImgAI{indice + 1}") as Image)?.Source;
        _session.IsBgReplacementSelected = false;
        _session.IsPromptSet = true;

        if (!File.Exists(_session.PathOriginale))
        {
            MostraErrore(Traduci(apa.bgt.aFL()), null);
            MostraPagina(PageGalleria);
            return;
        }

        if (_isTrial && _trialAiRemaining <= 0)
        {
            MostraTrialEsaurito();
            MostraPagina(PageRisultato);
            return;
        }

        // The flag is set before the first await because this async void handler can be clicked
        // again while it waits; the check at the top rejects those clicks.
        _aiInCorso = true;
        PerOgniBottoneEffetto(StatoBottoneInizioAi);

        if (!_isTrial)
        {
            // A negative total is treated as not yet loaded, so a refresh is tried before the cost
            // is compared.
            if (_creditiTotali < 0)
                await AggiornaCreditiAsync();

            int costo = _proModeAttivo ? CreditiCostoPro : CreditiCostoEffettoAi;
            // A negative total means the balance is still unknown after the refresh. In that case
            // the local check is skipped and ScalaCreditoAsync alone decides whether the effect
            // can run.
            if (_creditiTotali >= 0 && _creditiTotali < costo)
            {
                // When pro mode is unaffordable but the standard cost is covered, pro mode is
                // switched off and the run goes on instead of stopping.
                if (_proModeAttivo && _creditiTotali >= CreditiCostoEffettoAi)
                {
                    DisattivaProMode();
                }
                else
                {
                    MostraCreditiEsauriti();
                    MostraPagina(PageRisultato);
                    PerOgniBottoneEffetto(StatoBottoneCreditiInsufficienti);
                    // This path returns before the try/finally, so it has to clear the busy flag
                    // itself.
                    _aiInCorso = false;
                    return;
                }
            }
        }

        bool riuscito = false;
        try
        {
            try
            {
                string nomeBase = Path.GetFileNameWithoutExtension(_session.PathOriginale).Replace(apa.bgt.tQ(), apa.bgt.J());
                string tipo = _proModeAttivo ? apa.bgt.JX() : apa.bgt.Jw();
                // The charge happens before the effect runs; if it is refused, the finally block
                // still restores the buttons.
                if (!await ScalaCreditoAsync(tipo))
                {
                    MostraPagina(PageRisultato);
                    return;
                }

                // The index is read once so the effect name below matches the choice that was
                // charged.
                int prompt = _session.PromptScelto;
                // A non-empty first pose frame is preferred and is not disposed here; otherwise
                // the original is loaded from disk and disposed by the `using` block after the
                // run.
                if (_session.PoseMats.Count > 0 && !_session.PoseMats[0].Empty())
                {
                    riuscito = await ApplicaEffettoAiAsync(_session.PoseMats[0], nomeBase);
                }
                else
                {
                    using (var originale = new Mat(_session.PathOriginale, ImreadModes.Color))
                    {
                        riuscito = await ApplicaEffettoAiAsync(originale, nomeBase);
                    }
                }

                if (riuscito)
                {
                    // A null name table, an out-of-range index or a blank entry falls back to a
                    // prefix plus the one-based number, so prompt 4 gets the prefix followed by 5.
                    string nomeEffetto = _session.PromptNomi == null || prompt >= _session.PromptNomi.Length || string.IsNullOrWhiteSpace(_session.PromptNomi[prompt])
                        ? $"{apa.bgt.aHP()}{prompt + 1}"
                        : _session.PromptNomi[prompt];
                    _effettiEvento.TryGetValue(nomeEffetto, out int conteggio);
                    _effettiEvento[nomeEffetto] = conteggio + 1;
                    // A failed write of the counts is ignored, so a successful effect is never
                    // reported as failed; the in-memory count is still increased.
                    try
                    {
                        ScriviFileAtomico(EffettiEventoFile, JsonSerializer.Serialize(_effettiEvento));
                    }
                    catch { }
                    _session.EffettiApplicati++;
                }
                else if (AIProcessor.UltimoErrorCode != apa.bgt.HI())
                {
                    // Unless the processor's last error code equals one specific value, a failed
                    // run records a pending credit.
                    ImpostaCreditoPendente(true, apa.bgt.Jw());
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error(apa.bgt.aLD(), ex);
                MostraErrore(Traduci(apa.bgt.fa()), null);
            }
        }
        finally
        {
            // After a failure the buttons stay in their busy state and clicks stay blocked for
            // eight seconds before the interface is restored.
            if (!riuscito)
                await Task.Delay(8000);
            PerOgniBottoneEffetto(StatoBottoneFineAi);
            _aiInCorso = false;
            AggiornaInterfaccia();
        }
    }

    private async void BtnResetSfondi_Click(object sender, RoutedEventArgs e)
    {
        if (!await ChiediConfermaAsync(Traduci(apa.bgt.aLd()), Traduci(apa.bgt.aLE()), Traduci(apa.bgt.aLe()), Traduci(apa.bgt.aq())))
            return;

        // The first six background paths are all overwritten with the same value, and the overlay
        // is redrawn before the list is saved.
        for (int i = 0; i < 6; i++)
            _session.SfondiPercorso[i] = apa.bgt.J();
        AggiornaOverlaySfondi();
        SalvaSfondi();
    }

    private async void BtnPack_Click(object s, RoutedEventArgs e)
    {
        int pack = 0;
        // Anything other than a button whose `Tag` is a numeric string selects pack 0.
        if (s is Button bottone && bottone.Tag is string tag && int.TryParse(tag, out int valore))
            pack = valore;
        await SelezionaPackAsync(pack, true);
    }

    private async Task SincronizzaPromptAsync()
    {
        // With no licence key nothing is synced and the cache stays as it is.
        if (string.IsNullOrWhiteSpace(_chiaveLicenza)) return;

        // The pack 1 cache is read before syncing, so the comparison below tells whether the
        // server changed it.
        var vecchia = PromptSyncService.CaricaDaCache(1);
        PromptSyncService.PromptItem[]? items = null;
        // Each owned normal pack is synced on its own; a failure is logged silently and the loop
        // goes on, and only the pack 1 result is kept for refreshing the screen.
        for (int pack = 1; pack <= MaxPackNormali; pack++)
        {
            if (!PackPosseduto(pack)) continue;
            try
            {
                var sincronizzati = await PromptSyncService.SincronizzaAsync(pack, _chiaveLicenza);
                if (pack == 1) items = sincronizzati;
            }
            catch (Exception ex)
            {
                AppLogger.Silent($"{apa.bgt.aLF()}{pack}", ex);
            }
        }

        // Pack 11 lies outside the normal range and is synced separately when owned; its result
        // does not drive a refresh.
        if (PackPosseduto(11))
        {
            try
            {
                await PromptSyncService.SincronizzaAsync(11, _chiaveLicenza);
            }
            catch (Exception ex)
            {
                AppLogger.Silent(apa.bgt.aLf(), ex);
            }
        }

        if (items != null)
        {
            // The refresh runs through the dispatcher so the pack controls are updated on the UI
            // thread.
            Dispatcher.Invoke(() =>
            {
                try
                {
                    // An identical list means nothing on screen needs to change.
                    if (vecchia != null && items.AsSpan().SequenceEqual(vecchia)) return;
                    // Only pack 1 or the pack 0 view is redrawn; any other open pack is left as it
                    // is.
                    if (_packCorrente == 1)
                    {
                        ApplicaCachedItems(items, 1);
                        SelezionaPack(1);
                    }
                    else if (_packCorrente == 0)
                    {
                        AggiornaPreferitiDaCache();
                        SelezionaPack(0);
                    }
                }
                catch (Exception ex) { AppLogger.Silent("Aggiornamento prompt", ex); }
            });
        }
    }

    private async Task InviaProfiloAsync()
    {
        if (string.IsNullOrEmpty(_chiaveLicenza)) return;

        try
        {
            // The marker file is written before the request and deleted only after a success
            // status, so it remains on disk whenever the post fails or throws.
            File.WriteAllText(ProfiloDaInviareFile, apa.bgt.CI());
        }
        catch { }

        try
        {
            var dati = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                [apa.bgt.WW()] = _chiaveLicenza,
                [apa.bgt.Fp()] = _adNome,
                [apa.bgt.agb()] = _adWhatsApp,
                [apa.bgt.agC()] = _adInstagram,
                [apa.bgt.agc()] = _adFacebook,
                [apa.bgt.agD()] = _adTikTok,
                [apa.bgt.agd()] = _adFrase,
                [apa.bgt.agE()] = _adGate,
                [apa.bgt.agF()] = _adGrazie,
                [apa.bgt.agf()] = _adSitoWeb,
                [apa.bgt.aLG()] = _adRecensioni,
                [apa.bgt.agg()] = _adLogoUrl,
                [apa.bgt.agH()] = _qrShowShare ? apa.bgt.CI() : apa.bgt.Cw(),
                [apa.bgt.agh()] = _qrShowCta ? apa.bgt.CI() : apa.bgt.Cw(),
                [apa.bgt.agI()] = _qrShowWm ? apa.bgt.CI() : apa.bgt.Cw(),
                [apa.bgt.agi()] = _qrCopyTag ? apa.bgt.CI() : apa.bgt.Cw(),
                [apa.bgt.agJ()] = _adCtaFrase
            });
            using HttpResponseMessage risposta = await _uploadHttp.PostAsync(apa.bgt.aLg(), dati);
            // A non-success status is logged with its numeric code, and the marker file is left in
            // place.
            if (!risposta.IsSuccessStatusCode)
            {
                AppLogger.Warn($"{apa.bgt.aLH()}{(int)risposta.StatusCode}{apa.bgt.aLh()}");
                return;
            }
            try
            {
                File.Delete(ProfiloDaInviareFile);
            }
            catch { }
            AppLogger.Info(apa.bgt.aLI());
        }
        catch (Exception ex)
        {
            AppLogger.Warn(apa.bgt.aLi() + ex.Message);
        }
    }
}
