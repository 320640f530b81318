/*
 * Fills the grid of AI effect slots from cached prompt packs and from the user's favourites, and
 * keeps each slot's label, thumbnail, enabled state, visibility and max-people badge in step with
 * the session. Selecting a pack loads its cached prompts into the `_session` slot arrays, and only
 * then does `CaricaAnteprimeAI` read those arrays to draw the grid. Pack 0 is the favourites view:
 * each of 24 favourites stores a source pack and a slot number in parallel arrays, and these are
 * resolved against each source pack's cache. In compact view, packs are paired by their position
 * in the ordered, filtered list, and pack 9 suspends compact view while it is selected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Linq;
using System.Windows.Threading;
using Photobooth.Services;
using WpfImage = System.Windows.Controls.Image;

namespace Photobooth
{
    public partial class MainWindow : Window
    {
        // ─────────────────── CACHE RICARICA ANTEPRIME ───────────────────
        private void CaricaCachedItemsQuiet(int packNum)
        {
            // The cache may return null. The empty array then makes every slot fall back to its
            // default name and empty settings.
            var cached = PromptSyncService.CaricaDaCache(packNum);
            ApplicaCachedItems(cached ?? Array.Empty<PromptSyncService.PromptItem>(), packNum);
        }

        // ─────────────────── AI PROMPTS ───────────────────
        /// <summary>Applica gli items alle slot session; slotOffset permette di caricare
        /// un pack secondario nelle slot successive.</summary>
        private void ApplicaItemsAlSlot(PromptSyncService.PromptItem[] items, int slotOffset)
        {
            // Every slot in the block is reset first and then overwritten from the item with the
            // same index. Slots past the end of `items` therefore keep their defaults instead of
            // values from a previous pack.
            for (int i = 0; i < CorniciRecentiMax; i++)
            {
                int s = i + slotOffset;
                _session.PromptNomi[s] = "Scatto " + (i + 1);
                _session.Prompts[s] = "";
                _session.MotoriIA[s] = "";
                _session.ProviderIA[s] = "";
                _session.RisoluzioneIA[s] = "";
                _session.QualitaIA[s] = "";
                _session.MaxPersoneIA[s] = 0;
                if (i < items.Length)
                {
                    var item = items[i];
                    // A blank name or prompt keeps the default written above. Engine, provider,
                    // resolution and quality are only null-coalesced, so blank strings are copied
                    // through.
                    if (!string.IsNullOrWhiteSpace(item.Nome)) _session.PromptNomi[s] = item.Nome;
                    if (!string.IsNullOrWhiteSpace(item.Prompt)) _session.Prompts[s] = item.Prompt;
                    _session.MotoriIA[s] = item.Motore ?? "";
                    _session.ProviderIA[s] = item.Provider ?? "";
                    _session.RisoluzioneIA[s] = item.Risoluzione ?? "";
                    _session.QualitaIA[s] = item.Qualita ?? "";
                    _session.MaxPersoneIA[s] = item.MaxPersone;
                }
            }
        }

        /// <summary>
        /// With no offset, items go to the second block of slots. This is the block used for the
        /// paired pack in compact view: if `CorniciRecentiMax` is 12, item 0 lands in slot 12,
        /// shown on button 13.
        /// </summary>
        private void ApplicaItemsAlSlot(PromptSyncService.PromptItem[] items) => ApplicaItemsAlSlot(items, CorniciRecentiMax);

        private void ApplicaCachedItems(PromptSyncService.PromptItem[] items, int packNum)
        {
            ApplicaItemsAlSlot(items, 0);
            // A failure while refreshing the shot info is only logged. Loading the cache still
            // completes and the info line is still written.
            try { AggiornaInfoScattoIA(); } catch (Exception ex) { AppLogger.Silent("Ripristino impostazioni IA dallo stato", ex); }
            AppLogger.Info($"AI: pack effetti {packNum} caricato da cache ({items.Length} prompt)");
        }

        /// <summary>Carica i prompt dalla cache ai dell'utente per i preferiti (PackSource + slot).</summary>
        private void ApplicaCachedItemsPreferiti(PromptSyncService.PromptItem[] items)
        {
            // Favourites always cover 24 positions. A position is empty when it lies beyond the
            // cached items or has `PackSource` 0. Empty positions get source 0 and slot number -1,
            // and non-empty ones without a name get the localized default with a 1-based number.
            for (int i = 0; i < 24; i++)
            {
                bool slotVuoto = i >= items.Length || items[i].PackSource == 0;
                _preferitiPackSource[i] = slotVuoto ? 0 : items[i].PackSource;
                _preferitiSlotNumero[i] = slotVuoto ? -1 : items[i].SlotNumero;
                _preferitiNomi[i] = slotVuoto ? "" : items[i].Nome.Length > 0 ? items[i].Nome : string.Format(T("defaultScatto"), i + 1);
            }
            // Session slots are rewritten only while the favourites view is current. Otherwise
            // they hold the prompts of the pack on screen and must not be replaced.
            if (_packCorrente == 0)
                AggiornaPreferitiDaCache();
            AppLogger.Info($"Preferiti: {items.Length} prompt da cache");
        }

        /// <summary>Aggiorna le slot AI con i prompt dai pack originali per i preferiti.</summary>
        private void AggiornaPreferitiDaCache()
        {
            // Each source pack's cache is read at most once per call. For example, favourites 0
            // and 5 both coming from pack 3 cause a single `CaricaDaCache(3)`.
            var itemsPerPack = new Dictionary<int, PromptSyncService.PromptItem[]>();

            for (int i = 0; i < 24; i++)
            {
                int packSrc = _preferitiPackSource[i];
                int slotNum = _preferitiSlotNumero[i];

                // An empty favourite resets its session slot to the default name with no prompt.
                // `CaricaAnteprimeAI` then shows it as a free slot.
                if (packSrc == 0 || slotNum < 0)
                {
                    _session.PromptNomi[i] = string.Format(T("defaultScatto"), i + 1);
                    _session.Prompts[i] = ""; _session.MotoriIA[i] = ""; _session.ProviderIA[i] = "";
                    _session.RisoluzioneIA[i] = ""; _session.QualitaIA[i] = "";
                    _session.MaxPersoneIA[i] = 0;
                    continue;
                }

                if (!itemsPerPack.TryGetValue(packSrc, out var items))
                {
                    items = PromptSyncService.CaricaDaCache(packSrc) ?? Array.Empty<PromptSyncService.PromptItem>();
                    itemsPerPack[packSrc] = items;
                }

                // When the stored slot number is beyond the source pack's cached items, for
                // instance because that cache is missing, the favourite keeps its stored name but
                // gets no prompt. The button is then dimmed later.
                if (slotNum < items.Length)
                {
                    var item = items[slotNum];
                    // The name comes from the pack item first, then from the stored favourite
                    // name, then from the localized default.
                    _session.PromptNomi[i] = item.Nome.Length > 0 ? item.Nome
                        : (_preferitiNomi[i].Length > 0 ? _preferitiNomi[i] : string.Format(T("defaultScatto"), i + 1));
                    _session.Prompts[i] = item.Prompt ?? "";
                    _session.MotoriIA[i] = item.Motore ?? "";
                    _session.ProviderIA[i] = item.Provider ?? "";
                    _session.RisoluzioneIA[i] = item.Risoluzione ?? "";
                    _session.QualitaIA[i] = item.Qualita ?? "";
                    _session.MaxPersoneIA[i] = item.MaxPersone;
                }
                else
                {
                    _session.PromptNomi[i] = _preferitiNomi[i].Length > 0 ? _preferitiNomi[i] : string.Format(T("defaultScatto"), i + 1);
                    _session.Prompts[i] = ""; _session.MotoriIA[i] = ""; _session.ProviderIA[i] = "";
                    _session.RisoluzioneIA[i] = ""; _session.QualitaIA[i] = "";
                    _session.MaxPersoneIA[i] = 0;
                }
            }
        }

        // ─────────────────── FILTRO AI ───────────────────
        private void AggiornaFiltroAI() => CaricaAnteprimeAI(_packCorrente);

        /// <summary>Scrive il nome dello scatto e, se il prompt usa il segnaposto, il testo personalizzato.</summary>
        private void ImpostaLabelSlot(TextBlock lbl, string nome, string prompt)
        {
            // Clearing first keeps repeated calls from piling up runs on the same label.
            lbl.Inlines.Clear();
            lbl.Inlines.Add(new Run(nome));
            string testo = NomeEventoPerEffetti();
            // The second, highlighted line with the event name is added only when that name is
            // non-empty and the prompt contains the `{nome}` placeholder. A null prompt therefore
            // always gives a one-line label.
            if (testo == "" || prompt == null || !prompt.Contains("{nome}")) return;
            lbl.Inlines.Add(new LineBreak());
            lbl.Inlines.Add(new Run("→ " + testo)
            {
                FontSize = 13.0,
                FontStyle = FontStyles.Italic,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(246, 215, 122))
            });
        }

        private void CaricaAnteprimeAI(int packNum)
        {
            // Titoli, fondi e disposizione della griglia per il pack (singolo o in coppia).
            AggiornaCorniceCompatta(packNum);
            // Only the first twelve slot controls are held in arrays. Buttons, images and labels
            // 13–24 are looked up by name with `FindName`.
            WpfImage[] immagini = { ImgAI1, ImgAI2, ImgAI3, ImgAI4, ImgAI5, ImgAI6, ImgAI7, ImgAI8, ImgAI9, ImgAI10, ImgAI11, ImgAI12 };
            TextBlock[] etichette = { LblAI1, LblAI2, LblAI3, LblAI4, LblAI5, LblAI6, LblAI7, LblAI8, LblAI9, LblAI10, LblAI11, LblAI12 };

            // Favourites view: all 24 positions are handled here, and the method returns before
            // the pack branch.
            if (packNum == 0)
            {
                bool compatta = _aiVistaCompatta;
                // A second page exists only in paged (non-compact) view, when the page index is 1.
                bool secondaPagina = !compatta && _pagPreferitiCompatta == 1;
                int visibili = 0;
                for (int i = 0; i < 24; i++)
                {
                    if (FindName($"BtnAI{i + 1}") is not Button btn) continue;
                    bool vuoto = _preferitiPackSource[i] == 0;
                    // In paged view, the first `CorniciRecentiMax` favourites show on page 0 and
                    // the rest on page 1. Compact view ignores pages, shows every non-empty
                    // favourite and counts them to lay out the columns.
                    bool inPagina = i < CorniciRecentiMax ? !secondaPagina : secondaPagina;
                    bool visibile = compatta ? !vuoto : inPagina;
                    btn.Visibility = visibile ? Visibility.Visible : Visibility.Collapsed;
                    if (visibile && compatta) visibili++;
                    // A favourite can be visible yet disabled at opacity 0.3. This happens when
                    // its source slot produced no prompt in `AggiornaPreferitiDaCache`.
                    bool attivo = !vuoto && !string.IsNullOrWhiteSpace(_session.Prompts[i]);
                    btn.IsEnabled = attivo;
                    btn.Opacity = attivo ? 1.0 : 0.3;
                    string nome = !string.IsNullOrEmpty(_session.PromptNomi[i]) ? _session.PromptNomi[i] : string.Format(T("defaultScatto"), i + 1);
                    BitmapSource anteprima = null;
                    if (!vuoto)
                    {
                        string cartellaPack = PackService.GetAnteprimeFolder(_preferitiPackSource[i]);
                        // Preview files are named by the 1-based slot number inside the source
                        // pack's folder, so stored slot 4 reads "5.jpg".
                        string file = Path.Combine(cartellaPack, $"{_preferitiSlotNumero[i] + 1}.jpg");
                        anteprima = File.Exists(file) ? BitmapHelper.CaricaThumbnail(file, 400) : null;
                    }
                    if (i < CorniciRecentiMax)
                    {
                        immagini[i].Source = anteprima;
                        // Empty positions read "Slot libero" and pass a null prompt, so no
                        // event-name line is added.
                        ImpostaLabelSlot(etichette[i], vuoto ? "Slot libero" : nome, vuoto ? null : _session.Prompts[i]);
                    }
                    else
                    {
                        if (FindName($"ImgAI{i + 1}") is WpfImage img) img.Source = anteprima;
                        if (FindName($"LblAI{i + 1}") is TextBlock lbl)
                            ImpostaLabelSlot(lbl, vuoto ? "Slot libero" : nome, vuoto ? null : _session.Prompts[i]);
                    }
                }
                // The column count is recomputed only in compact view, from the number of visible
                // favourites.
                if (compatta) AggiornaColonne(visibili);
                AggiornaBadgeMaxPersone();
                return;
            }

            string cartella = PackService.GetAnteprimeFolder(packNum);
            // For pack 1 only, a missing pack folder falls back to an "anteprime" folder next to
            // the executable.
            if (!Directory.Exists(cartella) && packNum == 1)
                cartella = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "anteprime");
            // For packs 2 and above that are not owned, every button stays enabled at full opacity
            // whatever its prompt. Owned packs enable only slots with a non-blank prompt.
            bool nonAcquistato = packNum >= 2 && !PackPosseduto(packNum);
            for (int i = 0; i < CorniciRecentiMax; i++)
            {
                // Labels come from the session arrays, which `SelezionaPack` has already filled
                // from the cache before calling this method.
                ImpostaLabelSlot(etichette[i], _session.PromptNomi[i], _session.Prompts[i]);
                string file = Path.Combine(cartella, $"{i + 1}.jpg");
                immagini[i].Source = File.Exists(file) ? BitmapHelper.CaricaThumbnail(file, 400) : null;
                if (FindName($"BtnAI{i + 1}") is Button btn)
                {
                    if (nonAcquistato)
                    {
                        btn.IsEnabled = true;
                        btn.Opacity = 1.0;
                    }
                    else
                    {
                        bool attivo = !string.IsNullOrWhiteSpace(_session.Prompts[i]);
                        btn.IsEnabled = attivo;
                        btn.Opacity = attivo ? 1.0 : 0.3;
                    }
                }
            }

            // Compact view fills buttons 13–24 with the pack paired with this one. Otherwise those
            // buttons are hidden.
            if (_aiVistaCompatta)
            {
                int abbinato = PackAbbinato(packNum);
                if (abbinato > 0)
                {
                    // The partner pack's prompts must be loaded into the second block of session
                    // slots before they are read below.
                    ApplicaItemsAlSlot(PromptSyncService.CaricaDaCache(abbinato) ?? Array.Empty<PromptSyncService.PromptItem>());
                    bool abbinatoNonAcquistato = abbinato >= 2 && !PackPosseduto(abbinato);
                    string cartellaAbbinato = PackService.GetAnteprimeFolder(abbinato);
                    for (int i = 0; i < CorniciRecentiMax; i++)
                    {
                        // `n` is the 1-based name number of the button in the second block, so i =
                        // 0 maps to "BtnAI13".
                        int n = i + 13;
                        if (FindName($"BtnAI{n}") is not Button btn) continue;
                        btn.Visibility = Visibility.Visible;
                        if (FindName($"LblAI{n}") is TextBlock lbl)
                            ImpostaLabelSlot(lbl, _session.PromptNomi[i + CorniciRecentiMax], _session.Prompts[i + CorniciRecentiMax]);
                        string file = Path.Combine(cartellaAbbinato, $"{i + 1}.jpg");
                        if (FindName($"ImgAI{n}") is WpfImage img)
                            img.Source = File.Exists(file) ? BitmapHelper.CaricaThumbnail(file, 400) : null;
                        if (abbinatoNonAcquistato)
                        {
                            btn.IsEnabled = true;
                            btn.Opacity = 1.0;
                        }
                        else
                        {
                            bool attivo = !string.IsNullOrWhiteSpace(_session.Prompts[i + CorniciRecentiMax]);
                            btn.IsEnabled = attivo;
                            btn.Opacity = attivo ? 1.0 : 0.3;
                        }
                    }
                }
                else
                {
                    // With no partner (the pack is not in the filtered list, or the list holds
                    // only this pack), the second block is hidden.
                    for (int n = 13; n <= 24; n++)
                    {
                        if (FindName($"BtnAI{n}") is Button btn) btn.Visibility = Visibility.Collapsed;
                    }
                }
            }
            else
            {
                for (int n = 13; n <= 24; n++)
                {
                    if (FindName($"BtnAI{n}") is Button btn) btn.Visibility = Visibility.Collapsed;
                }
            }
            // Runs last because the badge depends on the visibility and enabled state set above.
            AggiornaBadgeMaxPersone();
        }

        /// <summary>Mostra un badge sulle slot il cui limite di persone e' inferiore ai volti rilevati.</summary>
        private void AggiornaBadgeMaxPersone()
        {
            int volti = _session.NumVolti;
            for (int n = 1; n <= 24; n++)
            {
                if (FindName($"BtnAI{n}") is not Button btn) continue;
                // A slot's content is either a Grid directly or a Border wrapping a Grid. Any
                // other layout is skipped.
                var grid = btn.Content as Grid ?? (btn.Content as Border)?.Child as Grid;
                if (grid == null) continue;
                // Button n reads session slot n - 1, so the badge follows whatever block of
                // prompts is loaded.
                int max = _session.MaxPersoneIA[n - 1];
                // The badge shows only when faces were detected, the slot has a positive limit and
                // the face count exceeds it, on a visible, enabled button. For example, 4 faces
                // with a limit of 2 shows "MAX  2", while a limit of 0 never shows a badge.
                bool mostra = volti > 0 && max > 0 && volti > max && btn.Visibility == Visibility.Visible && btn.IsEnabled;
                Border badge = null;
                // The badge is found by its Tag, so repeated calls update or remove one badge
                // instead of adding duplicates.
                foreach (var figlio in grid.Children)
                {
                    if (figlio is Border b && b.Tag as string == "badgeMaxPersone")
                    {
                        badge = b;
                        break;
                    }
                }
                if (mostra && badge == null)
                {
                    var nuovo = new Border
                    {
                        Tag = "badgeMaxPersone",
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(6),
                        Padding = new Thickness(7, 3, 7, 3),
                        CornerRadius = new CornerRadius(9),
                        Background = new SolidColorBrush(Color.FromArgb(235, 230, 138, 0)),
                        IsHitTestVisible = false,
                        Child = new TextBlock
                        {
                            Text = $"MAX  {max}",
                            FontSize = 13.0,
                            FontWeight = FontWeights.Black,
                            Foreground = Brushes.Black
                        }
                    };
                    // Raises the badge above the slot's other children so it is not hidden by the
                    // thumbnail. Hit testing is already off, so clicks still reach the button.
                    Panel.SetZIndex(nuovo, 60);
                    grid.Children.Add(nuovo);
                }
                else if (mostra && badge?.Child is TextBlock testo)
                {
                    // An existing badge only has its text updated when the limit changes.
                    testo.Text = $"MAX  {max}";
                }
                else if (!mostra && badge != null)
                {
                    // The badge is removed as soon as its condition no longer holds, for example
                    // when the face count drops or the button is hidden.
                    grid.Children.Remove(badge);
                }
            }
        }

        private void AggiornaAbilitazionePreferiti()
        {
            // Applies only to the favourites view.
            if (_packCorrente != 0) return;
            // Compact view covers all 24 positions; paged view covers only the first block. The
            // enabled state here depends only on whether the favourite is empty, not on its
            // prompt.
            int quanti = _aiVistaCompatta ? 24 : CorniciRecentiMax;
            for (int i = 0; i < quanti; i++)
            {
                bool vuoto = _preferitiPackSource[i] == 0;
                if (FindName($"BtnAI{i + 1}") is Button btn)
                {
                    btn.IsEnabled = !vuoto;
                    btn.Opacity = vuoto ? 0.3 : 1.0;
                }
            }
            AggiornaBottoniNavigazionePacks();
        }

        private void SelezionaPack(int packNum)
        {
            // Must run first, because it can change `_aiVistaCompatta`, and that flag decides the
            // pairing used below.
            GestisciVista24PerPack(packNum);
            if (packNum == 0)
            {
                _packCorrente = 0;
                // Opening the favourites view always resets to its first page.
                _pagPreferitiCompatta = 0;
                CaricaPreferiti();
                AggiornaBottoniPack();
                return;
            }
            if (_aiVistaCompatta)
                packNum = PackPrincipaleCoppia(packNum);
            _packCorrente = packNum;
            // Cached prompts must be in the session before `CaricaAnteprimeAI` reads them.
            CaricaCachedItemsQuiet(packNum);
            CaricaAnteprimeAI(packNum);
            AggiornaBottoniPack();
            // The server refresh runs on the thread pool with the resolved pack number, after the
            // grid has been drawn from the cache.
            System.Threading.Tasks.Task.Run(() => AggiornaPackDalServerAsync(packNum));
        }

        private void CaricaPreferiti()
        {
            var items = PromptSyncService.CaricaDaCachePreferiti();
            // A null cache leaves the stored favourites unchanged, but the grid is still redrawn
            // from them.
            if (items != null) ApplicaCachedItemsPreferiti(items);
            CaricaAnteprimeAI(0);
        }

        private bool PackPosseduto(int packNum)
        {
            // Packs 0 and 1 count as always owned.
            if (packNum <= 1) return true;
            switch (packNum)
            {
                // A pack counts as owned when either its own purchase flag or the owned-packs set
                // says so.
                case 2: return _packEffetti2Acquistato || _packPosseduti.Contains(2);
                case 3: return _packEffetti3Acquistato || _packPosseduti.Contains(3);
                case 4: return _packEffetti4Acquistato || _packPosseduti.Contains(4);
                case 5: return _packEffetti5Acquistato || _packPosseduti.Contains(5);
                case 6: return _packEffetti6Acquistato || _packPosseduti.Contains(6);
                case 11: return _packEffetti11Acquistato || _packPosseduti.Contains(11);
                default: return _packPosseduti.Contains(packNum);
            }
        }

        private void AggiornaBottoniPack()
        {
            bool preferiti = _packCorrente == 0;
            AggiornaBadgeSelezioneCorrente(BtnPackPreferiti, preferiti);
            string testo = T("btnPreferiti");
            // The selected state is marked with "● " in place of the leading star characters of
            // the localized text.
            BtnPackPreferiti.Content = preferiti ? string.Concat("● ", testo.TrimStart('★')) : testo;
            BtnModificaPreferiti.Visibility = Visibility.Collapsed;
            int abbinato = PackAbbinatoCorrente();
            // Pack 1 is never hidden here; the other packs depend on `PackMostrabile`. Both the
            // current pack and its compact-view partner are highlighted.
            for (int n = 1; n <= MaxPackNormali; n++)
            {
                if (FindName($"BtnPack{n}") is not Button btn) continue;
                AggiornaBtnDue(btn, n, _packCorrente == n || abbinato == n);
                if (n > 1)
                    btn.Visibility = PackMostrabile(n) ? Visibility.Visible : Visibility.Collapsed;
            }
            // The button for pack 11 appears only when that pack is owned.
            if (BtnPackSecret != null)
            {
                if (PackPosseduto(11))
                {
                    BtnPackSecret.Visibility = Visibility.Visible;
                    AggiornaBtnDue(BtnPackSecret, 11, _packCorrente == 11 || abbinato == 11);
                }
                else
                {
                    BtnPackSecret.Visibility = Visibility.Collapsed;
                }
            }
            // The compact-view toggle is hidden while pack 9 is current, in line with
            // `GestisciVista24PerPack`, which suspends compact view for that pack.
            if (BtnVistaCompatta != null)
                BtnVistaCompatta.Visibility = _packCorrente == 9 ? Visibility.Collapsed : Visibility.Visible;
            AggiornaCorniceCompatta(_packCorrente);
            AggiornaCursorePack();
        }

        private bool HaPreferitiSecondaPagina()
        {
            // True when any favourite beyond the first block has a source pack.
            for (int i = CorniciRecentiMax; i < 24; i++)
            {
                if (_preferitiPackSource[i] > 0) return true;
            }
            return false;
        }

        internal void ApplicaClipAngoliSlot()
        {
            for (int n = 1; n <= 24; n++)
            {
                if (FindName($"BtnAI{n}") is not Button btn) continue;
                var grid = (btn.Content as Border)?.Child as Grid ?? btn.Content as Grid;
                if (grid == null) continue;
                // The clip starts as a zero-size rectangle with 12-pixel corner radii, and the
                // size-change handler is attached to the same grid.
                grid.Clip = new RectangleGeometry(new Rect(0, 0, 0, 0), 12, 12);
                grid.SizeChanged += SlotGrid_SizeChanged;
            }
        }

        private static string NomePackMaiuscolo(int packNum)
        {
            // When there is no known name, the label falls back to "PACK n", except for pack 11,
            // which reads "SECRET".
            string nome = PromptSyncService.NomePack(packNum)?.ToUpperInvariant();
            if (nome == null)
            {
                if (packNum != 11) return $"PACK {packNum}";
                nome = "SECRET";
            }
            return nome;
        }

        private static List<int> FiltraPackVista24(List<int> packs)
        {
            // The filter keeps the order of the input list, which the pairing logic depends on.
            return packs.Where(PackAmmessoInVista24).ToList();
        }

        private static List<int> PackPrincipaliVista24(List<int> packs)
        {
            // Keeps the packs at even positions of the filtered list, which are the principals of
            // each pair. For example, [1,2,3,4,5] becomes [1,3,5].
            return FiltraPackVista24(packs).Where((p, i) => i % 2 == 0).ToList();
        }

        private void GestisciVista24PerPack(int packNum)
        {
            // Entering pack 9 from compact view switches to paged view and remembers the
            // suspension. Selecting any other pack afterwards restores compact view. In all other
            // cases the layout is left untouched.
            if (packNum == 9 && _aiVistaCompatta)
            {
                _aiVistaCompatta = false;
                _vista24Sospesa = true;
            }
            else if (packNum != 9 && _vista24Sospesa)
            {
                _aiVistaCompatta = true;
                _vista24Sospesa = false;
            }
            else
            {
                return;
            }
            AggiornaLayoutCompatta();
        }

        private int PackPrincipaleCoppia(int packNum)
        {
            var packs = FiltraPackVista24(PackOrdinati());
            int idx = packs.IndexOf(packNum);
            // Rounds the index down to even. Index 3 gives 2, and index 2 stays 2. Packs not in
            // the filtered list are returned unchanged.
            if (idx >= 0) return packs[idx - idx % 2];
            return packNum;
        }

        private int PackAbbinatoCorrente() => PackAbbinato(_packCorrente);

        private int PackAbbinato(int packNum)
        {
            // Returns -1 outside compact view and for the favourites view.
            if (!_aiVistaCompatta || packNum <= 0) return -1;
            var packs = FiltraPackVista24(PackOrdinati());
            int idx = packs.IndexOf(packNum);
            if (idx < 0) return -1;
            // An even index pairs with the next pack and an odd index with the previous one. For
            // the last pack of an odd-length list, the fallback pairs it with the previous pack.
            // For example, in [1,2,3] pack 3 (index 2) pairs with pack 2. A one-element list gives
            // -1.
            int altro = idx % 2 == 0 ? idx + 1 : idx - 1;
            if (altro >= packs.Count) altro = idx - 1;
            if (altro < 0) return -1;
            return packs[altro];
        }
    }
}
