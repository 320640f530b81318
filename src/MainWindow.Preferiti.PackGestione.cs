/*
 * Drives the favourites and pack-navigation side of the main window. It puts lock badges on the
 * effect buttons and styles the pack selector buttons. The arrows move between visible packs, or
 * between favourites pages on pack 0, in both the normal view and the compact (*24) view, whose
 * grid interleaves two button blocks. It also shows the locked-pack popup that leads to the shop.
 * The favourites management page edits the _editPref* working copies, toggling frames picked from
 * a per-pack browser whose thumbnails load in the background. Shared state (_packCorrente,
 * _aiVistaCompatta, _pagPreferitiCompatta, _bottoniInterleaved, _gestPackCorrente,
 * _gestBrowserGen) ties these together, and CreaBrowserGestione must run before
 * CaricaBrowserGestione because it allocates the arrays that the load fills.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Numerics;
using System.Printing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using OpenCvSharp;
using WpfPoint = System.Windows.Point;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfPanel = System.Windows.Controls.Panel;
using WpfImage = System.Windows.Controls.Image;
using WpfButton = System.Windows.Controls.Button;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using Cv2 = OpenCvSharp.Cv2;
using CvPoint = OpenCvSharp.Point;
using CvSize = OpenCvSharp.Size;
using CvScalar = OpenCvSharp.Scalar;
using Photobooth.Services;

namespace Photobooth
{
    public partial class MainWindow : System.Windows.Window
    {
// ── Visuale Pack+1/+2 ──

        void AggiornaBadgeSblocco()
        {
            // Badges on buttons 1..CorniciRecentiMax follow the current pack: they show only for a
            // numbered pack (2 or more) that is not owned, so packs 0 and 1 never get a badge.
            AggiornaBadgeSblocco(1, CorniciRecentiMax, _packCorrente >= 2 && !PackPosseduto(_packCorrente));
            // A paired pack of 0 or less means no pairing, so this call leaves the button range
            // from WH_KEYBOARD_LL to 24 untouched.
            int packSecretCorrente = PackAbbinatoCorrente();
            if (packSecretCorrente > 0)
                AggiornaBadgeSblocco(WH_KEYBOARD_LL, 24, packSecretCorrente >= 2 && !PackPosseduto(packSecretCorrente));
        }

        /// <summary>
        /// Adds or removes a lock badge on each of BtnAI{primoBtn}..BtnAI{ultimoBtn}, inclusive.
        /// Repeated calls are idempotent, because an existing badge is found by its Tag and reused
        /// instead of being stacked.
        /// </summary>
        void AggiornaBadgeSblocco(int primoBtn, int ultimoBtn, bool mostra)
        {
            for (int i = primoBtn; i <= ultimoBtn; i++)
            {
                // A name missing from the window's namescope is skipped without error.
                var b = FindName($"BtnAI{i}") as Button;
                if (b == null) continue;
                // Content may be a Grid directly or a Grid wrapped in a Border. Any other content
                // layout gets no badge.
                Grid? grid = (b.Content is Grid g) ? g
                           : (b.Content is Border bd && bd.Child is Grid g2) ? g2
                           : null;
                if (grid == null) continue;
                Canvas? badge = null;
                // The badge is recognised by its Tag string, not by a stored reference, so one
                // created by an earlier call is still found.
                foreach (var child in grid.Children)
                    if (child is Canvas c && (c.Tag as string) == "lockBadge") { badge = c; break; }
                if (mostra)
                {
                    if (badge == null)
                    {
                        // The 48x48 canvas sits in the top-right corner. IsHitTestVisible is false
                        // so taps on the corner still reach the button.
                        var canvas = new Canvas { Tag = "lockBadge",
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                            VerticalAlignment = System.Windows.VerticalAlignment.Top,
                            Width = 48, Height = 48, IsHitTestVisible = false };
                        // The points (0,0), (48,0) and (48,48) fill the upper-right half of the
                        // canvas as a corner ribbon, in black at alpha 230 of 255.
                        var tri = new System.Windows.Shapes.Polygon {
                            Points = { new WpfPoint(0,0), new WpfPoint(48,0), new WpfPoint(48,48) },
                            Fill = new SolidColorBrush(WpfColor.FromArgb(230, 0, 0, 0)) };
                        var lbl = new TextBlock { Text = "🔒", FontSize = GalSpazio,
                            Foreground = WpfBrushes.White };
                        // The icon at (26,4) falls inside the triangle's filled area.
                        Canvas.SetLeft(lbl, 26); Canvas.SetTop(lbl, 4);
                        canvas.Children.Add(tri); canvas.Children.Add(lbl);
                        // A Z-index of 50 keeps the badge above grid children that use the default
                        // Z-index.
                        System.Windows.Controls.Panel.SetZIndex(canvas, 50);
                        grid.Children.Add(canvas);
                    }
                }
                else
                {
                    // The hidden state is simply the badge's absence, so removal happens only when
                    // one exists.
                    if (badge != null) grid.Children.Remove(badge);
                }
            }
        }

        /// <summary>
        /// Styles a pack selector button from ownership and selection. The button stays enabled
        /// even when the pack is locked, so a click still raises its handler.
        /// </summary>
        void AggiornaBtnDue(System.Windows.Controls.Button btn, int pack, bool corrente)
        {
            bool attivo = PackPosseduto(pack);
            btn.IsEnabled = true;
            string baseText = NomePack(pack);
            btn.Content = attivo ? (corrente ? NomeSelPrefix + baseText : baseText) : NomeLockPrefix + baseText;
            // This runs first so the accent or default brushes act as a base; the lines after it
            // override them for locked and secret packs, and swapping the order would lose those
            // overrides.
            AggiornaBadgeSelezioneCorrente(btn, corrente);
            // Inattivi: sfondo chiaro quasi bianco, testo grigio
            if (!attivo && !corrente)
            {
                btn.Background  = (WpfBrush)FindResource("EffectItemBack");
                btn.BorderBrush = (WpfBrush)FindResource("SoftWhiteBrush");
                btn.Foreground  = new SolidColorBrush(WpfColor.FromRgb(144, 138, 156));
            }
            // Opacity ignores selection, so a current but unowned pack is still dimmed to 0.5.
            btn.Opacity     = attivo ? 1.0 : 0.5;
            // Pack segreto: etichetta bianca e centrata in maiuscolo con lucchetto.
            if (pack == 9)
            {
                // The secret pack's label picks one of three prefixes (selected, owned bullet,
                // locked) and uppercases the name with the invariant culture. It replaces the
                // Content assigned above.
                string segreto = (attivo ? (corrente ? NomeSelPrefix : NomeUseBullet)
                                         : NomeLockPrefix) + baseText.ToUpperInvariant();
                btn.Content = MakeSecretContent(segreto);
                // Zero padding and stretched content alignment let the grid from MakeSecretContent
                // fill the whole button, so its top and bottom decorations reach the edges.
                btn.Padding = new System.Windows.Thickness(0);
                btn.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
                btn.VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch;
                // Attivo ma non selezionato: sfondo scuro, bordo celeste.
                if (!corrente && attivo)
                {
                    // Only an owned, unselected secret pack gets the dark look. The current one
                    // keeps the accent brushes, and a locked one keeps the pale brushes set
                    // earlier.
                    btn.Background  = new SolidColorBrush(WpfColor.FromRgb(20, 16, 32));     // sfondo scuro
                    btn.BorderBrush = new SolidColorBrush(WpfColor.FromRgb(78, 141, 245));    // #4E8DF5 bordo celeste
                }
            }
        }

        /// <summary>
        /// Costruisce il contenuto del pack segreto: due elementi decorativi (in alto e in basso) e il titolo centrato con lucchetto.
        /// </summary>
        static Grid MakeSecretContent(string titolo)
        {
            // All children share the grid's single cell: the two NewStack elements are pinned top
            // and bottom, and the title is added last so it draws above them. The IconLock glyph
            // is prepended on top of whatever prefix titolo already carries.
            return new Grid
            {
                Children =
                {
                    NewStack(System.Windows.VerticalAlignment.Top),
                    NewStack(System.Windows.VerticalAlignment.Bottom),
                    new TextBlock {
                        Text = IconLock + titolo, FontSize = GalSpazio,
                        FontWeight = FontWeights.Black,
                        Foreground = WpfBrushes.White,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        Margin = new System.Windows.Thickness(26, 0, 26, 0)
            } } };
        }

        /// <summary>
        /// Base look for a selector: accent brushes when current, light resources otherwise. The
        /// border thickness of 2 and the white foreground apply in every case, and callers may
        /// override them afterwards.
        /// </summary>
        void AggiornaBadgeSelezioneCorrente(System.Windows.Controls.Button btn, bool corrente)
        {
            btn.Background  = (WpfBrush)FindResource(corrente ? "AccentBrush":     "EffectItemBack");
            btn.BorderBrush = (WpfBrush)FindResource(corrente ? "AccentBrush":     "SoftWhiteBrush");
            btn.BorderThickness = new System.Windows.Thickness(2);
            btn.Foreground = WpfBrushes.White;
        }

        private void Preferiti_PrefPack_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            // Tag must be a string holding an integer pack number. Other senders, or non-numeric
            // tags, are ignored.
            if (btn?.Tag is not string s || !int.TryParse(s, out int n))
                return;
            ApplicaPackCorrente(n);
        }

        // ── Filtro *24: helper packs visibili ──
        /// <summary>Packs visibili nella navigazione: 0, 1 e i pack normali attivati</summary>
        List<int> PacksVisibiliFiltro()
        {
            // Packs 0 and 1 are always present, followed by the packs in 2..MaxPackNormali that
            // PackMostrabile accepts, in ascending order. This order is what the arrows walk; for
            // example, if only 3 and 5 are showable, the list is [0,1,3,5].
            var packs = new List<int>();
            packs.Add(0);
            packs.Add(1);
            for (int i = 2; i <= MaxPackNormali; i++)
                if (PackMostrabile(i)) packs.Add(i);
            return packs;
        }

        /// <summary>Freccia SINISTRA *24: pack precedente accessibile</summary>
        void Preferiti_FrecciaSx_Click(object sender, RoutedEventArgs e)
        {
            // On pack 0 the left arrow pages the favourites back instead of changing pack, and
            // only in the normal view. In the compact view it does nothing.
            if (_packCorrente == 0)
            {
                if (!_aiVistaCompatta && _pagPreferitiCompatta > 0)
                {
                    _pagPreferitiCompatta--;
                    // Reloads pack 0's previews at the new page, then refreshes which arrows are
                    // enabled.
                    CaricaAnteprimeAI(0);
                    AggiornaBottoniNavigazionePacks();
                }
                return;
            }

            var packs = PacksVisibiliFiltro();
            if (_aiVistaCompatta)
            {
                // The compact view steps between the main packs of each pair. PackPrincipaleCoppia
                // maps either half of a pair to the same entry, so both halves find the same
                // position.
                var packsCompatta = PackPrincipaliVista24(packs);
                int iC = packsCompatta.IndexOf(PackPrincipaleCoppia(_packCorrente));
                // The test iC >= 1 also rejects -1, so a current pack that is not in the list does
                // not move.
                if (iC >= 1)
                    ApplicaPackCorrente(packsCompatta[iC - 1]);
            }
            else
            {
                // With [0,1,3,5] and current pack 3, i is 2 and the arrow selects pack 1. From
                // pack 1 it reaches pack 0; from pack 0 it never gets here.
                int i = packs.IndexOf(_packCorrente);
                if (i > 0) ApplicaPackCorrente(packs[i - 1]);
            }
        }

        /// <summary>Freccia DESTRA *24: pack successivo accessibile</summary>
        void Preferiti_FrecciaDx_Click(object sender, RoutedEventArgs e)
        {
            if (_packCorrente == 0)
            {
                // A second favourites page exists only when HaPreferitiSecondaPagina reports more than
                // one page can be shown, and paging goes no further than page 1.
                if (!_aiVistaCompatta && _pagPreferitiCompatta == 0 && HaPreferitiSecondaPagina())
                {
                    _pagPreferitiCompatta++;
                    CaricaAnteprimeAI(0);
                    AggiornaBottoniNavigazionePacks();
                }
                return;
            }

            var packs = PacksVisibiliFiltro();
            if (_aiVistaCompatta)
            {
                var packsCompatta = PackPrincipaliVista24(packs);
                int iC = packsCompatta.IndexOf(PackPrincipaleCoppia(_packCorrente));
                // Both ends are bounds-checked, so a pack that is not found (iC = -1) or the last
                // pack does nothing.
                if (iC >= 0 && iC + 1 < packsCompatta.Count)
                    ApplicaPackCorrente(packsCompatta[iC + 1]);
            }
            else
            {
                int i = packs.IndexOf(_packCorrente);
                // With [0,1,3,5] and current pack 3 the arrow selects 5. At 5 nothing happens.
                if (i >= 0 && i < packs.Count - 1) ApplicaPackCorrente(packs[i + 1]);
            }
        }

        /// <summary>Bottone ✨ *24: toggle vista compatta</summary>
        void Preferiti_Aitoggle_Click(object sender, RoutedEventArgs e)
        {
            _aiVistaCompatta = !_aiVistaCompatta;
            // The new view is saved to AppConfig.VistaEffetti24 before the layout is refreshed.
            AppConfig.VistaEffetti24 = _aiVistaCompatta;
            AggiornaLayoutCompatta();
            // Reapplying the current pack rebuilds the grid for the new view. Pack 0 has no pack
            // filter, so it only resets to page 0 and reloads.
            if (_packCorrente > 0)
                ApplicaPackCorrente(_packCorrente);
            else
            {
                // pack 0: filtro non applicabile → solo UI
                _pagPreferitiCompatta = 0;
                CaricaAnteprimeAI(0);
                AggiornaBottoniNavigazionePacks();
            }
        }

        /// <summary>Aggiorna immagine sx/dx in base al filtro</summary>
        void AggiornaLayoutCompatta()
        {
            // Exactly one of the two images is visible: PicUnPack in the compact view, PicDuePack
            // otherwise. The null check covers calls made before these named elements exist.
            if (PicDuePack == null || PicUnPack == null) return;
            PicDuePack.Visibility = _aiVistaCompatta
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
            PicUnPack.Visibility = _aiVistaCompatta
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }

        /// <summary>Popola titoli/fondi/bottoni per cornice *24 (pack normale o coppia)</summary>
        void AggiornaCorniceCompatta(int pack)
        {
            if (AIEffettiGrid == null) return;
            // Resets any scaling an earlier layout left on the grid.
            AIEffettiGrid.LayoutTransform = System.Windows.Media.Transform.Identity;
            // The interleaved order applies only in the compact view with a real pack. Pack 0
            // keeps the sequential order.
            AttivaBottoniInterleaved(_aiVistaCompatta && pack != 0);
            // The compact view uses 6 columns, matching the 3+3 buttons per row built by
            // AttivaBottoniInterleaved; the normal view uses 4.
            AIEffettiGrid.Columns = _aiVistaCompatta ? 6 : 4;
            // Pack 0 gets -1, so it is never paired. A PackAbbinato result of 0 or less also hides
            // the pair title and background panels.
            int packAccoppiato = pack > 0 ? PackAbbinato(pack) : -1;

            var vis = (packAccoppiato > 0)
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
            PnlTitoliCoppia.Visibility = vis;
            PnlFondiCoppia.Visibility  = vis;
            if (packAccoppiato > 0)
            {
                // I titoli del pack differiscono solo per il prefisso (attivo/bloccato)
                TxtTitoloPackSx.Text = (PackPosseduto(pack) ? NomeUseBullet : NomeLockPrefix) + Sanitizza(NomePack(pack));
                TxtTitoloPackDx.Text = (PackPosseduto(packAccoppiato) ? NomeUseBullet : NomeLockPrefix) + Sanitizza(NomePack(packAccoppiato));
            }
        }

        /// <summary>Modalità *24 singolo: inserisce i bottoni BtnAI1..24 intercalati nella griglia, nasconde i normali.</summary>
        void AttivaBottoniInterleaved(bool on)
        {
            // Returns early when the grid is already in the requested mode, so refreshes do not
            // clear and refill it each time.
            if (_bottoniInterleaved == on) return;
            if (AIEffettiGrid == null) return;

            // Trova i bottoni per nome
            var btns = new Button?[24];
            for (int i = 1; i <= 24; i++)
                btns[i - 1] = FindName($"BtnAI{i}") as Button;

            // Costruisce l'ordine desiderato per 24
            var order = new List<int>(); // indici 0-based nei bottoni
            if (on)
            {
                // Each of the 4 rows takes 3 buttons from the first block (row*3+c), then 3 from
                // the block starting at CorniciRecentiMax. For example, with CorniciRecentiMax =
                // 12, row 1 gives indices 3,4,5,15,16,17. Indices must stay below 24, which
                // requires CorniciRecentiMax + 11 < 24.
                for (int row = 0; row < 4; row++)
                {
                    for (int c = 0; c < 3; c++) order.Add(row * 3 + c);      // 3 normali
                    for (int c = 0; c < 3; c++) order.Add(CorniciRecentiMax + row * 3 + c); // 3 dup
                }
            }
            else
            {
                for (int i = 0; i < 24; i++) order.Add(i);
            }

            // Svuota e ricostruisce la griglia
            AIEffettiGrid.Children.Clear();
            foreach (int idx in order)
                if (btns[idx] != null)
                    AIEffettiGrid.Children.Add(btns[idx]!);

            // The flag is set only after the rebuild, and the guard at the top relies on it.
            _bottoniInterleaved = on;
        }

        /// <summary>*24 singolo: aggiorna solo Columns (righe illimitate, pulsanti compattati).</summary>
        void AggiornaColonne(int itemCount)
        {
            if (AIEffettiGrid == null) return;
            // A count of zero or less falls back to 6 columns.
            if (itemCount <= 0) { AIEffettiGrid.Columns = 6; return; }

            // rapporto target larghezza/altezza 4:3
            const double targetRatio = 4.0 / 3.0;
            double bestDiff = double.MaxValue;
            int bestCols = 4;

            // Tries every column count from 1 to itemCount, computing rows by ceiling, and keeps
            // the count whose cols/rows ratio is closest to 4/3. Because the comparison is strict,
            // ties keep the smaller count. For 12 items, 4x3 gives 1.333 exactly. For 5 items, 3
            // columns x 2 rows gives 1.5, which beats 2x3 (0.667) and 4x2 (2.0).
            for (int cols = 1; cols <= itemCount; cols++)
            {
                int rows = (int)Math.Ceiling((double)itemCount / cols);
                double diff = Math.Abs((double)cols / rows - targetRatio);
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    bestCols = cols;
                }
            }

            // Assigns only on change, avoiding a needless relayout.
            if (AIEffettiGrid.Columns != bestCols)
                AIEffettiGrid.Columns = bestCols;
        }

        void AggiornaBottoniNavigazionePacks()
        {
            if (BtnPackPrev == null || BtnPackNext == null) return;

            var packs = PacksVisibiliFiltro();
            int i = packs.IndexOf(_packCorrente);

            bool sx, dx;
            // These conditions mirror the checks in Preferiti_FrecciaSx_Click and
            // Preferiti_FrecciaDx_Click. A change to one must be copied to the other, or an
            // enabled arrow will do nothing.
            if (_packCorrente == 0)
            {
                sx = !_aiVistaCompatta && _pagPreferitiCompatta > 0;
                dx = !_aiVistaCompatta && _pagPreferitiCompatta == 0 && HaPreferitiSecondaPagina();
            }
            else if (_aiVistaCompatta && _packCorrente > 0)
            {
                // In vista 6: abilita se esiste adiacente nel set compatta
                var packsC = PackPrincipaliVista24(packs);
                int iC = packsC.IndexOf(PackPrincipaleCoppia(_packCorrente));
                sx = iC >= 1;
                dx = iC >= 0 && iC + 1 < packsC.Count;
            }
            else
            {
                sx = i > 0;
                dx = i >= 0 && i < packs.Count - 1;
            }

            // A disabled arrow stays visible at 0.20 opacity instead of being hidden.
            BtnPackPrev.Opacity   = sx ? 0.85 : 0.20;
            BtnPackPrev.IsEnabled = sx;
            BtnPackNext.Opacity   = dx ? 0.85 : 0.20;
            BtnPackNext.IsEnabled = dx;
        }

        void MostraPopupPackBloccato(int pack)
        {
            // Each element is null-checked independently, and the localized templates receive the
            // pack number through string.Format.
            if (TxtPackBloccatoTitolo != null)
                TxtPackBloccatoTitolo.Text = string.Format(T(LS_09E3475B4D4BE9EE), pack);
            if (TxtPackBloccatoMsg != null)
                TxtPackBloccatoMsg.Text = string.Format(T(LS_F3A4E48CBAD9CCEC), pack);
            if (BtnPackBloccatoShop != null)
                BtnPackBloccatoShop.Content = T(LS_002C79FC2CE120F9);
            if (BtnPackBloccatoAnnulla != null)
                BtnPackBloccatoAnnulla.Content = T(LS_192160E975DA1E0F);
            // The pack number is stored as a boxed int in the shop button's Tag, and
            // Preferiti_PackBloccatoShop_Click reads it back.
            if (BtnPackBloccatoShop != null)
                BtnPackBloccatoShop.Tag = pack;
            if (OverlayPackBloccato != null)
                OverlayPackBloccato.Visibility = System.Windows.Visibility.Visible;
        }

        private void Preferiti_PackBloccatoShop_Click(object sender, RoutedEventArgs e)
        {
            // Falls back to pack 2 when the Tag does not hold an int.
            int pack = 2;
            if (sender is Button b && b.Tag is int n) pack = n;
            // The overlay is closed before the shop opens.
            if (OverlayPackBloccato != null)
                OverlayPackBloccato.Visibility = System.Windows.Visibility.Collapsed;
            ApriShopPerPack(pack);
        }

        private void Preferiti_PackBloccatoAnnulla_Click(object sender, RoutedEventArgs e)
        {
            if (OverlayPackBloccato != null)
                OverlayPackBloccato.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void Preferiti_OverlayClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A mouse press on the overlay hides it, with the same effect as the cancel button.
            if (OverlayPackBloccato != null)
                OverlayPackBloccato.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void Preferiti_GestisciAnteprime_Click(object sender, RoutedEventArgs e)
        {
            ApriGestionePreferiti();
        }

        /// <summary>Apre la pagina di gestione preferiti con una copia modificabile dei preferiti attuali.</summary>
        void ApriGestionePreferiti()
        {
            // Copies the first 24 entries into the _editPref* arrays, so all edits on the page
            // touch only these copies; the _preferiti* arrays are not written here.
            Array.Copy(_preferitiPackSource, _editPrefPackSource, 24);
            Array.Copy(_preferitiSlotNumero, _editPrefSlotNumero, 24);
            Array.Copy(_preferitiNomi, _editPrefNomi, 24);
            // The page opens on pack 1 with no slot selected.
            _gestPackCorrente = 1;
            _gestSelSlot = -1;
            // CreaBrowserGestione allocates the label, image and selection arrays that
            // CaricaBrowserGestione fills, so it must run first.
            CreaBrowserGestione();
            AggiornaStatoGestioneUI();
            CaricaBrowserGestione();
            AggiornaGestionePackDisponibili();
            MostraPagina(PageGestionePreferiti);
        }

        /// <summary>
        /// Loads a thumbnail asynchronously. Decoded images are cached under the path plus the
        /// last-write ticks, so an overwritten file gets a new key.
        /// </summary>
        void ImpostaThumbnail(WpfImage target, string path, int larghezza, Func<bool>? ancoraValido)
        {
            // An empty path or a missing file clears the image and starts no work.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                target.Source = null;
                return;
            }

            // Chiave di cache: percorso + data ultima modifica
            var key = $"{path}¦{File.GetLastWriteTimeUtc(path).Ticks}";
            if (_thumbCache.TryGetValue(key, out var cached))
            {
                target.Source = cached;
                return;
            }

            // Clearing the image now stops a reused Image from showing its previous picture while
            // the decode runs.
            target.Source = null; // placeholder finché il decode non arriva

            // Decode + resize fuori dal thread UI.
            Task.Run(() =>
            {
                try
                {
                    // Decoding and resizing run on the thread pool. A null result leaves the
                    // target empty.
                    var bmp = OptimizeIn540(path, larghezza);
                    if (bmp == null) return;
                    var stream = new MemoryStream();
                    // The bitmap is re-encoded as PNG into memory so that a WPF BitmapImage can be
                    // built from it on the UI thread.
                    bmp.Save(stream, ImageFormat.Png);
                    stream.Seek(0, SeekOrigin.Begin);

                    // Invoke runs the block on the UI thread and blocks the worker until it
                    // finishes.
                    Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            var img = new BitmapImage();
                            img.BeginInit();
                            // OnLoad reads the whole stream during EndInit, and Freeze makes the
                            // image immutable so it can be cached and shared.
                            img.CacheOption = BitmapCacheOption.OnLoad;
                            img.StreamSource = stream;
                            img.EndInit();
                            img.Freeze();

                            // The image is cached even when the request is stale, so a later
                            // request for the same file hits the cache.
                            _thumbCache[key] = img;
                            // ancoraValido: la riga nel frattempo può essere passata a un altro pack
                            if (ancoraValido == null || ancoraValido())
                                target.Source = img;
                        }
                        catch { }
                    });
                }
                catch { }
            });
        }

        /// <summary>Crea le celle del browser cornici della pagina di gestione preferiti.</summary>
        void CreaBrowserGestione()
        {
            // Rebuilding replaces the three arrays, so references to the old cells are dropped.
            GestBrowserGrid.Children.Clear();
            _gestBrowserImgs = new WpfImage[CorniciRecentiMax];
            _gestBrowserLbls = new TextBlock[CorniciRecentiMax];
            _gestBrowserSel = new Border[CorniciRecentiMax];
            // TryFindResource yields null when the style key is missing, which leaves the default
            // style. FindResource for the font throws instead.
            var stile = (Style)TryFindResource(ChiaveStileBrowserGest);
            var font = (System.Windows.Media.FontFamily)System.Windows.Application.Current.FindResource(ChiaveFontBrowserGest);

            for (int i = 0; i < CorniciRecentiMax; i++)
            {
                // A per-iteration copy is needed because a for-loop variable is shared, so a
                // lambda capturing i would see its final value.
                int idx = i;
                var img = new WpfImage { Stretch = Stretch.UniformToFill };
                img.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);
                _gestBrowserImgs[i] = img;

                var lbl = new TextBlock
                {
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    FontFamily = font,
                    Foreground = WpfBrushes.White,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new System.Windows.Thickness(4),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Text = string.Format(T(LS_00BD1ABD3E7F509C), i + 1)
                };
                _gestBrowserLbls[i] = lbl;

                var spunta = new TextBlock
                {
                    Text = SimboloSelezione,
                    FontSize = 26,
                    FontWeight = FontWeights.Black,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Foreground = PennelloDaHex(ColoreAccentoHex)
                };
                // A semi-transparent tint (alpha 136) with a check mark. It starts collapsed and
                // is shown when the frame is a favourite.
                var sel = new Border
                {
                    Background = new SolidColorBrush(WpfColor.FromArgb(136, 0, 242, 204)),
                    Visibility = System.Windows.Visibility.Collapsed,
                    Child = spunta
                };
                _gestBrowserSel[i] = sel;

                // Layers from bottom to top: image, caption bar, selection tint. ClipToBounds
                // trims the overflow from UniformToFill.
                var cella = new Grid { ClipToBounds = true };
                cella.Children.Add(img);
                cella.Children.Add(new Border
                {
                    VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                    Background = new SolidColorBrush(WpfColor.FromArgb(204, 0, 0, 0)),
                    Child = lbl
                });
                cella.Children.Add(sel);

                var btn = new WpfButton
                {
                    Content = cella,
                    Tag = i + 1,
                    Margin = new System.Windows.Thickness(4),
                    Padding = new System.Windows.Thickness(0),
                    Background = new SolidColorBrush(WpfColor.FromRgb(26, 29, 38)),
                    Foreground = WpfBrushes.White,
                    Focusable = false,
                    Style = stile
                };
                btn.Click += (s, e) => ToggleGestPref(idx);
                GestBrowserGrid.Children.Add(btn);
            }
        }

        /// <summary>Carica nomi, anteprime e stato preferito delle cornici del pack in gestione.</summary>
        void CaricaBrowserGestione()
        {
            // Only pack 1 falls back to the bundled folder under the application base directory.
            // For other packs a missing folder makes every thumbnail clear.
            string cartella = PackService.GetAnteprimeFolder(_gestPackCorrente);
            if (!Directory.Exists(cartella) && _gestPackCorrente == 1)
                cartella = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CartellaAnteprimeDefault);

            var prompts = PromptSyncService.CaricaDaCache(_gestPackCorrente);
            // Each load bumps the generation. Callbacks from an earlier load then return false, so
            // late thumbnails from a previous pack are not put on the reused cells.
            int gen = ++_gestBrowserGen;
            Func<bool> ancoraValido = () => gen == _gestBrowserGen;

            for (int i = 0; i < CorniciRecentiMax; i++)
            {
                // Uses the cached prompt name when it exists and is non-empty; otherwise the
                // numbered default label for slot i+1.
                string nome = (prompts != null && i < prompts.Length && prompts[i].Nome.Length > 0)
                    ? prompts[i].Nome
                    : string.Format(T(LS_00BD1ABD3E7F509C), i + 1);
                _gestBrowserLbls[i].Text = nome;

                // Preview files are named by the 1-based slot plus EstensioneAnteprima.
                string file = Path.Combine(cartella, $"{i + 1}{EstensioneAnteprima}");
                ImpostaThumbnail(_gestBrowserImgs[i], file, 300, ancoraValido);

                // A cell is ticked when any of the 24 edit entries points to this pack and this
                // 0-based slot.
                bool preferito = false;
                for (int j = 0; j < 24; j++)
                {
                    if (_editPrefPackSource[j] == _gestPackCorrente && _editPrefSlotNumero[j] == i)
                    {
                        preferito = true;
                        break;
                    }
                }
                _gestBrowserSel[i].Visibility = preferito
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>Aggiorna i bottoni di scelta pack della pagina di gestione preferiti.</summary>
        void AggiornaGestionePackDisponibili()
        {
            // Pack 1 is always visible, other packs only when PackMostrabile accepts them, and
            // pack 9 never appears here. Visible packs that are not owned are disabled at 0.4
            // opacity.
            for (int p = 1; p <= MaxPackNormali; p++)
            {
                var btn = FindName($"{PrefissoBtnGestPack}{p}") as WpfButton;
                if (btn == null) continue;
                bool selezionato = p == _gestPackCorrente;
                bool attivo = PackPosseduto(p);
                btn.Visibility = (p == 1 || (PackMostrabile(p) && p != 9))
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
                btn.IsEnabled = attivo;
                btn.Opacity = attivo ? 1.0 : 0.4;
                btn.Content = NomePack(p);
                // Colors are converted from hex strings on every call. The selected pack gets the
                // accent background.
                btn.Background = new SolidColorBrush(selezionato
                    ? (WpfColor)System.Windows.Media.ColorConverter.ConvertFromString(ColoreAccentoHex)
                    : (WpfColor)System.Windows.Media.ColorConverter.ConvertFromString(ColoreSfondoGestPackHex));
                btn.Foreground = new SolidColorBrush(selezionato
                    ? (WpfColor)System.Windows.Media.ColorConverter.ConvertFromString(ColoreTestoGestPackSelHex)
                    : WpfColors.White);
            }

            // The secret button is tied to pack 11 and shown only when that pack is owned.
            if (BtnGestPackSecret != null)
            {
                bool attivo = PackPosseduto(11);
                bool selezionato = _gestPackCorrente == 11;
                BtnGestPackSecret.Visibility = attivo
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
                BtnGestPackSecret.IsEnabled = attivo;
                BtnGestPackSecret.Opacity = attivo ? 1.0 : 0.4;
                BtnGestPackSecret.Background = new SolidColorBrush(selezionato
                    ? (WpfColor)System.Windows.Media.ColorConverter.ConvertFromString(ColoreAccentoHex)
                    : (WpfColor)System.Windows.Media.ColorConverter.ConvertFromString(ColoreSfondoGestPackHex));
                BtnGestPackSecret.Foreground = new SolidColorBrush(selezionato
                    ? (WpfColor)System.Windows.Media.ColorConverter.ConvertFromString(ColoreTestoGestPackSelHex)
                    : WpfColors.White);
            }
        }

        void Preferiti_GestSelect_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not WpfButton btn) return;
            string? tag = btn.Tag as string;
            // The Tag must be a numeric string holding the pack number.
            if (tag == null || !int.TryParse(tag, out int slotNum)) return;
            // Solo i pack attivi (gratis, acquistati o beta) espongono le loro cornici
            if (!PackPosseduto(slotNum)) return;

            // Restyles the selectors, then reloads the browser. The reload bumps the generation,
            // so thumbnails still pending for the old pack are dropped.
            _gestPackCorrente = slotNum;
            AggiornaGestionePackDisponibili();
            CaricaBrowserGestione();
        }

        /// <summary>Aggiunge o toglie la cornice indicata del pack in gestione dalla lista preferiti</summary>

        void ToggleGestPref(int slotCorniceCorrente)
        {
            // Searches for an entry with this pack and 0-based frame slot. A match is removed;
            // otherwise the frame is added to the first free entry.
            int idxEsistente = -1;
            for (int i = 0; i < 24; i++)
            {
                if (_editPrefPackSource[i] == _gestPackCorrente && _editPrefSlotNumero[i] == slotCorniceCorrente)
                {
                    idxEsistente = i;
                    break;
                }
            }

            if (idxEsistente >= 0)
            {
                // Pack 0 with slot -1 marks an entry as free, and the add search below looks for
                // exactly that pack 0 marker.
                _editPrefPackSource[idxEsistente] = 0;
                _editPrefSlotNumero[idxEsistente] = -1;
                _editPrefNomi[idxEsistente] = NomeUseBullet;
            }
            else
            {
                int slotDisponibile = -1;
                // The lowest free index wins, so favourites fill from the front. For example, if
                // entry 3 was freed while 0-5 were in use, the new favourite goes to 3.
                for (int i = 0; i < 24; i++)
                {
                    if (_editPrefPackSource[i] == 0)
                    {
                        slotDisponibile = i;
                        break;
                    }
                }
                // When all 24 entries are taken, a message is shown and nothing changes.
                if (slotDisponibile < 0)
                {
                    MessageBox.Show(T(LS_AE034693B35A0635),
                        T(LS_C65023DBC7AA9CB7), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var promptsCorrente = PromptSyncService.CaricaDaCache(_gestPackCorrente);
                // The name is resolved the same way as in CaricaBrowserGestione: cached prompt
                // name, or the numbered default.
                string nomePref = (promptsCorrente != null
                                   && slotCorniceCorrente < promptsCorrente.Length
                                   && promptsCorrente[slotCorniceCorrente].Nome.Length > 0)
                    ? promptsCorrente[slotCorniceCorrente].Nome
                    : string.Format(T(LS_00BD1ABD3E7F509C), slotCorniceCorrente + 1);

                _editPrefPackSource[slotDisponibile] = _gestPackCorrente;
                _editPrefSlotNumero[slotDisponibile] = slotCorniceCorrente;
                _editPrefNomi[slotDisponibile] = nomePref;
            }

            // Clears the selection, refreshes the page state, and reloads the browser so its check
            // marks match the edited arrays.
            _gestSelSlot = -1;
            AggiornaStatoGestioneUI();
            CaricaBrowserGestione();
        }

        /// <summary>Rimuove uno slot dai preferiti e aggiorna la pagina di gestione</summary>

        void RimuoviPreferito(int indice)
        {
            // Writes the same free marker as ToggleGestPref. indice must lie within the edit
            // arrays.
            _editPrefPackSource[indice] = 0;
            _editPrefSlotNumero[indice] = -1;
            _editPrefNomi[indice] = NomeUseBullet;
            // The selection is cleared only when it pointed at the removed entry.
            if (_gestSelSlot == indice)
                _gestSelSlot = -1;
            AggiornaStatoGestioneUI();
            CaricaBrowserGestione();
        }
    }
}
