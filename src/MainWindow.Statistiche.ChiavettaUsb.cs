/*
 * Lets the statistics screen copy the photos of the selected events to a USB stick, delete their
 * photos while keeping each event's statistics, run the first-launch in-app guide, and show AI
 * credit counts. The drive list in _exportDrive and the chosen stick in _exportDriveSel feed
 * AggiornaRiepilogo, which enables or disables the copy and delete buttons. Both actions set
 * _exportInCorso so a second click is ignored until their finally block clears it. The guide steps
 * live in PassiGuida, indexed by _guidaPasso; MostraPasso fills the texts and then
 * AggiornaVelostrip cuts a hole in the veil around the step's target.
 */
using Photobooth.Dialogs;
using Photobooth.Services;
using Photobooth.Services.Licensing;
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using QRCoder;
using System.Net.Http;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Photobooth
{
    public partial class MainWindow : Window
    {
        // ── Liste card pendrive (Statistiche → export) ───────────────
        private void RiempiChiavette(bool forza = false)
        {
            // Rebuilds the combo only when the drive list really changed. Lists are compared by
            // count and then by Descrizione position by position, so two sticks swapping order
            // count as a change. Passing forza skips this check.
            var drives = UsbExportService.Chiavette();
            // Ri-popola solo se cambia davvero l'elenco (USB inserita/rimossa): la chiavetta scelta
            // (per Root) sopravvive al refresh.
            bool cambio = drives.Count != _exportDrive.Count
                || drives.Zip(_exportDrive).Any(t => t.First.Descrizione != t.Second.Descrizione);
            // With nothing changed the combo keeps its items and selection; only the summary is
            // refreshed.
            if (!forza && !cambio && CmbStatDrive?.Items.Count > 0) { AggiornaRiepilogo(); return; }
            _exportDrive = drives;
            string? root = _exportDriveSel?.Root;
            // Keeps the previous stick if one with the same Root is still present, otherwise falls
            // back to the first stick, or null when there is none.
            _exportDriveSel = drives.FirstOrDefault(k => k.Root == root) ?? drives.FirstOrDefault();
            if (CmbStatDrive != null)
            {
                // Changing the items and SelectedIndex raises SelectionChanged, whose handler
                // reads the stick back from the item's Tag.
                CmbStatDrive.Items.Clear();
                // With no stick a single disabled placeholder with no Tag is added, so index 0
                // selects it and the selection stays null.
                if (_exportDrive.Count == 0) CmbStatDrive.Items.Add(new ComboBoxItem { Content = T("Nessuna chiavetta"), IsEnabled = false });
                else foreach (var k in _exportDrive) CmbStatDrive.Items.Add(new ComboBoxItem { Content = k.Descrizione, Tag = k });
                CmbStatDrive.SelectedIndex = _exportDriveSel == null ? 0 : _exportDrive.IndexOf(_exportDriveSel);
            }
            AggiornaRiepilogo();
        }

        private void UsbPanel_Loaded(object sender, EventArgs e) => RiempiChiavette();

        // Contenuto di una card: icona + testo.
        private StackPanel CardToggle(string iconaKey, string testo, double icona = 20)
        {
            // Icon control styled by IconaMask, with the icon resource passed through Tag; the gap
            // before the text reuses SECONDI_MINIMI_PER_ANNULLA as its right margin.
            var icn = new System.Windows.Controls.Control { Style = (Style)FindResource("IconaMask"), Tag = FindResource(iconaKey),
                Width = icona, Height = icona, Margin = new Thickness(0, 0, SECONDI_MINIMI_PER_ANNULLA, 0), VerticalAlignment = VerticalAlignment.Center };
            var txt = new TextBlock { Text = testo, VerticalAlignment = VerticalAlignment.Center };
            return new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children = { icn, txt } };
        }

        private void ImpostaBtnSel(Button? b, bool sel, string testo)
        {
            if (b == null) return;
            // Toggle look: a checked box glyph with filled pink background when selected, an empty
            // box with light background and pink border otherwise.
            b.Content = (sel ? "☑ " : "☐ ") + testo;
            b.Background = PennelloDaHex(sel ? "#D63D5A" : "#FFF8EF");
            b.Foreground = PennelloDaHex(sel ? "#FFFFFF" : "#3D3040");
            b.BorderBrush = PennelloDaHex(sel ? "#FFFFFF" : "#D63D5A");
            b.BorderThickness = new Thickness(1.5);
        }

        private void AggiornaRiepilogo()
        {
            // Summary text picks singular, none or plural form from the selection count.
            int n = _statSel.Count;
            if (TxtStatExportSel != null) TxtStatExportSel.Text = n == 1 ? T("1 evento selezionato") : n == 0 ? T("Nessun evento selezionato") : string.Format(T("{0} eventi selezionati"), n);
            if (TxtEvSceltiNomi != null) TxtEvSceltiNomi.Text = string.Join(", ", _statSel);

            // Copy needs at least one event, a chosen stick and no copy or deletion running;
            // delete does not need a stick.
            if (BtnStatEsporta != null) BtnStatEsporta.IsEnabled = n > 0 && _exportDriveSel != null && !_exportInCorso;
            if (BtnStatElimina != null) BtnStatElimina.IsEnabled = !_exportInCorso && n > 0;
            if (TxtEvEliminaSub != null) TxtEvEliminaSub.Text = n == 0 ? "" : T("Elimina definitivamente");

            // Subtitle defaults to "select first" with no events, or "no stick" when events are
            // chosen but no drive is.
            string copiaSub = n == 0 ? T("Seleziona prima") : T("Nessuna chiavetta");
            if (n > 0 && _exportDriveSel != null)
            {
                try
                {
                    // Counts the jobs of every selected event and sums their Dim sizes for the
                    // copy card; any failure is logged and leaves the subtitle blank.
                    var lavsCount = ScopeEventi(null).SelectMany(LavoriEvento).ToList();
                    copiaSub = string.Format(T("{0} elementi · {1}"), lavsCount.Count, Fmt(lavsCount.Sum(l => l.Dim)));
                }
                catch (Exception ex) { AppLogger.Silent("Conteggio elementi scope copia fallito", ex); copiaSub = ""; }
            }
            if (TxtEvCopiaSub != null) TxtEvCopiaSub.Text = copiaSub;
        }

        /// <summary>
        /// Keeps only the selected names that IsLocale accepts.
        /// </summary>
        private List<string> ScopeFoto() => _statSel.Where(IsLocale).ToList();

        // Eventi coinvolti: quelli selezionati (o i nomi passati).
        private List<EventStore.EventoMeta> ScopeEventi(IEnumerable<string>? nomi = null)
        {
            // Each name is matched either on Nome or on the NomeSicuro form of the name; names
            // with no event are dropped and Distinct removes repeated events.
            var tutti = EventStore.TuttiGliEventi();
            return (nomi ?? _statSel).Select(s => tutti.FirstOrDefault(e => e.Nome == s || e.NomeSicuro == AppPaths.NomeSicuro(s)))
                .Where(e => e != null).Select(e => e!).Distinct().ToList();
        }

        private void CmbStatDrive_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Reads the stick from the selected item's Tag; the placeholder item has none, so the
            // selection becomes null and export is disabled.
            _exportDriveSel = ((CmbStatDrive?.SelectedItem as ComboBoxItem)?.Tag) as UsbExportService.Chiavetta;
            AggiornaRiepilogo();
        }
        /// <summary>
        /// Flips the processed-photos flag, redraws the toggle and refreshes the buttons.
        /// </summary>
        private void SceltaElabChk_Click(object sender, RoutedEventArgs e) { _exportElab = !_exportElab; ImpostaBtnSel(BtnStatElab, _exportElab, T("Solo elaborate")); AggiornaRiepilogo(); }
        /// <summary>
        /// Same as the processed toggle, for original photos.
        /// </summary>
        private void SceltaOrigChk_Click(object sender, RoutedEventArgs e) { _exportOrig = !_exportOrig; ImpostaBtnSel(BtnStatOrig, _exportOrig, T("Solo originali")); AggiornaRiepilogo(); }

        private void StatExportProgMostra(string testo, bool ok)
        {
            // The progress panel is shown even if its text block is missing; the text turns green
            // for ok and red otherwise.
            if (PnlStatExportProg != null) PnlStatExportProg.Visibility = Visibility.Visible;
            if (TxtStatExportProg == null) return;
            TxtStatExportProg.Text = testo;
            TxtStatExportProg.Foreground = PennelloDaHex(ok ? "#15803D" : "#B91C1C");
        }

        // ── Export ──────────────────────────────────────────────────
        private async void BtnEsporta_Click(object sender, RoutedEventArgs e)
        {
            // Statistiche → card "Copia sulla chiavetta". _exportDriveSel = card selezionata.
            if (_exportInCorso) return;
            // The stick is captured once so a combo change during the await cannot redirect the
            // copy.
            var drive = _exportDriveSel;
            if (drive == null) { CamDialog.Info(this, T("Nessuna chiavetta USB rilevata.\nInserisci la chiavetta e riprova."), T("Chiavetta non rilevata")); return; }
            if (_statSel.Count == 0) { CamDialog.Info(this, T("Seleziona almeno un evento."), T("Nessun evento selezionato")); return; }

            bool haElab = _exportElab;
            bool haOrig = _exportOrig;
            // At least one of the two photo kinds must be chosen before anything is copied.
            if (!haElab && !haOrig) { CamDialog.Info(this, T("Seleziona almeno un tipo di foto (Solo elaborate / Solo originali)."), "Export"); return; }

            // Only jobs that still exist are counted and copied; an empty result stops with a
            // message before any confirmation.
            var lavs = SoloEsistenti(NomiInScope(null)).ToList();
            if (lavs.Count == 0) { CamDialog.Info(this, T("Non ci sono foto negli eventi selezionati."), T("Niente da copiare")); return; }

            if (!CamDialog.Confirm(this, string.Format(T("Stai per copiare {0} elementi ({1}).\n\nContinuare?"), lavs.Count, Fmt(lavs.Sum(l => l.Dim))), T("Conferma copia"))) return;

            // From here the busy flag blocks both handlers, and the finally block below always
            // clears it and hides the mask.
            _exportInCorso = true;
            BtnStatEsporta.IsEnabled = false;
            CndMsg.Text = T("Copia in corso");
            CndSpinner.Start();
            CndMask.Visibility = Visibility.Visible;
            StatExportProgMostra(T("In corso…"), ok: true);          // icona+testo di stato in alto (mostra → ti avvisa che ha iniziato)

            // Mostra RIEPILOGO POSTA (non la preview): durante la copia l'utente vede subito su cosa sta lavorando.
            // Aggiunge PnlStatLavLayout + aggiorna il tablay (così resta visibile la navigazione: SelJobsPanel resta col suo tab attivo).
            MostraLavorazioneInStatistiche();
            // Switches the job tab to one matching the copied kind: tab 0 with processed chosen
            // goes to 1, tab 1 with originals goes to 0, tab 2 goes to 1 if processed is chosen,
            // else 0. Other combinations keep the current tab.
            if (_tabJobSel == 0 && haElab)      { _tabJobSel = 1; AggiornaStatsSezioni(); if (_tabsJobSub != null) _tabsJobSub.Visibility = Visibility.Visible; }
            else if (_tabJobSel == 1 && haOrig) { _tabJobSel = 0; AggiornaStatsSezioni(); if (_tabsJobSub != null) _tabsJobSub.Visibility = Visibility.Visible; }
            else if (_tabJobSel == 2)           { _tabJobSel = haElab ? 1 : 0; AggiornaStatsSezioni(); if (_tabsJobSub != null) _tabsJobSub.Visibility = Visibility.Visible; }

            try
            {
                // Copies on the chosen stick's root and returns the number of exported events,
                // used in the toast.
                var esportati = await UsbExportService.CopiaLavoriAsync(lavs, drive.Root, haElab, haOrig);
                // Runs the eject check on the same root before success is reported.
                await VerificaEject(drive.Root, true);
                StatExportProgMostra(T("✓ Copia completata"), ok: true);
                // Attesa breve + polling scadenza token: il toast appare dopo che il token
                // viene letto (senza attese extra, con watchdog se la scadenza non arriva).
                _ = Task.Run(async () =>
                {
                    // Background wait: after 300 ms it polls every 100 ms, for at most 3 s, until
                    // either token expiry time is set, then posts the toast through the UI thread.
                    await Task.Delay(300);
                    var deadline = DateTime.UtcNow.AddSeconds(3);
                    while (DateTime.UtcNow < deadline
                        && VercelSupabaseUploader.TokenScadenzaUtc == default
                        && UsbExportService.TokenScadutoUtc == default)
                        await Task.Delay(100);
                    await ToastService.ExecOnUiThreadAsync(this,
                        string.Format(T("Sicuro da rimuovere · {0} evento{1}"),
                            esportati, esportati == 1 ? "" : "i"), "ok");
                });
            }
            catch { StatExportProgMostra(T("✗ Copia non riuscita"), ok: false); }   // errore = riquadro ROSSO
            finally
            {
                // AggiornaRiepilogo runs after the flag is cleared, so it re-enables the copy
                // button when a selection and stick remain.
                _exportInCorso = false;
                CndSpinner.Stop();
                CndMask.Visibility = Visibility.Collapsed;
                AggiornaRiepilogo();
            }
        }

        // "Elimina eventi": cancella solo le FOTO degli eventi selezionati (su PC, tutte — anche non sincronizzate —
        // e sul cloud), ma tiene il record/le statistiche di ogni evento (le foto diventano 0, segnate "📁 eliminato").
        // Attiva → prima "Chiudi evento e prepara prossimo". Singolo o multipli.
        private async void BtnElimina_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while a copy or deletion is running.
            if (_exportInCorso) return;
            if (_statSel.Count == 0) { CamDialog.Info(this, T("Seleziona almeno un evento."), T("Nessun evento selezionato")); return; }

            // Outside Spegnimento mode the user must first confirm closing the running session; in
            // Spegnimento mode both steps are skipped.
            if (_modalita != ModalitaApp.Spegnimento && !CamDialog.PreChiediConferma(this)) return;
            // Tracks whether the session close succeeded; when it did, the finally block leaves
            // the button state as is.
            bool andata = false;
            try
            {
                if (_modalita != ModalitaApp.Spegnimento)
                {
                    BtnStatElimina.IsEnabled = false;
                    AggiornaMinuteriaTxt();
                    // Gives the minuteria text a default label when it is blank after newlines are
                    // removed.
                    if (_minuteria.Text.Replace(Environment.NewLine, "").Trim().Length == 0) _minuteria.Text = T("Eventi eliminati");
                    // With an event in progress the button first closes the session; once it is
                    // closed no event is in progress, so the mode check below lets the deletion go on.
                    andata = await ChiudiSessioneCoreAsync("");
                }
            }
            finally
            {
                // When no close happened or it failed, the delete button and summary are restored
                // here.
                if (!andata) { BtnStatElimina.IsEnabled = !_exportInCorso; AggiornaRiepilogo(); }
            }
            // Deletion only happens with no event in progress (Spegnimento): a failed close stops
            // here.
            if (_modalita != ModalitaApp.Spegnimento) return;

            // The names set and the matching events are captured before deletion so the events can
            // still be merged into the global store afterwards.
            var nomi = _statSel.ToHashSet();
            var eventiDaElim = ScopeEventi(nomi);
            var lavs = SoloEsistenti(NomiInScope(null)).ToList();
            // Counts cloud-published media across every photo of the jobs; the cloud paragraph of
            // the confirmation appears only when this is above zero.
            int nCloud = lavs.Sum(l => l.Foto.Sum(f => f.MediaAssets.Count(m => m.IsCloudPublished)));
            string cloudPart = nCloud > 0 ? "\n\n" + string.Format(T("Sul cloud l'evento diventa solo statistiche (foto rimosse): {0} foto pubbliche su Supabase."), nCloud) : "";
            // Destructive confirmation that cannot be postponed; declining leaves every photo
            // untouched.
            if (!CamDialog.Confirm(this, string.Format(T("Stai per eliminare le FOTO di {0} elementi.\n\nL'evento resta nello storico con le sue statistiche (foto azzerate, segnato 📁 eliminato). Usa ♻ Ripristina (più sotto nelle Statistiche) per rimetterle a posto.{1}"), lavs.Count, cloudPart), T("Elimina eventi"), destructive: true, posticipabile: false)) return;

            // Both buttons are disabled and the status is red while photos are removed.
            _exportInCorso = true;
            BtnStatElimina.IsEnabled = BtnStatEsporta.IsEnabled = false;
            CndMsg.Text = T("Elimino foto");
            CndSpinner.Start();
            CndMask.Visibility = Visibility.Visible;
            StatExportProgMostra(T("Eliminazione…"), ok: false);            // rosso: stai cancellando
            try
            {
                // Jobs in the on-screen list that are about to be deleted are collected first so
                // their cards can be removed afterwards.
                var esclusi = _jobs.Where(l => lavs.Contains(l)).ToList();   // job in lista da rimuovere (allineo le card)
                // Deletion runs on a worker thread; its result carries the deleted photo count and
                // the cloud purge data.
                var risultato = await Task.Run(() => EventStore.CancellaEventi(nomi, lavs));
                // A failed merge into the global store is only logged and does not count as a
                // failed deletion.
                try { EventStore.UnisciAlGlobale(eventiDaElim); } catch (Exception ex) { AppLogger.Warn(T("Unione globale fallita: ") + ex.Message); }
                _statSel.Clear();
                foreach (var l in esclusi) _jobs.Remove(l);
                StatExportProgMostra(string.Format(T("✓ Eliminate {0} foto · statistiche conservate"), risultato.FotoEliminate), ok: true);
                // The success message stays visible for 1.3 s before the two cloud purges start
                // without being awaited.
                await Task.Delay(1300);
                _ = VercelSupabaseUploader.ElengApplicaDetachAsync(risultato.CloudPurge);   // rimuove i cuori da foto_elengs / feste_elenchi
                _ = SupabaseUploader.ApplicaPurgeAsync(risultato.CloudPurge);               // rimuove le foto pubbliche
            }
            catch { StatExportProgMostra(T("✗ Eliminazione non riuscita"), ok: false); }
            finally
            {
                // The session flag is cleared during cleanup, set back for the summary refresh and
                // the totals reload, then cleared again.
                var evDaRefreshare = _evSessioneTrovata;
                _evSessioneTrovata = false;
                // Resets the preview actions, so the Statistics arrows no longer act as a guide.
                AxPreviewActions.SetActions(PreviewActions.Reset);      // le freccette di navigazione Statistiche non fanno più da guida
                _exportInCorso = false;
                CndSpinner.Stop();
                CndMask.Visibility = Visibility.Collapsed;
                _evSessioneTrovata = evDaRefreshare;
                AggiornaRiepilogo();
                _ = CaricaTotaliEventiIndexedDbAsync();
                _evSessioneTrovata = false;
            }
        }

        // Rimuove gli eventi indicati dalla storia-eventi.
        private void RimuoviDaLocalEvents(HashSet<string> nomi)
        {
            // An empty set returns at once and leaves the file as it is.
            if (nomi.Count == 0) return;
            try
            {
                if (!File.Exists(EventiStoriaFile)) return;
                // A missing file or a JSON null leaves nothing to do; a root that is not an array
                // throws and is logged by the catch below.
                var arr = JsonNode.Parse(File.ReadAllText(EventiStoriaFile))?.AsArray();
                if (arr == null) return;
                // Walks backwards so RemoveAt does not shift entries not yet visited.
                for (int i = arr.Count - 1; i >= 0; i--)
                {
                    // Entries without a string "evento" field count as the empty name.
                    string ev = (arr[i] as JsonObject)?["evento"]?.GetValue<string>() ?? "";
                    if (nomi.Contains(ev)) arr.RemoveAt(i);
                }
                // Rewrites the whole array through an atomic write.
                ScriviFileAtomico(EventiStoriaFile, arr.ToJsonString());
            }
            catch (Exception ex) { Photobooth.Services.AppLogger.Warn("Pulizia dalla storia-eventi fallita: " + ex.Message); }
        }

        // ── In-app guide ────────────────────────────────────────────
        // Passi della guida: titolo (chiave base delle traduzioni del passo), elemento da evidenziare
        // e stato ok/da sistemare (null = nessuno stato mostrato).
        private (string titolo, Func<FrameworkElement?> target, Func<bool?> stato)[] PassiGuida => new (string, Func<FrameworkElement?>, Func<bool?>)[]
        {
            ("Benvenuto", () => null, () => null),
            ("Thermal printer", () => BtnBenvenutoSetup, () => _stampanteHardware == null ? null : !_stampanteHardware.Contains("queue full") && !_stampanteHardware.Contains("offline") && !_stampanteHardware.Contains("out of paper") && !_stampanteHardware.Contains("paper jam") && !_stampanteHardware.Contains("pause")),
            ("Plug & play brain", () => BtnBenvenutoSetup, () => _aiAgentOk),
            ("DSLR camera link", () => BtnBenvenutoSetup, () => _fotocameraOk),
            ("evento", () => DropBenvenutoSetup, () => _comfyHandshakeOk ? true : _comfyDroppedJson != null ? false : null),
            ("Home grid", () => PageIdle, () => null),
        };

        // L'overlay si mostra dopo il BENVENUTO (non su finestre bloccanti: scheda, spegnimento, confermi)
        // e solo con la pagina Setup visibile e la pagina Idle nascosta; altrimenti riprova più tardi.
        private void ProvaMostraGuida()
        {
            // The flag file marks the guide as already seen, so it never reappears after finishing
            // or skipping.
            if (File.Exists(GuidaVistaFile)) return;
            // Any blocking overlay, the Setup page hidden or the Idle page showing postpones the
            // guide.
            if (OverlayAttivazione.Visibility == Visibility.Visible || OverlayScaduta.Visibility == Visibility.Visible
                || OverlayTrialScaduto.Visibility == Visibility.Visible || OverlaySessioneAttiva.Visibility == Visibility.Visible
                || PageSetup.Visibility != Visibility.Visible || PageIdle.Visibility == Visibility.Visible)
            {
                // Retries every 3 s with a fresh one-shot timer; the counter is never reset, so
                // after 200 tries (about 600 s) it gives up for this run.
                if (++_guidaAttese > 200) return;            // ~10 min d'attesa: niente insistenza oltre, verrà alla prossima apertura
                var tSetup = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                tSetup.Tick += (_, _) => { tSetup.Stop(); ProvaMostraGuida(); };
                tSetup.Start();
                return;
            }
            MostraGuida();
        }

        private void MostraGuida()
        {
            // Always restarts from the first step.
            _guidaPasso = 0;
            OverlayGuida.Visibility = Visibility.Visible;
            // The veil timer is created once and reused, so GuidaVelo_Tick is attached only one
            // time.
            if (_guidaTimer == null) { _guidaTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) }; _guidaTimer.Tick += GuidaVelo_Tick; }
            _guidaTimer.Start();
            MostraPasso();
        }

        private void TerminaGuida()
        {
            // Logs "Apprendimento" when the last step was reached and "Puntata" otherwise, with
            // the 1-based step number; skipping on step 3 sends "3".
            TracciaEvento(_guidaPasso >= PassiGuida.Length - 1 ? "Apprendimento" : "Puntata", (_guidaPasso + 1).ToString());
            OverlayGuida.Visibility = Visibility.Collapsed;
            _guidaTimer?.Stop();
            // Writes the timestamp flag file; if this fails it is only logged and the guide will
            // be offered again next launch.
            try { AppPaths.ScriviAtomico(GuidaVistaFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm")); }
            catch (Exception ex) { AppLogger.Silent("Segno guida completata fallito", ex); }
        }

        // Aggiorna testi e pulsanti del passo corrente e porta in vista il suo elemento;
        // velo e scheda si riposizionano a layout pronto.
        private void MostraPasso()
        {
            var passi = PassiGuida; var p = passi[_guidaPasso];
            var titolo = p.titolo;
            var target = p.target;
            // Step counter text, e.g. "2 di 6" on the second of six steps.
            TxtGuidaPasso.Text = string.Format(T("{0} di {1}"), _guidaPasso + 1, passi.Length);
            // Translation keys are built from the step title, e.g. "Guida: evento (titolo)" and
            // "Guida: evento (testo)".
            TxtGuidaTitolo.Text = T("Guida: " + titolo + " (titolo)");
            TxtGuidaTesto.Text = T("Guida: " + titolo + " (testo)");
            BtnGuidaSalta.Content = T("💫 Salta e inizia");
            BtnGuidaIndietro.Content = T("⬅ Indietro");
            BtnGuidaIndietro.Visibility = _guidaPasso > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Next button label: the finishing text on the last step, the starting text on the
            // first, the generic next label otherwise.
            BtnGuidaAvanti.Content = T(_guidaPasso == passi.Length - 1 ? "✅ Avanti!" : _guidaPasso == 0 ? "👏 Iniziale" : "➡ Successivo");
            // Hidden rather than collapsed, so the button row keeps its layout on the last step.
            BtnGuidaSalta.Visibility = _guidaPasso == passi.Length - 1 ? Visibility.Hidden : Visibility.Visible;   // ultimo passo: niente da saltare
            // Link al video solo sul primo e sull'ultimo passo.
            BtnGuidaYoutube.Content = T("🎬 Header: Scarica il manuale video completo!");
            // The video button appears only on the first and last steps.
            BtnGuidaYoutube.Visibility = _guidaPasso == 0 || _guidaPasso == passi.Length - 1 ? Visibility.Visible : Visibility.Collapsed;
            target()?.BringIntoView();
            // Positioning waits for Loaded priority so the target's new layout is measured, and is
            // skipped while the window has no width.
            Dispatcher.BeginInvoke(new Action(() => { if (ActualWidth >= 1) AggiornaVelostrip(true); }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // Riposiziona velostrip (anello sul target — il tap ci passa attraverso) e scheda itinerante (no target → al centro).
        private void AggiornaVelostrip(bool riposizionaScheda)
        {
            var passi = PassiGuida; var p = passi[_guidaPasso];
            var stato = p.stato;
            var target = p.target;
            double ow = OverlayGuida.ActualWidth, oh = OverlayGuida.ActualHeight;
            // Nothing is drawn while the overlay is narrower than SECONDI_MINIMI_PER_ANNULLA.
            if (ow < SECONDI_MINIMI_PER_ANNULLA) return;
            var st = stato();
            BrdGuidaStato.Visibility = st == null ? Visibility.Collapsed : Visibility.Visible;
            if (st != null)
            {
                // Green for a ready step, amber for one still to fix; the badge background uses
                // the same color at low alpha.
                var c = st.Value ? Color.FromRgb(0x3F, 0xD0, 0x8F) : Color.FromRgb(0xF5, 0xB4, 0x45);
                TxtGuidaStato.Text = (st.Value ? "☑ " : "⚠ Non ancora") + T("Guida: " + p.titolo + " (stato) " + (st.Value ? "sei a posto, non c'è nulla da sistemare qui" : "qui manca ancora qualcosa: sistemalo e arrivi già a posto"));
                TxtGuidaStato.Foreground = new SolidColorBrush(c);
                BrdGuidaStato.Background = new SolidColorBrush(Color.FromArgb(0x22, c.R, c.G, c.B));
            }
            FrameworkElement? t = target();
            Rect hole = Rect.Empty;
            // A hole is cut only for a target that is visible and has been laid out.
            if (t != null && t.IsVisible && t.ActualWidth > 0)
            {
                var tl = t.TranslatePoint(new Point(0, 0), OverlayGuida);
                // The hole starts SECONDI_MINIMI_PER_ANNULLA above and left of the target and
                // grows by FpsMinimi in width and height.
                hole = new Rect(tl.X - SECONDI_MINIMI_PER_ANNULLA, tl.Y - SECONDI_MINIMI_PER_ANNULLA, t.ActualWidth + FpsMinimi, t.ActualHeight + FpsMinimi);
                hole.Intersect(new Rect(0, 0, ow, oh));   // mai oltre la finestra (sennò velo e anello spariscono insieme)
            }
            var velo = new RectangleGeometry(new Rect(0, 0, ow, oh));
            // The veil is the whole overlay minus a rounded hole; a hole clipped away entirely by
            // the intersection becomes empty, so the veil is full and the ring hidden.
            GuidaVelo.Data = hole.IsEmpty ? velo : new CombinedGeometry(GeometryCombineMode.Exclude, velo, new RectangleGeometry(hole, EffettiTapTolleranza, EffettiTapTolleranza));
            GuidaAnello.Visibility = hole.IsEmpty ? Visibility.Collapsed : Visibility.Visible;
            if (!hole.IsEmpty) { GuidaAnello.Margin = new Thickness(hole.X, hole.Y, 0, 0); GuidaAnello.Width = hole.Width; GuidaAnello.Height = hole.Height; }
            if (!riposizionaScheda) return;
            // Measures the card so its real size is used for placement.
            GuidaScheda.UpdateLayout();
            double sw = GuidaScheda.ActualWidth, sh = GuidaScheda.ActualHeight, sx, sy;
            // With no hole the card is centered in the overlay.
            if (hole.IsEmpty) { sx = (ow - sw) / 2; sy = (oh - sh) / 2; }
            else
            {
                // Horizontally the card is centered on the hole and kept FpsMinimi inside both
                // edges.
                sx = Math.Clamp(hole.X + hole.Width / 2 - sw / 2, FpsMinimi, Math.Max(FpsMinimi, ow - sw - FpsMinimi));
                // Placement order: below the hole if it fits, else above, else vertically centered
                // beside the hole, on the right if there is room, otherwise on the left.
                if (hole.Bottom + FpsMinimi + sh < oh - FpsMinimi) sy = hole.Bottom + FpsMinimi;
                else if (hole.Top - FpsMinimi - sh > FpsMinimi) sy = hole.Top - FpsMinimi - sh;
                else { sy = Math.Clamp(hole.Y + hole.Height / 2 - sh / 2, FpsMinimi, Math.Max(FpsMinimi, oh - sh - FpsMinimi)); sx = hole.Right + FpsMinimi + sw < ow - FpsMinimi ? hole.Right + FpsMinimi : Math.Max(FpsMinimi, hole.Left - FpsMinimi - sw); }
            }
            GuidaScheda.Margin = new Thickness(sx, sy, 0, 0);
        }

        /// <summary>
        /// Any overlay resize repositions veil, ring and card.
        /// </summary>
        private void OverlayGuida_SizeChanged(object sender, SizeChangedEventArgs e) => AggiornaVelostrip(true);

        private void BtnGuidaAvanti_Click(object sender, RoutedEventArgs e)
        {
            // On the last step the next button finishes the guide instead of advancing.
            if (_guidaPasso >= PassiGuida.Length - 1) { TerminaGuida(); return; }
            _guidaPasso++;
            MostraPasso();
        }

        /// <summary>
        /// Going back is ignored on the first step.
        /// </summary>
        private void BtnGuidaIndietro_Click(object sender, RoutedEventArgs e) { if (_guidaPasso > 0) { _guidaPasso--; MostraPasso(); } }

        private void BtnGuidaSalta_Click(object sender, RoutedEventArgs e) => TerminaGuida();

        /// <summary>
        /// Opens the shop window with the same key used for the video button label.
        /// </summary>
        private void BtnGuidaYoutube_Click(object sender, RoutedEventArgs e) => ShopWindow.Apri("Header: Scarica il manuale video completo!");

        // ── Crediti AI ──────────────────────────────────────────────
        private void AggiornaCreditiUi()
        {
            // In trial mode a known total also becomes the remaining trial count.
            if (_isTrial && _creditiTotali >= 0) _trialAiRemaining = _creditiTotali;
            if (TxtCreditiEvento != null) TxtCreditiEvento.Text = _creditiEvento + " " + T("crediti usati nell'evento");
            if (TxtCreditiTotali != null)
            {
                // A negative total means unavailable and int.MaxValue means unlimited; trial mode
                // shows remaining generations instead.
                TxtCreditiTotali.Text = _isTrial ? string.Format(T("Prova: {0} generazioni AI rimaste"), _trialAiRemaining)
                    : _creditiTotali < 0 ? T("Crediti non disponibili")
                    : _creditiTotali == int.MaxValue ? "∞ " + T("crediti")
                    : _creditiTotali + " " + T("crediti");
                string colore = "#FFFFFF";
                // Warning colors apply only to a finite paid balance: below 60 red, below 150
                // amber, white otherwise.
                if (!_isTrial && _creditiTotali >= 0 && _creditiTotali != int.MaxValue)
                {
                    if (_creditiTotali < 60) colore = "#EF4444";
                    else if (_creditiTotali < 150) colore = "#F59E0B";
                }
                TxtCreditiTotali.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colore));
            }
            if (TxtTopbarCrediti != null)
            {
                // Same rules as the panel text in short form, with a dash for an unknown balance.
                TxtTopbarCrediti.Text = _isTrial ? $"{_trialAiRemaining}" : _creditiTotali < 0 ? "—" : _creditiTotali == int.MaxValue ? "∞" : _creditiTotali.ToString();
                string colore = "#F8FAFC";
                if (!_isTrial && _creditiTotali >= 0 && _creditiTotali != int.MaxValue)
                {
                    if (_creditiTotali < 60) colore = "#EF4444";
                    else if (_creditiTotali < 150) colore = "#F59E0B";
                }
                TxtTopbarCrediti.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colore));
            }
            if (TxtTopbarCreditiLabel != null) TxtTopbarCreditiLabel.Text = _isTrial ? T("prova AI") : T("crediti");
            if (TxtTopbarCreditiBreakdown != null)
            {
                // Unlike the panel breakdown below, this one is also shown in trial mode when the
                // total is finite.
                if (_creditiTotali >= 0 && _creditiTotali != int.MaxValue)
                {
                    // Integer division gives whole generations, e.g. 250 credits at cost 4 gives
                    // 62 effects; a cost of zero or less shows the raw total.
                    int effetti = CreditiCostoEffettoAi > 0 ? _creditiTotali / CreditiCostoEffettoAi : _creditiTotali;
                    int sfondi = CreditiCostoSfondo > 0 ? _creditiTotali / CreditiCostoSfondo : _creditiTotali;
                    TxtTopbarCreditiBreakdown.Text = string.Format(T("≈ {0} effetti AI · {1} sfondi"), effetti, sfondi);
                    TxtTopbarCreditiBreakdown.Visibility = Visibility.Visible;
                }
                else TxtTopbarCreditiBreakdown.Visibility = Visibility.Collapsed;
            }
            if (TxtCreditiBreakdown != null)
            {
                if (!_isTrial && _creditiTotali >= 0 && _creditiTotali != int.MaxValue)
                {
                    int effetti = CreditiCostoEffettoAi > 0 ? _creditiTotali / CreditiCostoEffettoAi : _creditiTotali;
                    int sfondi = CreditiCostoSfondo > 0 ? _creditiTotali / CreditiCostoSfondo : _creditiTotali;
                    TxtCreditiBreakdown.Text = "≈ " + effetti + " " + T("effetti AI") + " · ≈ " + sfondi + " " + T("sfondi");
                    TxtCreditiBreakdown.Visibility = Visibility.Visible;
                }
                else TxtCreditiBreakdown.Visibility = Visibility.Collapsed;
            }
            AggiornaDisponibilitaAi();
            // The event low-credit warning may be shown again once the balance is back to 30 or
            // more.
            if (_creditiTotali >= 30) _avvisoCreditiEventoMostrato = false;
        }

        // Avviso crediti bassi (sotto 200, più severo sotto 100); non in prova né con crediti illimitati/sconosciuti.
        private void ControllaCreditiBassi()
        {
            // Trial, unknown and unlimited balances never warn.
            if (_isTrial || _creditiTotali < 0 || _creditiTotali == int.MaxValue) return;
            if (_creditiTotali >= 200) return;
            // 150 credits gives the "in esaurimento" warning, 80 gives "quasi esauriti"; 200 or
            // more returns above.
            string chiave = _creditiTotali < 100 ? "Crediti AI quasi esauriti" : "Crediti AI in esaurimento";
            // Runs the warning on the UI thread and waits for it, so this method can be called
            // from a background thread.
            Dispatcher.Invoke(() => MostraAvvisoCrediti(chiave));
        }
    }
}
