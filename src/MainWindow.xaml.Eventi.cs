/*
 * Builds and shows the main window's event statistics panel. BuildEventiList merges the running
 * event, saved history snapshots and event folders found on disk into one list of VoceEvento, with
 * duplicate names (ignoring case) removed. BuildEvLista turns _evVoci into clickable rows,
 * highlighting the entry named by _evVisto and marking those in _statSel. RefreshEvDetail fills
 * the detail pane for _evVisto from that entry and from the disk data held in _evDisco. LeggiDisco
 * summarises one folder into an InfoDiscoEvento, and Fmt formats byte sizes for both the list
 * total and the detail. These methods read _evVoci, _evVisto, _statSel and _evDisco but never
 * assign them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Photobooth.Services;
using Photobooth.Models;

namespace Photobooth;

public partial class MainWindow
{
    /// <summary>
    /// Sources are read in priority order: running event, then history file, then bare folders on
    /// disk. A name already added by an earlier source is dropped later, so the live counters of
    /// the running event win over any saved snapshot with the same name.
    /// </summary>
    private List<VoceEvento> BuildEventiList()
    {
        var list = new List<VoceEvento>();
        // Case-insensitive, so names differing only in letter case count as the same event in all
        // three passes.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Evento in corso, anche se non ancora salvato.
        if (!string.IsNullOrEmpty(_nomeEventoCorrente))
        {
            // The session's output folder is preferred because the running event may not yet have
            // a folder under EventStore. Cartella stays null when neither path exists, which later
            // disables the gallery button and shows the no-folder label.
            var cartella = !string.IsNullOrEmpty(_session.CartellaOut)
                ? _session.CartellaOut
                : EventStore.CartellaEvento(_nomeEventoCorrente);
            // With no stored start date, today's date is shown. Ai is the total of all per-effect
            // counts, so it always matches the Effetti breakdown.
            list.Add(new()
            {
                Nome = _nomeEventoCorrente, InCorso = true,
                Data = (_eventoDataInizio ?? DateTime.Now.Date).ToString(PattDataCorta),
                Foto = _fotoScattate, Stampe = _contatoreStampe,
                Ai = _effettiEvento.Values.Sum(),
                Sfondo = _sfondoEvento, Video = _videoAiEvento, Crediti = _creditiSpesiEvento,
                Effetti = new(_effettiEvento),
                Cartella = Directory.Exists(cartella) ? cartella : null,
            });
            seen.Add(_nomeEventoCorrente);
        }

        // Storico eventi (snapshot salvati).
        try
        {
            // A missing history file gives null, and the loop below then runs over an empty array,
            // so this pass adds nothing.
            var arr = File.Exists(EventiStoriaFile)
                ? JsonNode.Parse(File.ReadAllText(EventiStoriaFile))?.AsArray()
                : null;
            foreach (var n in arr ?? new JsonArray())
            {
                // Non-object items in the array are skipped without logging.
                if (n is not JsonObject o) continue;
                var nome = o["Nome"]?.GetValue<string>() ?? PE58696FCD_697B_46D9_8003_3516C84E43AE.P134_B43C20DA1F3A;
                // A missing name falls back to the same constant that is then rejected, so unnamed
                // snapshots are dropped. A snapshot whose name is already in seen is also dropped.
                if (nome == PE58696FCD_697B_46D9_8003_3516C84E43AE.P134_B43C20DA1F3A || !seen.Add(nome)) continue;
                var e = new VoceEvento
                {
                    Nome = nome,
                    Data = o["Data"]?.GetValue<string>() ?? PE58696FCD_697B_46D9_8003_3516C84E43AE.P134_B43C20DA1F3A,
                    Foto = EventStore.NumeroVoce(o, PE58696FCD_697B_46D9_8003_3516C84E43AE.P24_F87E14694486),
                    Stampe = EventStore.NumeroVoce(o, PE58696FCD_697B_46D9_8003_3516C84E43AE.P25_EFF39B29365F),
                    Ai = EventStore.NumeroVoce(o, PE58696FCD_697B_46D9_8003_3516C84E43AE.P92_C1EE0706D210),
                    Sfondo = EventStore.NumeroVoce(o, PE58696FCD_697B_46D9_8003_3516C84E43AE.P87_16776E2C3ECA),
                    Video = EventStore.NumeroVoce(o, PE58696FCD_697B_46D9_8003_3516C84E43AE.P74_1B6863202CA0),
                    Crediti = EventStore.NumeroVoce(o, PE58696FCD_697B_46D9_8003_3516C84E43AE.P126_E2474D320A6A),
                };
                // Only effect values that convert to int are kept; other values are ignored
                // silently.
                if (o[PE58696FCD_697B_46D9_8003_3516C84E43AE.P27_37CE2598009A] is JsonObject eff)
                    foreach (var kv in eff)
                        if (kv.Value is JsonValue v && v.TryGetValue<int>(out var n2)) e.Effetti[kv.Key] = n2;
                // The folder is resolved from the name, not from any path stored in the snapshot,
                // and is kept only if it exists now.
                var cart = EventStore.CartellaEvento(nome);
                e.Cartella = Directory.Exists(cart) ? cart : null;
                list.Add(e);
            }
        }
        catch (Exception ex)
        {
            // Entries added before the failure stay in the list; only the rest of the history is
            // lost for this build.
            AppLogger.Warn(PE58696FCD_697B_46D9_8003_3516C84E43AE.P135_11A05B8EBB89 + ex.Message);
        }

        // Cartelle evento presenti su disco ma non ancora nello storico.
        try
        {
            foreach (var m in EventStore.TuttiGliEventi())
            {
                // The first check drops a folder whose last path segment matches a name already
                // listed, even if its metadata name differs. The second check uses Add, so a new
                // name is also recorded for any later folders.
                if (seen.Contains(Path.GetFileName(m.Cartella)) || !seen.Add(m.Nome)) continue;
                // Folder-only entries carry just the photo count; prints, AI, background, video
                // and credits keep their defaults. The date is the last shot, or the creation time
                // if there is none, in local time.
                list.Add(new VoceEvento
                {
                    Nome = m.Nome, Cartella = m.Cartella,
                    Data = (m.UltimoScattoAt ?? m.CreatoAt).ToLocalTime().ToString(PattDataCorta),
                    Foto = UsbExportService.ContaFoto(m),
                });
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn(PE58696FCD_697B_46D9_8003_3516C84E43AE.P136_57643CAF66A3 + ex.Message);
        }
        return list;
    }

    /// <summary>
    /// FindResource throws if the key is missing, and the cast fails if the resource is not a
    /// Brush.
    /// </summary>
    private Brush PennelloRisorsa(string k) => (Brush)FindResource(k);

    /// <summary>
    /// Rebuilds every row from scratch, so it must be called again after _evVoci, _evVisto or
    /// _statSel change. It finishes by refreshing the footer total.
    /// </summary>
    private void BuildEvLista()
    {
        PnlEvLista.Children.Clear();
        var numFam = (FontFamily)FindResource(PE58696FCD_697B_46D9_8003_3516C84E43AE.P64_7CAA6D7B1BA7);
        foreach (var v in _evVoci)
        {
            // Exactly one row is open when _evVisto matches a name, compared ignoring case as in
            // BuildEventiList.
            bool aperto = string.Equals(v.Nome, _evVisto, StringComparison.OrdinalIgnoreCase);
            bool sel = _statSel.Contains(v.Nome);
            Brush accent = PennelloRisorsa(PE58696FCD_697B_46D9_8003_3516C84E43AE.P32_4B32023956F6);

            var row = new Border
            {
                Height = 84, CornerRadius = new CornerRadius(EffettiTapTolleranza),
                Margin = new Thickness(0, 0, 0, SECONDI_MINIMI_PER_ANNULLA), Padding = new Thickness(18, 0, EffettiTapTolleranza, 0),
                Background = PennelloRisorsa(aperto ? PE58696FCD_697B_46D9_8003_3516C84E43AE.P66_A314A2EE3C8E : PE58696FCD_697B_46D9_8003_3516C84E43AE.P28_0A949E0EB05C),
                BorderBrush = PennelloRisorsa(aperto ? PE58696FCD_697B_46D9_8003_3516C84E43AE.P66_A314A2EE3C8E : PE58696FCD_697B_46D9_8003_3516C84E43AE.P85_1993E67BA1C1),
                BorderThickness = new Thickness(1.5), Cursor = Cursors.Hand,
            };
            var dock = new DockPanel();

            // Checkbox selezione statistiche.
            var chk = new Border
            {
                Width = 48, Height = 48, CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(EffettiSwipeRatio),
                Margin = new Thickness(SECONDI_MINIMI_PER_ANNULLA, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                BorderBrush = sel ? (aperto ? accent : PennelloRisorsa(PE58696FCD_697B_46D9_8003_3516C84E43AE.P66_A314A2EE3C8E)) : PennelloRisorsa(PE58696FCD_697B_46D9_8003_3516C84E43AE.P74_54A0B082DB71),
                Background = sel ? (aperto ? accent : PennelloRisorsa(PE58696FCD_697B_46D9_8003_3516C84E43AE.P66_A314A2EE3C8E)) : new SolidColorBrush(Color.FromRgb(VK_ESC, 24, 35)),
                Child = new System.Windows.Controls.Control
                {
                    Style = (Style)FindResource(PE58696FCD_697B_46D9_8003_3516C84E43AE.P54_3789AD248546),
                    Tag = FindResource(PE58696FCD_697B_46D9_8003_3516C84E43AE.P75_24E3FF3EB1FF),
                    Width = IdlePixelAlSecondo, Height = IdlePixelAlSecondo, Foreground = Brushes.White,
                    Visibility = sel ? Visibility.Visible : Visibility.Hidden
                },
            };
            // The lambda captures this iteration's v, so each row toggles its own name.
            chk.MouseLeftButtonUp += (_, _) => StatsToggle(v.Nome);
            DockPanel.SetDock(chk, Dock.Right);
            dock.Children.Add(chk);

            // The running event gets a badge instead of an info button, so EvMostraInfoEvento is
            // only ever called for saved or disk-only events.
            if (v.InCorso)
            {
                var liveB = new Border
                {
                    Background = accent, CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(SECONDI_MINIMI_PER_ANNULLA, 5, SECONDI_MINIMI_PER_ANNULLA, 5), VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = T(PE58696FCD_697B_46D9_8003_3516C84E43AE.P49_1C9C05336211), FontFamily = numFam,
                        FontSize = 13, FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(Color.FromRgb(201, 179, 247)),
                    },
                };
                DockPanel.SetDock(liveB, Dock.Right);
                dock.Children.Add(liveB);
            }
            else
            {
                // Pulsante info evento.
                string evento = v.Nome;
                var infoBtn = new Button
                {
                    Style = (Style)FindResource(PE58696FCD_697B_46D9_8003_3516C84E43AE.P91_F159EC15C9E2), Height = 52, Padding = new Thickness(EffettiTapTolleranza, 0, EffettiTapTolleranza, 0), FontSize = 15,
                    FontWeight = FontWeights.SemiBold, FontFamily = numFam, Focusable = false,
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = PennelloRisorsa(aperto ? PE58696FCD_697B_46D9_8003_3516C84E43AE.P32_4B32023956F6 : PE58696FCD_697B_46D9_8003_3516C84E43AE.P58_8FCA499DDB8C),
                    BorderBrush = PennelloRisorsa(aperto ? PE58696FCD_697B_46D9_8003_3516C84E43AE.P32_4B32023956F6 : PE58696FCD_697B_46D9_8003_3516C84E43AE.P74_54A0B082DB71),
                    BorderThickness = new Thickness(1.5), Foreground = PennelloRisorsa(PE58696FCD_697B_46D9_8003_3516C84E43AE.P79_14F7206E92E3), Content = CardToggle(PE58696FCD_697B_46D9_8003_3516C84E43AE.P93_CE7D35A36992, T(PE58696FCD_697B_46D9_8003_3516C84E43AE.P67_EFE0F92FF493), FpsMinimi),
                };
                infoBtn.Click += (_, _) => EvMostraInfoEvento(evento);
                DockPanel.SetDock(infoBtn, Dock.Right);
                dock.Children.Add(infoBtn);
            }

            // Added last with no dock, it fills the space left of the docked controls, and long
            // names are cut with an ellipsis.
            var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            txt.Children.Add(new TextBlock
            {
                Text = v.Nome, FontFamily = numFam, FontSize = 21, FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = aperto ? accent : PennelloRisorsa(PE58696FCD_697B_46D9_8003_3516C84E43AE.P79_14F7206E92E3),
            });
            txt.Children.Add(new TextBlock
            {
                Text = v.Data + PE58696FCD_697B_46D9_8003_3516C84E43AE.P37_5422A310E9D2 + v.Foto + PE58696FCD_697B_46D9_8003_3516C84E43AE.P134_B43C20DA1F3A + T(PE58696FCD_697B_46D9_8003_3516C84E43AE.P43_C28C0BEA04BF),
                FontSize = 15, Margin = new Thickness(0, 2, 0, 0),
                Foreground = aperto ? new SolidColorBrush(Color.FromRgb(58, 42, VK_RWIN)) : PennelloRisorsa(PE58696FCD_697B_46D9_8003_3516C84E43AE.P31_E092276B3C02),
            });
            dock.Children.Add(txt);

            row.Child = dock;
            row.MouseLeftButtonUp += (_, _) => EvSeleziona(v.Nome);
            PnlEvLista.Children.Add(row);
        }
        RefreshEvTotale();
    }

    /// <summary>
    /// Below 2^30 bytes it shows whole mebibytes, rounded down but never below 1 for a non-empty
    /// size. For example, 500,000 bytes gives 0 and is raised to 1, 0 bytes stays 0, and 5,000,000
    /// bytes gives 4. At or above 2^30 it divides by 2^30 as a double and applies the format
    /// constant, so 1,610,612,736 bytes gives 1.5 before formatting.
    /// </summary>
    private static string Fmt(long b) => b < 1073741824
        ? Math.Max(b > 0 ? 1 : 0, b / 1048576) + PE58696FCD_697B_46D9_8003_3516C84E43AE.P9_DD83D7381850
        : (b / 1073741824.0).ToString(PE58696FCD_697B_46D9_8003_3516C84E43AE.P88_DC161F76850B) + PE58696FCD_697B_46D9_8003_3516C84E43AE.P19_94001B55301B;

    private void RefreshEvTotale()
    {
        // The size covers only the folders already measured in _evDisco, not every listed event.
        long tot = _evDisco.Values.Sum(d => d.Bytes);
        // When nothing has been measured, a placeholder constant replaces the size, so it does not
        // look like a real 0 from Fmt.
        TxtEvTotale.Text = string.Format(T(TimeRangeOptions.T16_6FF51909AD63), _evVoci.Count, _evVoci.Sum(v => v.Foto),
            _evDisco.Count == 0 ? TimeRangeOptions.P566_53FAFB5F23B3 : Fmt(tot));
    }

    /// <summary>
    /// With no matching entry, every counter shows 0 and the name falls back to a constant.
    /// Disk-based fields depend on whether _evDisco already holds data for the name.
    /// </summary>
    private void RefreshEvDetail()
    {
        var v = _evVoci.FirstOrDefault(x => string.Equals(x.Nome, _evVisto, StringComparison.OrdinalIgnoreCase));
        _evDisco.TryGetValue(_evVisto, out var disco);
        TxtEvNome.Text = v?.Nome ?? TimeRangeOptions.P553_3116D3311D73;
        SetStat(BrdEvNFoto, TxtEvNFoto, v?.Foto ?? 0);
        SetStat(BrdEvNStampe, TxtEvNStampe, v?.Stampe ?? 0);
        SetStat(BrdEvNAi, TxtEvNAi, v?.Ai ?? 0);
        SetStat(BrdEvNSfondo, TxtEvNSfondo, v?.Sfondo ?? 0);
        SetStat(BrdEvNVideo, TxtEvNVideo, v?.Video ?? 0);
        SetStat(BrdEvNCrediti, TxtEvNCrediti, v?.Crediti ?? 0);

        var cultura = CultureInfo.GetCultureInfo(_lingua);
        // Times are known when disk data is present, or when there is no folder to read. A folder
        // that exists but has not been measured yet shows the placeholder instead of empty times.
        bool known = disco != null || v?.Cartella == null;
        TxtEvPrima.Text = known ? FmtOra(disco?.Prima) : TimeRangeOptions.P566_53FAFB5F23B3;
        TxtEvUltima.Text = known ? FmtOra(disco?.Ultima) : TimeRangeOptions.P566_53FAFB5F23B3;
        var dur = disco is { Prima: not null, Ultima: not null } ? disco.Ultima - disco.Prima : null;
        // Under one minute shows a constant. Under the AttesaVideoFps threshold in hours, whole
        // hours plus leftover minutes are shown. Beyond that it shows calendar days spanned,
        // counted inclusively: from 23:00 on one day to 01:00 two days later, the date difference
        // is 2, giving 3.
        TxtEvDurata.Text = dur == null ? (known ? TimeRangeOptions.P553_3116D3311D73 : TimeRangeOptions.P566_53FAFB5F23B3)
            : dur.Value.TotalMinutes < 1 ? TimeRangeOptions.P553_3116D3311D73
            : dur.Value.TotalHours < AttesaVideoFps ? (int)dur.Value.TotalHours + TimeRangeOptions.P5_F76585B26572 + dur.Value.Minutes + TimeRangeOptions.P481_89BE41F51864
            : string.Format(T(PE58696FCD_697B_46D9_8003_3516C84E43AE.P82_F95B02DFF1D5), (disco.Ultima.Value.Date - disco.Prima.Value.Date).Days + 1);

        var parti = new List<string>();
        // The running event shows its in-progress label instead of a date. A date equal to the
        // history fallback constant is left out.
        if (v is { InCorso: true }) parti.Add(T(TimeRangeOptions.P565_BF090900037E));
        else if (v?.Data is { } d && d != PE58696FCD_697B_46D9_8003_3516C84E43AE.P134_B43C20DA1F3A) parti.Add(d);
        // The size is added only once the folder has been measured; a folder still pending adds
        // nothing here.
        if (v?.Cartella == null) parti.Add(T(TimeRangeOptions.P57_E2BF5CE45F69));
        else if (disco != null) parti.Add(string.Format(T(TimeRangeOptions.T12_FF95F877602B), Fmt(disco.Bytes)));
        TxtEvSotto.Text = string.Join(PE58696FCD_697B_46D9_8003_3516C84E43AE.P37_5422A310E9D2, parti);

        PnlEvEffetti.Children.Clear();
        // Shows at most the nine effects with positive counts, largest first; zero or negative
        // counts are ignored.
        var effetti = (v?.Effetti ?? new()).Where(kv => kv.Value > 0)
            .OrderByDescending(kv => kv.Value).Take(9).ToList();
        TxtEvEffettiVuoto.Visibility = effetti.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The first item is the largest, so every bar is scaled against it. The 1 is only used
        // when the list is empty and the loop does not run.
        int max = effetti.Count == 0 ? 1 : effetti[0].Value;
        foreach (var kv in effetti)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            row.Children.Add(new TextBlock
            {
                Text = kv.Key, FontSize = 17, Foreground = PennelloRisorsa(PE58696FCD_697B_46D9_8003_3516C84E43AE.P79_14F7206E92E3),
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
            });
            var barGrid = new Grid();
            // Two star columns split the width in the ratio value to (max - value). For example,
            // max 12 and value 3 gives 3* and 9*, a bar filling a quarter of the column; the top
            // effect gets a 0* remainder and fills it fully.
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(kv.Value, GridUnitType.Star) });
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(max - kv.Value, GridUnitType.Star) });
            barGrid.Children.Add(new Border
            {
                Height = 22, CornerRadius = new CornerRadius(7), Background = PennelloRisorsa(PE58696FCD_697B_46D9_8003_3516C84E43AE.P66_A314A2EE3C8E), MinWidth = EffettiTapTolleranza,
            });
            Grid.SetColumn(barGrid, 1);
            row.Children.Add(barGrid);
            row.Children.Add(new TextBlock
            {
                Text = kv.Value.ToString(), FontFamily = (FontFamily)FindResource(PE58696FCD_697B_46D9_8003_3516C84E43AE.P64_7CAA6D7B1BA7),
                FontSize = 19, FontWeight = FontWeights.SemiBold,
                Foreground = PennelloRisorsa(PE58696FCD_697B_46D9_8003_3516C84E43AE.P79_14F7206E92E3), HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            });
            // Index 2 is the count text just added: the label is at index 0 in column 0 and the
            // bar grid is at index 1.
            Grid.SetColumn(row.Children[2], 2);
            PnlEvEffetti.Children.Add(row);
        }
        BtnEvGalleria.IsEnabled = v?.Cartella != null;
        BtnEvGalleria.Opacity = v != null && v.Cartella != null ? 1 : 0.4;
        // Photo loading is started without awaiting, so the rest of the pane is already filled
        // while photos load.
        _ = CaricaFotoEvento(v, disco);
    }

    /// <summary>
    /// Any exception, such as a missing or unreadable folder, is logged and turns into an all-zero
    /// record with empty times and no recent files.
    /// </summary>
    private static InfoDiscoEvento LeggiDisco(string cartella)
    {
        try
        {
            var dir = new DirectoryInfo(cartella);
            // Size counts files in all subfolders, while the count, times and recent list use only
            // the top level.
            long bytes = dir.EnumerateFiles("", SearchOption.AllDirectories).Sum(f => f.Length);
            var files = dir.EnumerateFiles("").ToList();
            // First and last times come from non-empty files when there are any, otherwise from
            // all files, so a folder holding only empty files still gets a time range.
            var scatti = files.Where(f => f.Length > 0).ToList();
            if (scatti.Count == 0) scatti = files;
            DateTime? prima = scatti.Count != 0 ? scatti.Min(f => f.LastWriteTime) : null;
            DateTime? ultima = scatti.Count != 0 ? scatti.Max(f => f.LastWriteTime) : null;
            // Keeps the full paths of the eight most recently written files, newest first.
            var recenti = files.OrderByDescending(f => f.LastWriteTime).Take(8).Select(f => f.FullName).ToList();
            return new InfoDiscoEvento(files.Count, bytes, prima, ultima, recenti);
        }
        catch (Exception ex)
        {
            AppLogger.Silent("", ex);
            return new InfoDiscoEvento(0, 0L, null, null, new List<string>());
        }
    }

    private void BtnEvGalleria_Click(object sender, RoutedEventArgs e)
    {
        var v = _evVoci.FirstOrDefault(x => string.Equals(x.Nome, _evVisto, StringComparison.OrdinalIgnoreCase));
        // Does nothing when the viewed event has no existing folder, matching the disabled state
        // set in RefreshEvDetail.
        if (v?.Cartella == null) return;
        OverlayStatistiche.Visibility = Visibility.Collapsed;
        // The flag is set before ApriGalleria is called, together with hiding the statistics
        // overlay.
        _galleriaDaStatistiche = true;
        ApriGalleria(v.Cartella, v.Nome, false);
    }

    /// <summary>
    /// Sets only the fixed labels, the gallery button content and the close tooltip; no per-event
    /// data is touched, so it does not depend on _evVisto or _evVoci.
    /// </summary>
    private void RefreshStatSelUi()
    {
        TxtStatTitoloHeader.Text = T(TimeRangeOptions.P427_3330DACF0EE8);
        TxtEvSottotitolo.Text = T(PE58696FCD_697B_46D9_8003_3516C84E43AE.P149_FCD085B99DA2);
        TxtEvListaTit.Text = T(PE58696FCD_697B_46D9_8003_3516C84E43AE.P429_83740C920D7D);
        TxtEvListaDesc.Text = T(PE58696FCD_697B_46D9_8003_3516C84E43AE.P150_EA80FF5391AD);
        LblEvPrima.Text = T(TimeRangeOptions.P430_B09DCB3E416B);
        LblEvUltima.Text = T(PE58696FCD_697B_46D9_8003_3516C84E43AE.P152_54392423217D);
        LblEvDurata.Text = T(TimeRangeOptions.P431_ADF7E166F9D8);
        LblEvNFoto.Text = T(PE58696FCD_697B_46D9_8003_3516C84E43AE.P153_7FF24C9D8C90);
        LblEvNStampe.Text = T(PE58696FCD_697B_46D9_8003_3516C84E43AE.P154_DA405F522F5A);
        LblEvNAi.Text = T(PE58696FCD_697B_46D9_8003_3516C84E43AE.P151_89ED02D1E3DE);
        LblEvNSfondo.Text = T(PE58696FCD_697B_46D9_8003_3516C84E43AE.P430_47C3C498E6FD);
        LblEvNVideo.Text = T(PE58696FCD_697B_46D9_8003_3516C84E43AE.P156_69F7EFB459B2);
        LblEvNCrediti.Text = T(PE58696FCD_697B_46D9_8003_3516C84E43AE.P431_47736120DC68);
        TxtEvFotoTit.Text = T(PE58696FCD_697B_46D9_8003_3516C84E43AE.P434_60A4832FECD0);
        TxtEvFotoVuoto.Text = T(PE58696FCD_697B_46D9_8003_3516C84E43AE.P435_EC84454F6E61);
        BtnEvGalleria.Content = CardToggle(PE58696FCD_697B_46D9_8003_3516C84E43AE.P63_100798F17134, T(PE58696FCD_697B_46D9_8003_3516C84E43AE.P158_DB99C8A9B477), AttesaVideoFps);
        TxtEvEffettiTit.Text = T(PE58696FCD_697B_46D9_8003_3516C84E43AE.P437_5DF05633D04A);
        TxtEvEffettiVuoto.Text = T(PE58696FCD_697B_46D9_8003_3516C84E43AE.P438_9796070D62F7);
        TxtEvCopiaTit.Text = T(PE58696FCD_697B_46D9_8003_3516C84E43AE.P439_668F0417F8D7);
        TxtEvEliminaTit.Text = T(PE58696FCD_697B_46D9_8003_3516C84E43AE.P440_113C36CB054E);
        BtnStatX.ToolTip = T(PE58696FCD_697B_46D9_8003_3516C84E43AE.P161_E1916991AB1C);
    }
}
