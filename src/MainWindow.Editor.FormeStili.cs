/*
 * Opens and closes the frame editor. It also fills the editor's choice panels with translated
 * labels and builds the shape gallery from the built-in shapes plus four personal slots.
 * EntraEditorCornice resets the window's _ec fields, restores the last shape, logo and photo, then
 * builds the panels before choosing the starting step. BtnEcCambia_Click does the reverse: it
 * cancels running work and disposes the OpenCV images. A personal slot is resolved first from a
 * JSON dictionary of retouched built-in shapes keyed by slot number, and otherwise from a
 * four-channel PNG on disk.
 */
using System.Buffers;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Printing;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using Photobooth.Services;
using Photobooth.Models;
using QRCoder;

namespace Photobooth;

public partial class MainWindow : System.Windows.Window
{
    // ===== Editor cornice =====

    /// <summary>Apre l'editor cornice ripartendo dall'ultima forma, dal logo salvato
    /// e dall'ultima foto scattata.</summary>
    private void EntraEditorCornice()
    {
        // Riparte dall'ultima forma lavorata: niente lavoro rifatto ogni volta.
        string fid = _ecForma.Id;
        // The saved id replaces the current one only if the file exists and reads correctly; a
        // read error is logged and the current id is kept.
        try { if (File.Exists(UltimaFormaEcFile)) fid = File.ReadAllText(UltimaFormaEcFile).Trim(); }
        catch (Exception ex) { AppLogger.Silent("salvataggio dell'ultima forma", ex); }
        // Fallback chain: the saved id, then the current id, then the first built-in shape. For
        // example, a saved "tua_2" whose slot has since been emptied makes FormaTua return null,
        // so the current shape is used.
        _ecForma = FormaDaId(fid) ?? FormaDaId(_ecForma.Id) ?? EditorCornice.Forme[0];
        _ecPasso = 1;
        // The chained assignment clears the style text both in the field and in the text box.
        _ecStile = TxtEcStile.Text = ""; _ecStileChiave = null; _ecStileB64 = null;
        ImgEcStile.Source = null;
        _ecPagina = 0;
        _ecPropostaId = "";
        _ecPropSopra = _ecMie = false;                 // in apertura solo le proposte nostre
        _ecStiliVisti.Clear();
        // The raw frame Mat is disposed before the reference is dropped, so its native memory is
        // released now rather than left to the finalizer.
        _ecGrezza?.Dispose(); _ecGrezza = null;
        _ecFoto?.Dispose();
        _ecFoto = null;
        // With no last photo, or a failed read, _ecFoto stays null.
        string? fp = UltimaFoto();
        if (fp != null)
            try { _ecFoto = Cv2.ImRead(fp, ImreadModes.Color); }
            catch (Exception ex) { AppLogger.Silent("foto dell'editor cornice", ex); }

        // Loads the standby logo, or else the last used one; a null path leaves the editor without
        // a logo.
        CaricaLogoEc(UltimoLogoSalvato());
        PreparaEditorCornice();
        AggiornaSchermate();
        // A last frame that is ready opens directly on step 3; anything else starts from step 1.
        string? cornice = UltimaCorniceEc();
        if (cornice != null && CorniceEcPronta(cornice))
            EcVaiPasso(3, true);
        else
            EcVaiPasso(1, false);
        PageEditorCornice.Visibility = Visibility.Visible;
        // The task is not awaited; DopoCorniciSuggerite runs as its continuation once the install
        // finishes, whether it succeeds, fails or is cancelled.
        _ = InstallaCorniciSuggerite().ContinueWith(DopoCorniciSuggerite);
    }

    /// <summary>Chiude l'editor cornice.</summary>
    private void BtnEcCambia_Click(object sender, RoutedEventArgs e)
    {
        // From the button, a ready frame whose captions were changed goes through the
        // confirmation first; the confirmation calls back here with the window as sender.
        if (sender != this && !_ecLavoro && _ecGrezza != null && EcModificato()) { ChiudiEcConConferma(); return; }
        // Cancels any generation in progress before the page is hidden, so no late result writes
        // into a closed editor.
        _ecCts?.Cancel();
        FermaSogni();
        PageEditorCornice.Visibility = Visibility.Collapsed;
        ImgEcAnteprima.Source = null;
        CanvasEcLogo.Children.Clear();
        // Releases the raw frame and photo Mats; a later EntraEditorCornice reloads them.
        _ecGrezza?.Dispose(); _ecGrezza = null;
        _ecFoto?.Dispose();
        _ecFoto = null;
        AggiornaSchermate();
    }

    /// <summary>Il logo scelto in standby; se mancasse, l'ultimo usato.</summary>
    private static string? UltimoLogoSalvato()
    {
        // The standby choice is checked before the last used logo. Each file holds a path, and a
        // path whose target no longer exists falls through to the next file.
        foreach (string file in new[] { LastLogoStandbyFile, LastLogoFile })
        {
            try
            {
                if (!File.Exists(file)) continue;
                string percorso = File.ReadAllText(file).Trim();
                if (File.Exists(percorso)) return percorso;
            }
            catch (Exception ex) { AppLogger.Silent("ultimo logo", ex); }
        }
        // Neither file gave an existing logo path.
        return null;
    }

    /// <summary>
    /// Replaces the current logo. The path is kept only if EditorCornice.CaricaLogo returned an
    /// image, and the logo is switched on exactly when one loaded.
    /// </summary>
    private void CaricaLogoEc(string? lp)
    {
        _ecLogo?.Dispose();
        _ecLogo = lp != null ? EditorCornice.CaricaLogo(lp) : null;
        _ecLogoPercorso = _ecLogo != null ? lp : null;
        _ecLogoBmp = null;
        // The bitmap is frozen so WPF can share it and it cannot be changed afterwards.
        if (_ecLogo != null) { var src = _ecLogo.ToBitmapSource(); src.Freeze(); _ecLogoBmp = src; }
        _ecLogoOn = _ecLogo != null;
        _ecLogoPos = default;                      // ricalcolata per la forma nuova
    }

    /// <summary>Riempie i pannelli dell'editor e ne traduce le etichette.</summary>
    private void PreparaEditorCornice()
    {
        // Shapes are rebuilt first; each panel is then cleared and refilled, so calling this again
        // does not duplicate buttons.
        CostruisciFormeEc();
        PnlEcOccasioni.Children.Clear();
        foreach (string occ in EcOccasioni)
            PnlEcOccasioni.Children.Add(BottoneScelta(T("ec.occasione." + occ), occ, EcOccasione_Click, 0, 44, 15));
        EvidenziaScelta(PnlEcOccasioni, _ecOccasione);
        CostruisciTemiEc();
        PnlEcScritta.Children.Clear();
        foreach (string s in EcScritte)
            PnlEcScritta.Children.Add(BottoneScelta(T("ec.scritta." + s), s, EcScritta_Click, 0, 48, 15));
        EvidenziaScelta(PnlEcScritta, _ecScritta);
        PnlEcQuanteFoto.Children.Clear();
        for (int i = 1; i <= 4; i++)
        {
            // A for loop shares one variable across iterations, so without this copy every lambda
            // would see the final value 5.
            int quante = i;
            var b = BottoneScelta(i.ToString(), i.ToString(), (_, _) => ScegliQuanteFotoEc(quante), 56, 44, 18);
            AutomationProperties.SetName(b, $"{T("ec.quantefoto")} {i}");
            PnlEcQuanteFoto.Children.Add(b);
        }
        AggiornaQuanteFotoEc();
        PnlEcRighe.Children.Clear();
        foreach (var (valore, chiave) in new[] { ("una", "ec.righe.una"), ("due", "ec.righe.due") })
            PnlEcRighe.Children.Add(BottoneScelta(T(chiave), valore, EcRighe_Click, 0, 44, 15));
        // The boolean is mapped to the "una"/"due" button values for highlighting.
        EvidenziaScelta(PnlEcRighe, _ecUnaRiga ? "una" : "due");
        PnlEcLogo.Children.Clear();
        PnlEcLogo.Children.Add(BottoneScelta(T("ec.logo.si"), "si", EcLogoSi_Click, 0, 48, 15));
        PnlEcLogo.Children.Add(BottoneScelta(T("ec.logo.no"), "no", EcLogoNo_Click, 0, 48, 15));
        LblEcLogoDim.Text = T("ec.logo.dim");
        TxtBtnEcLogoRuota.Text = T("ec.logo.ruota");
        LblEcTitolo.Text = T("ec.titolo");
        LblEcRiprendi.Text = T("ec.riprendi");
        LblEcLogo.Text = T("ec.logo");
        LblEcOccasione.Text = T("ec.occasione");
        LblEcTema.Text = T("ec.tema");
        LblEcNome.Text = T("ec.nome");
        LblEcNomeHint.Text = T("ec.nome.hint");
        LblEcSotto.Text = T("ec.sotto");
        LblEcSottoHint.Text = T("ec.sotto.hint");
        LblEcScritta.Text = T("ec.scritta");
        LblEcDecor.Text = T("ec.decor");
        TxtBtnEcAltreCosi.Text = T("ec.altrecose");
        TxtBtnEcSalvaPcCornice.Text = T("ec.salvapc");
        LblEcRiep.Text = T("ec.riepilogo");
        LblEcStileAi.Text = T("ec.stileai");
        TxtBtnEcAltroStile.Text = T("ec.altrostile");
        TxtBtnEcGiraScritta.Text = T("ec.girascritta");
        LblEcQuanteFoto.Text = T("ec.quantefoto");
        TxtBtnEcAltroLogo.Text = T("ec.altrologo");
        TxtBtnEcFotoReset.Text = T("ec.foto.reset");
        TxtBtnEcFotoAggiungi.Text = T("ec.foto.aggiungi");
        TxtBtnEcIndietro.Text = T("ec.indietro");
        TxtEcTagPng.Text = T("ec.png.tag");
        // The pose warning text is shared by the normal view and the PNG view.
        TxtBrdEcAvvisoPose.Text = TxtBrdEcAvvisoPosePng.Text = T("ec.avvisopose");
        TxtEcVeloTit.Text = T("ec.velo.titolo");
        TxtEcVeloDesc.Text = T("ec.velo.desc");
        TxtBtnEcPngPulisci.Text = T("ec.png.pulisci");
        LblEcPngFoto.Text = T("ec.png.foto");
        TxtEcPngFotoDesc.Text = T("ec.png.foto.desc");
        TxtBtnEcPngAggiungi.Text = T("ec.foto.aggiungi");
        LblEcVuoto.Text = T("ec.vuoto");
        TxtBtnEcVuotoAuto.Text = T("ec.vuoto.auto");
        TxtBtnEcContagocce.Text = T("ec.contagocce");
        TxtEcPngInfo.Text = T("ec.png.info");
        TxtEcPngNuovaTit.Text = T("ec.png.nuova.titolo");
        TxtEcPngNuovaDesc.Text = T("ec.png.nuova.desc");
        TxtBtnEcPngNuova.Text = T("ec.png.nuova");
        // Cost text starts empty on every preparation.
        TxtEcCosto.Text = "";
        TxtBtnEcFormaSostituisci.Text = T("ec.forma.sostituisci");
        TxtEcFormaTuaHint.Text = T("ec.formatua.hint");
        LblEcStileImg.Text = T("ec.stileimg");
        TxtBtnEcStileCarica.Text = T("ec.stile.carica");
        TxtBtnEcStileTogli.Text = T("ec.stile.togli");
        TxtEcStileHint.Text = T("ec.stile.hint");
        PnlEcStileModo.Children.Clear();
        foreach (string modo in new[] { "ispira", "copia" })
            PnlEcStileModo.Children.Add(BottoneScelta(T("ec.stilemodo." + modo), modo, EcStileModo_Click, 0, 44, 15));
        EvidenziaScelta(PnlEcStileModo, _ecStileModo);
        // Shows or hides the style controls according to whether a style image is loaded.
        AggiornaStileImg();
        LblEcProposte.Text = T("ec.proposte");
        // Refreshes the proposal and own-frame buttons with their current counts.
        AggiornaBottoniProposte();
    }

    /// <summary>Il PNG della forma salvata nello spazio n.</summary>
    private string FileFormaTua(int n) => Path.Combine(CartellaFormeEc, $"forma_tua_{n}.png");

    /// <summary>La forma salvata nello spazio n: ritoccata da una forma pronta
    /// oppure ricavata dal suo PNG trasparente.</summary>
    private FormaCornice? FormaTua(int n)
    {
        // A retouched entry, keyed by the slot number as a string, takes precedence over the
        // slot's PNG.
        if (LeggiFormeRitoccate().TryGetValue(n.ToString(), out var r))
        {
            var origine = EditorCornice.Forme.FirstOrDefault(f => f.Id == r.Forma);
            // If the source built-in shape no longer exists or no windows were saved, this falls
            // through to the PNG.
            if (origine != null && r.Finestre.Length != 0)
            {
                var fc = EditorCornice.ConFinestre(origine,
                    r.Finestre.Select(a => new OpenCvSharp.Rect(a[0], a[1], a[2], a[3])).ToArray()) with { Id = $"tua_{n}" };
                return fc;
            }
        }
        string png = FileFormaTua(n);
        if (!File.Exists(png)) return null;
        try
        {
            using var mat = new Mat(png, ImreadModes.Unchanged);
            // Only four-channel images qualify; a three-channel PNG makes the slot count as empty.
            if (mat.Empty() || mat.Channels() < 4) return null;
            var finestre = TrovaDaCanaleAlpha(mat);
            // A PNG in which TrovaDaCanaleAlpha finds no windows is also treated as no shape.
            return finestre.Count != 0
                ? EditorCornice.DaPng($"tua_{n}", png, mat.Width, mat.Height, finestre)
                : null;
        }
        catch (Exception ex)
        {
            // A damaged file is logged as a warning and the slot shows as empty instead of failing
            // the gallery.
            AppLogger.Warn($"Forma tua {n} non valida: {ex.Message}");
            return null;
        }
    }

    /// <summary>La galleria delle forme: quelle pronte e i quattro spazi personali.</summary>
    private void CostruisciFormeEc()
    {
        PnlEcForme.Children.Clear();
        // Slot is 0 for built-in shapes and 1–4 for personal ones; later code uses it to decide on
        // the delete overlay and the empty-slot action.
        var voci = new List<(string Id, string Nome, FormaCornice? Forma, int Slot)>();
        foreach (var forma in EditorCornice.Forme)
            voci.Add((forma.Id, T("ec.forma." + forma.Id), forma, 0));
        for (int n = 1; n <= 4; n++)
            voci.Add(($"tua_{n}", string.Format(T("ec.formatua"), n), FormaTua(n), n));

        foreach (var (id, nome, f, slot) in voci)
        {
            var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            if (f != null)
            {
                using var prova = EditorCornice.CorniceDiProva(f, true);
                using var anteprima = EditorCornice.Anteprima(prova, f.Finestre, null);
                using var mini = new Mat();
                // Scales the longer side to 128 px. For example, a 1200x1800 shape gives k ≈
                // 0.0711 and a thumbnail of about 85x128.
                double k = 128.0 / Math.Max(f.W, f.H);
                Cv2.Resize(anteprima, mini, default, k, k, InterpolationFlags.Area);
                var bmp = mini.ToBitmapSource();
                bmp.Freeze();
                var img = new Image { Source = bmp, Stretch = Stretch.Uniform, Height = bmp.PixelHeight, Width = bmp.PixelWidth };
                int nSlot = slot;
                UIElement contenuto;
                // Only personal slots get the delete overlay; built-in shapes show just the image.
                if (slot <= 0)
                    contenuto = img;
                else
                {
                    var g = new Grid();
                    g.Children.Add(img);
                    g.Children.Add(BottoniSovrapposizione(new (string, string, Action)[]
                    {
                        (GlifoCestino, "Elimina", () => EliminaForma(nSlot))
                    }));
                    contenuto = g;
                }
                sp.Children.Add(new Border { Height = 132, Child = contenuto });
            }
            else
            {
                sp.Children.Add(new TextBlock
                {
                    Text = "+", FontSize = 56, FontWeight = FontWeights.Light, Height = 132,
                    HorizontalAlignment = HorizontalAlignment.Center, Opacity = 0.7
                });
            }
            sp.Children.Add(new TextBlock
            {
                Text = nome, FontSize = 15, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 8, 0, 0)
            });
            // Clicking a filled entry selects it, while clicking an empty slot starts replacing
            // that slot.
            var b = BottoneScelta("", id, (_, _) =>
            {
                if (f != null) ScegliFormaEc(id);
                else SostituisciFormaTua(slot);
            }, 160, 190, GalSpazio);
            b.Width = 160;
            b.Padding = new Thickness(6);
            b.Margin = new Thickness(0, 0, SECONDI_MINIMI_PER_ANNULLA, SECONDI_MINIMI_PER_ANNULLA);
            b.Content = sp;
            AutomationProperties.SetName(b, nome);
            PnlEcForme.Children.Add(b);
        }
        // Highlights the current shape after the rebuild and shows the matching personal or
        // built-in panel.
        EvidenziaScelta(PnlEcForme, _ecForma.Id);
        AggiornaFormaTua();
    }

    private FormaCornice? FormaDaId(string id)
    {
        // "tua_3" resolves to personal slot 3. An id whose suffix is not a number falls through to
        // the built-in search and normally yields null.
        if (id.StartsWith("tua_") && int.TryParse(id.Substring(4), out int n))
            return FormaTua(n);
        return EditorCornice.Forme.FirstOrDefault(f => f.Id == id);
    }

    /// <summary>
    /// The file is re-read on every call. A missing file, JSON that deserializes to null, or any
    /// error gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, FormaRitoccata> LeggiFormeRitoccate()
    {
        try
        {
            if (!File.Exists(FormeRitoccateFile)) return new Dictionary<string, FormaRitoccata>();
            return JsonSerializer.Deserialize<Dictionary<string, FormaRitoccata>>(File.ReadAllText(FormeRitoccateFile))
                   ?? new Dictionary<string, FormaRitoccata>();
        }
        catch (Exception ex)
        {
            AppLogger.Silent("forme ritoccate", ex);
            return new Dictionary<string, FormaRitoccata>();
        }
    }

    /// <summary>
    /// Reads the whole dictionary, then adds, replaces or (for null) removes one slot's entry, and
    /// rewrites the file; a write error is only logged.
    /// </summary>
    private static void SalvaFormaRitoccata(int n, FormaRitoccata? r)
    {
        var tutte = LeggiFormeRitoccate();
        if (r == null) tutte.Remove(n.ToString());
        else tutte[n.ToString()] = r;
        try { File.WriteAllText(FormeRitoccateFile, JsonSerializer.Serialize(tutte)); }
        catch (Exception ex) { AppLogger.Silent("forme ritoccate", ex); }
    }

    /// <summary>
    /// A slot is free only when it has neither a PNG nor a retouched entry.
    /// </summary>
    private bool SlotTuoLibero(int n) =>
        !File.Exists(FileFormaTua(n)) && !LeggiFormeRitoccate().ContainsKey(n.ToString());

    /// <summary>
    /// The retouched entry's Quando is read as UTC ticks; without an entry, the PNG's last write
    /// time in UTC is used.
    /// </summary>
    private DateTime DataFormaTua(int n)
    {
        if (!LeggiFormeRitoccate().TryGetValue(n.ToString(), out var r))
            return File.GetLastWriteTimeUtc(FileFormaTua(n));
        return new DateTime(r.Quando, DateTimeKind.Utc);
    }

    private void AggiornaFormaTua()
    {
        // Shapes that come from a PNG show the personal-shape panel; all others show the built-in
        // panel.
        PnlEcFormaTua.Visibility = _ecForma.Png != null ? Visibility.Visible : Visibility.Collapsed;
        PnlEcFormaPronta.Visibility = _ecForma.Png != null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ScegliFormaEc(string id)
    {
        var f = FormaDaId(id);
        if (f == null) return;
        // The work is reset only when the id or the PNG actually changes: raw frame, seen styles,
        // proposal and logo position. Reselecting the same shape keeps them and only refreshes the
        // view.
        if (f.Id != _ecForma.Id || f.Png != _ecForma.Png)
        {
            _ecForma = f;
            _ecGrezza?.Dispose(); _ecGrezza = null;
            _ecStiliVisti.Clear();
            _ecPropostaId = "";
            _ecLogoPos = default;
        }
        EvidenziaScelta(PnlEcForme, id);
        AggiornaFormaTua();
        AggiornaBottoniProposte();
        AggiornaAnteprimaEc();
    }

    private void BtnEcFormaSostituisci_Click(object sender, RoutedEventArgs e)
    {
        // Only personal shapes can be replaced; the slot number is taken from the "tua_n" id.
        if (_ecForma.Id.StartsWith("tua_") && int.TryParse(_ecForma.Id.Substring(4), out int n))
            SostituisciFormaTua(n);
    }

    private void BtnEcStileCarica_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = T("ec.stile.scegli"),
            Filter = "Immagini|*.jpg;*.jpeg;*.png;*.bmp;*.webp"
        };
        // Cancelling the dialog leaves the current style untouched.
        if (dlg.ShowDialog() != true) return;
        try
        {
            using var img = Cv2.ImRead(dlg.FileName, ImreadModes.Color);
            // An unreadable image shows the error overlay and returns before the style controls
            // are refreshed.
            if (img.Empty())
            {
                MostraOverlayErrore(T("ec.stile.errore"), null);
                return;
            }
            // The style is kept as a Base64 JPEG; the raw Mat is disposed when the try block ends.
            _ecStileB64 = EditorCornice.Base64Jpeg(img, 1024, 88);
            using var mini = new Mat();
            // Scales the longer side to 160 px. For example, 4000x3000 gives k = 0.04 and a
            // 160x120 preview.
            double k = 160.0 / Math.Max(img.Width, img.Height);
            Cv2.Resize(img, mini, default, k, k, InterpolationFlags.Area);
            var bmp = mini.ToBitmapSource();
            bmp.Freeze();
            ImgEcStile.Source = bmp;
            AppLogger.Info($"Immagine di stile caricata: {Path.GetFileName(dlg.FileName)} {img.Width}x{img.Height}");
        }
        catch (Exception ex)
        {
            AppLogger.Error("caricamento immagine di stile", ex);
            MostraOverlayErrore(T("ec.stile.errore"), null);
        }
        // Reached after a successful load or a caught error, so the controls always match whether
        // _ecStileB64 is set.
        AggiornaStileImg();
    }

    private void BtnEcStileTogli_Click(object sender, RoutedEventArgs e)
    {
        _ecStileB64 = null;
        ImgEcStile.Source = null;
        AggiornaStileImg();
    }

    private void AggiornaStileImg()
    {
        bool presente = _ecStileB64 != null;
        // The remove button and the mode choice only make sense while a style image is loaded.
        BtnEcStileTogli.Visibility = PnlEcStileModo.Visibility = presente ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AggiornaBottoniProposte()
    {
        // Counts are taken fresh on each call; a button whose count is zero is hidden.
        int proposte = PropostaCornice.Elenco("cornici").Count;
        int mie = EcSfondi().Count;
        BtnEcTueProposte.Visibility = proposte > 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtBtnEcTueProposte.Text = string.Format(T("ec.tueproposte"), proposte);
        BtnEcMieCornici.Visibility = mie > 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtBtnEcMieCornici.Text = string.Format(T("ec.miecornici"), mie);
    }

    private void BtnEcTueProposte_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a generation is running. Otherwise it switches to the proposals list,
        // restarts from its first page and jumps to step 3.
        if (_ecLavoro) return;
        _ecMie = false;
        _ecPagina = 0;
        EcVaiPasso(3, true);
        // With no raw frame yet, the status shows the waiting text.
        if (_ecGrezza == null)
            TxtEcStato.Text = T("ec.stato.attesa");
    }

    private void BtnEcMieCornici_Click(object sender, RoutedEventArgs e)
    {
        if (_ecLavoro) return;
        // Same as the proposals button, but shows the user's own frames.
        _ecMie = true;
        _ecPagina = 0;
        EcVaiPasso(3, true);
    }

    private void CostruisciTemiEc()
    {
        PnlEcTemi.Children.Clear();
        // Each occasion has four themes; the translated text is both the button label and its
        // value, so the selection depends on the current language.
        for (int i = 1; i <= 4; i++)
        {
            string tema = T($"ec.tema.{_ecOccasione}.{i}");
            PnlEcTemi.Children.Add(BottoneScelta(tema, tema, EcTema_Click, 0, 40, EffettiTapTolleranza));
        }
    }
}
