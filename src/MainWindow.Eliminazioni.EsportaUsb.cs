/*
 * Deletes the selected events, exports their photos to a chosen removable drive, handles the
 * quick-print buttons and moves background, shape and frame files into trash folders. Each action
 * is an async void UI handler that logs its outcome through AppLogger and refreshes the view it
 * touched. Deletion and export share the _exportInCorso flag: both return at once while it is set,
 * and export holds it until it finishes. Export first plans every event's copies and checks the
 * total size against the drive's free space. It then copies one event at a time, reporting
 * progress and stopping early if the drive root disappears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Photobooth.Services;

namespace Photobooth;


public partial class MainWindow : Window
{
    private async void EliminaEventiSelezionati()
    {
        // Refused while an export holds _exportInCorso.
        if (_exportInCorso) return;
        var nomi = ScopeFoto();
        // An empty scope shows a message only when something is selected in _statSel; otherwise it
        // returns silently.
        if (nomi.Count == 0)
        {
            if (_statSel.Count > 0)
                MostraEsitoExport(Traduci(apa.bgt.afJ()), true);
            return;
        }
        var torna = ScopeEventi(nomi);
        // The photo total fills the confirmation text next to the event count.
        int foto = torna.Sum(UsbExportService.ContaFoto);
        if (!await ChiediConfermaAsync(Traduci(apa.bgt.afj()), string.Format(Traduci(apa.bgt.afK()), nomi.Count, foto), Traduci(apa.bgt.aFU()), Traduci(apa.bgt.aq())))
            return;
        // Starts with every selected name, compared case-insensitively; a failed deletion removes
        // its name, so RimuoviDaLocalEvents drops only events really deleted.
        var sparite = new HashSet<string>(nomi, StringComparer.OrdinalIgnoreCase);
        int ok = 0, ko = 0;
        foreach (EventStore.EventoMeta m3 in torna)
        {
            if (EventStore.EliminaEvento(m3, out var err))
            {
                ok++;
                AppLogger.Info(string.Concat(apa.bgt.afk(), m3.Nome, apa.bgt.aeJ(), m3.Cartella));
            }
            else
            {
                ko++;
                sparite.Remove(m3.Nome);
                AppLogger.Warn(string.Concat(apa.bgt.afL(), m3.Nome, apa.bgt.ib(), err));
            }
        }
        RimuoviDaLocalEvents(sparite);
        ApriStatistiche(null);
        string msg = string.Format(Traduci(apa.bgt.afl()), ok);
        // Any failure appends the failure count and shows the result as an error.
        if (ko > 0) msg += apa.bgt.afM() + string.Format(Traduci(apa.bgt.afm()), ko) + apa.bgt.DY();
        MostraEsitoExport(msg, ko > 0);
    }

    private async void EsportaEventiSuUsb()
    {
        if (_exportInCorso) return;
        AbilitaTastiEsportazione(false);
        if (_statSel.Count == 0)
        {
            MostraEsitoExport(Traduci(apa.bgt.afN()), true);
            return;
        }
        if (_exportDriveSel == null)
        {
            MostraEsitoExport(Traduci(apa.bgt.iM()), true);
            return;
        }
        if (!_exportElab && !_exportOrig)
        {
            MostraEsitoExport(Traduci(apa.bgt.afn()), true);
            return;
        }
        var chiavetta = _exportDriveSel;
        // The drive chosen at the start is captured in chiavetta and used throughout. Events whose
        // plan is empty are dropped, so totale and the per-event index count only events with
        // something to copy.
        var piani = ScopeEventi(null).Select(m3 => (Meta: m3, Eh: UsbExportService.Pianifica(m3, chiavetta.Root, elaborate: true, originali: true)))
            .Where(static x3 => x3.Eh.Count > 0).ToList();
        int totale = piani.Sum(static x3 => x3.Eh.Count);
        if (totale == 0)
        {
            MostraEsitoExport(Traduci(apa.bgt.afO()), true);
            return;
        }
        // Sizes are checked before any copy starts: for example, 5 GB planned against 3 GB free
        // aborts, showing both values as formatted by Gb.
        long da = piani.Sum(static x3 => x3.Eh.Sum(static l => l.Bytes));
        if (da > chiavetta.LiberoBytes)
        {
            MostraEsitoExport(string.Format(Traduci(apa.bgt.afo()), UsbExportService.Gb(da), UsbExportService.Gb(chiavetta.LiberoBytes)), true);
            return;
        }
        _exportInCorso = true;
        AggiornaRiepilogo();
        if (PnlStatExportProg != null)
            PnlStatExportProg.Visibility = Visibility.Visible;
        if (BarStatExport != null)
            BarStatExport.Value = 0.0;
        int copiati = 0, errori = 0, fatti = 0, idx = 0;
        bool scollegata = false;
        foreach (var (evt, piano) in piani)
        {
            idx++;
            int idxCap = idx;
            // Created on the UI thread, so callbacks update the controls there. The bar is
            // 100*(fatti + min(1, p/100))/totale; with fatti 0, p 50 and totale 4 it shows 12.5.
            // idxCap keeps each event's own index for its label.
            Progress<int> prog = new Progress<int>(delegate(int p)
            {
                if (BarStatExport != null)
                    BarStatExport.Value = 100.0 * (fatti + Math.Min(1.0, p / 100.0)) / totale;
                TxtStatExportMsg.Text = $"{idxCap}/{piani.Count} {evt.Nome}";
            });
            try
            {
                UsbExportService.Esito r = await UsbExportService.CopiaAsync(piano, prog, CancellationToken.None);
                copiati += r.Copiati;
                errori += r.Errori;
            }
            catch (Exception ex)
            {
                // A thrown copy counts every planned item of that event as an error, and the loop
                // goes on to the next event.
                errori += piano.Count;
                AppLogger.Warn(string.Concat(apa.bgt.afP(), evt.Nome, apa.bgt.ib(), ex.Message));
            }
            // A missing root after an event is taken as the drive being unplugged, and the
            // remaining events are skipped.
            if (!Directory.Exists(chiavetta.Root))
            {
                scollegata = true;
                break;
            }
        }
        // Yielding at Background priority lets queued progress callbacks run first, so they cannot
        // overwrite the final bar value set below.
        await Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.Background);
        if (scollegata)
        {
            MostraEsitoExport(Traduci(apa.bgt.afp()), true);
        }
        else
        {
            if (BarStatExport != null)
                BarStatExport.Value = 100.0;
            // The success text includes the copied count and a folder path under the drive root.
            string msg = apa.bgt.afQ() + string.Format(Traduci(apa.bgt.afq()), copiati) + apa.bgt.afR() + Path.Combine(chiavetta.Root, apa.bgt.gE());
            if (errori > 0)
                msg += apa.bgt.afM() + string.Format(Traduci(apa.bgt.afr()), errori) + apa.bgt.DY();
            MostraEsitoExport(msg, errori > 0);
        }
        // The flag is cleared and the buttons re-enabled only after the summary is logged.
        AppLogger.Info($"{apa.bgt.afS()}{piani.Count}{apa.bgt.afs()}{copiati}{apa.bgt.afT()}{errori}{apa.bgt.aft()}{chiavetta.Root}{(scollegata ? apa.bgt.afU() : apa.bgt.J())}");
        _exportInCorso = false;
        AbilitaTastiEsportazione(true);
    }

    private async void BtnHotStampa_Clic(object s, RoutedEventArgs e)
    {
        int n = 0;
        // The button's Tag gives the number; a missing or non-numeric Tag leaves 0.
        if (s is Button { Tag: string t } && int.TryParse(t, out int v))
            n = v;
        await StampaRapida(n, false);
    }

    private async void EliminaFileScheda(string f, string scheda)
    {
        // The active background cannot be deleted; full paths are compared case-insensitively.
        if (string.Equals(Path.GetFullPath(f), EcSfondoAttivo(), StringComparison.OrdinalIgnoreCase))
        {
            MostraOverlayErrore(Traduci(apa.bgt.afu()), null);
            return;
        }
        if (!await ChiediConfermaAsync(Traduci(apa.bgt.afV()), Traduci(apa.bgt.afv()), Traduci(apa.bgt.aFU()), Traduci(apa.bgt.aq())))
            return;
        // The file is moved into a trash folder rather than deleted; on failure the error is
        // logged and an overlay shown.
        if (!EventStore.FileNelCestino(new string[] { f }, out string err, AppPaths.CombineDir(apa.bgt.Bh())))
        {
            AppLogger.Warn(string.Concat(apa.bgt.afW(), Path.GetFileName(f), apa.bgt.afw(), err));
            MostraOverlayErrore(Traduci(apa.bgt.afX()), null);
            return;
        }
        AppLogger.Info(string.Concat(apa.bgt.afW(), Path.GetFileName(f), apa.bgt.afx()));
        RidisegnaGalleriaScheda(scheda);
    }

    private async void EliminaForma(int n)
    {
        if (_ecLavoro) return;
        if (!await ChiediConfermaAsync(Traduci(apa.bgt.afY()), Traduci(apa.bgt.afv()), Traduci(apa.bgt.aFU()), Traduci(apa.bgt.aq())))
            return;
        // With no user file for shape n, SalvaFormaRitoccata(n, null) is called instead of
        // trashing; otherwise the file goes to CartellaFormeEc's trash.
        if (!File.Exists(FileFormaTua(n)))
        {
            SalvaFormaRitoccata(n, null);
        }
        else if (!EventStore.FileNelCestino(new string[] { FileFormaTua(n) }, out string er, CartellaFormeEc))
        {
            AppLogger.Warn($"{apa.bgt.afy()}{n}{apa.bgt.afZ()}{er}");
            MostraOverlayErrore(Traduci(apa.bgt.afz()), null);
            return;
        }
        AppLogger.Info($"{apa.bgt.afy()}{n}{apa.bgt.afx()}");
        // If the deleted shape is the selected one, the selection falls back to the first shape
        // before the list is rebuilt.
        if (_ecForma.Id == $"{apa.bgt.Gp()}{n}")
            this.ScegliFormaEc(EditorCornice.Forme[0].Id);
        CostruisciFormeEc();
    }

    private async void EliminaCornice(string f)
    {
        if (_ecLavoro) return;
        if (string.Equals(Path.GetFullPath(f), EcSfondoAttivo(), StringComparison.OrdinalIgnoreCase))
        {
            MostraOverlayErrore(Traduci(apa.bgt.afu()), null);
            return;
        }
        if (!await ChiediConfermaAsync(Traduci(apa.bgt.afV()), Traduci(apa.bgt.afv()), Traduci(apa.bgt.aFU()), Traduci(apa.bgt.aq())))
            return;
        // The frame is trashed together with two companion files named by suffixes on its path;
        // only files that exist are passed.
        string[] file = new string[] { f, f + apa.bgt.hF(), f + apa.bgt.hf() }.Where(File.Exists).ToArray();
        if (!EventStore.FileNelCestino(file, out string err, AppPaths.CombineDir(apa.bgt.Bh())))
        {
            AppLogger.Warn(string.Concat(apa.bgt.aGA(), Path.GetFileName(f), apa.bgt.afw(), err));
            MostraOverlayErrore(Traduci(apa.bgt.afX()), null);
            return;
        }
        AppLogger.Info(string.Concat(apa.bgt.aGA(), Path.GetFileName(f), apa.bgt.afx()));
        EcMostraGalleria(false);
        AggiornaSwitchCorniceSetup();
    }
}
