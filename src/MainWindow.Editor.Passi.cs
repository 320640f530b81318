using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using OpenCvSharp;
using Photobooth.Services;

namespace Photobooth;

public partial class MainWindow
{
    // ===== Editor cornice: entrata, passi e scelte =====

    /// <summary>Il tasto del setup che apre l'editor.</summary>
    private void BtnEcApri_Click(object sender, RoutedEventArgs e) => EntraEditorCornice();

    /// <summary>Ritocca la cornice PNG in uso: buchi, velo, colore del vuoto e logo.</summary>
    private void BtnEcRitoccaPng_Click(object sender, RoutedEventArgs e)
    {
        if (_ecLavoro) return;
        if (CorniceSelezionabile() is not string png || !CaricaPngCornice(png))
        {
            MostraOverlayErrore(Txt(EcErrPng), null);
            return;
        }
        AggiornaSchermate();
        EcVaiPasso(3, true);
    }

    /// <summary>Allinea le schermate dell'editor al lavoro: a editor chiuso il PNG in ritocco si
    /// scarica; i pannelli del PNG e le scelte delle decorazioni si preparano.</summary>
    private void AggiornaSchermate()
    {
        if (PageEditorCornice.Visibility != Visibility.Visible)
        {
            ScaricaPng();
            // The next opening always recomposes the preview.
            _ecAnteprimaPasso = 0;
        }
        // The tags the handlers compare with.
        BtnEcLogoPiu.Tag = Testi.TagIngrandisci();
        BtnEcVuotoAuto.Tag = Testi.TagVuotoAuto();
        BtnEcContagocce.Tag = Testi.TagVuotoMio();
        TxtBtnEcRitoccaPng.Text = Txt("ec.png.ritocca");
        AggiornaPannelliPng();
        PopolaSceltaDecor();
    }

    /// <summary>L'ultima foto scattata: quella della sessione o la più recente della cartella.</summary>
    private string? UltimaFoto()
    {
        if (!string.IsNullOrEmpty(_session.PathOriginale) && File.Exists(_session.PathOriginale)) return _session.PathOriginale;
        try
        {
            if (Directory.Exists(_session.CartellaOut))
                return new DirectoryInfo(_session.CartellaOut).EnumerateFiles("*.jpg", SearchOption.AllDirectories)
                    .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()?.FullName;
        }
        catch (Exception ex) { AppLogger.Silent("ultima foto", ex); }
        return null;
    }

    /// <summary>L'ultima foto letta a colori, null se non c'è o non si legge.</summary>
    private Mat? FotoUltimaEc()
    {
        if (UltimaFoto() is not string fp) return null;
        var foto = Cv2.ImRead(fp, ImreadModes.Color);
        if (!foto.Empty()) return foto;
        foto.Dispose();
        return null;
    }

    /// <summary>L'immagine dell'ultima proposta fatta per la forma in lavoro.</summary>
    private string? UltimaCorniceEc()
    {
        try { return PropostaCornice.Elenco(TagCornice).FirstOrDefault(p => p.Forma == _ecForma.Id)?.Immagine; }
        catch (Exception ex) { AppLogger.Silent("ultima proposta", ex); return null; }
    }

    /// <summary>Riapre la proposta di quell'immagine; vero se ora è quella in lavoro.</summary>
    private bool CorniceEcPronta(string immagine)
    {
        var p = PropostaCornice.Elenco(TagCornice).FirstOrDefault(x => x.Immagine == immagine);
        if (p == null) return false;
        EcAiSingola(p);
        return _ecGrezza != null && _ecPropostaId == p.Id;
    }

    /// <summary>Le proposte date col programma: si copiano fra le proposte quelle che mancano.</summary>
    private static Task InstallaCorniciSuggerite() => Task.Run(() =>
    {
        string origine = Path.Combine(AppDir, "cornici_suggerite");
        if (!Directory.Exists(origine)) return;
        foreach (string file in Directory.EnumerateFiles(origine))
        {
            string arrivo = Path.Combine(PropostaCornice.Cartella, Path.GetFileName(file));
            if (!File.Exists(arrivo)) File.Copy(file, arrivo);
        }
    });

    private void DopoCorniciSuggerite(Task installazione)
    {
        if (installazione.Exception is { } ex) AppLogger.Silent("cornici suggerite", ex);
        Dispatcher.InvokeAsync(AggiornaBottoniProposte);
    }

    /// <summary>Ferma l'attesa di una proposta.</summary>
    private void FermaSogni() => PnlEcAttesa.Visibility = Visibility.Collapsed;

    /// <summary>Mette nello spazio n un PNG trasparente scelto dal disco.</summary>
    private void SostituisciFormaTua(int n)
    {
        if (_ecLavoro) return;
        var dlg = new OpenFileDialog { Title = Txt(EcFormaTuaScegli), Filter = FiltroPngFile };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Only a PNG with transparent windows can become a shape.
            using (var mat = new Mat(dlg.FileName, ImreadModes.Unchanged))
                if (mat.Empty() || mat.Channels() < 4 || TrovaDaCanaleAlpha(mat).Count == 0)
                {
                    MostraOverlayErrore(Txt(EcErrPng), null);
                    return;
                }
            File.Copy(dlg.FileName, FileFormaTua(n), true);
            SalvaFormaRitoccata(n, null);
            AppLogger.Info($"Forma tua {n} da {Path.GetFileName(dlg.FileName)}");
        }
        catch (Exception ex)
        {
            AppLogger.Error("forma tua", ex);
            MostraOverlayErrore(Txt(EcErrPng), null);
            return;
        }
        CostruisciFormeEc();
        ScegliFormaEc($"tua_{n}");
    }

    private void AggiornaQuanteFotoEc()
    {
        // The count only rearranges a ready-made shape; a PNG shape keeps its own windows.
        PnlEcQuanteFoto.IsEnabled = _ecForma.Png == null;
        EvidenziaScelta(PnlEcQuanteFoto, _ecForma.Finestre.Length.ToString());
    }

    private void ScegliQuanteFotoEc(int quante)
    {
        Risistema(quante);
        AggiornaQuanteFotoEc();
    }

    private static string TagDi(object sender) => (string)((Button)sender).Tag;

    private void EcOccasione_Click(object sender, RoutedEventArgs e)
    {
        _ecOccasione = TagDi(sender);
        EcAggOccasioni();
    }

    private void EcTema_Click(object sender, RoutedEventArgs e)
    {
        TxtEcTema.Text = TagDi(sender);
        EvidenziaScelta(PnlEcTemi, TxtEcTema.Text);
    }

    private void EcScritta_Click(object sender, RoutedEventArgs e)
    {
        _ecScritta = TagDi(sender);
        EvidenziaScelta(PnlEcScritta, _ecScritta);
    }

    private void EcRighe_Click(object sender, RoutedEventArgs e)
    {
        _ecUnaRiga = TagDi(sender) == "una";
        EvidenziaScelta(PnlEcRighe, TagDi(sender));
    }

    private void EcStileModo_Click(object sender, RoutedEventArgs e)
    {
        _ecStileModo = TagDi(sender);
        EvidenziaScelta(PnlEcStileModo, _ecStileModo);
    }

    private void EcLogoSi_Click(object sender, RoutedEventArgs e)
    {
        SetEcLogo(true);
        EvidenziaScelta(PnlEcLogo, _ecLogoOn ? "si" : "no");
    }

    private void EcLogoNo_Click(object sender, RoutedEventArgs e)
    {
        SetEcLogo(false);
        EvidenziaScelta(PnlEcLogo, "no");
    }

    private void SceltaDecor_Click(object sender, RoutedEventArgs e)
    {
        _ecSopra = TagDi(sender) == Testi.ValoreSi();
        EvidenziaScelta(PnlEcDecor, TagDi(sender));
        AggiornaBadgeDecor();
    }

    private void BtnEcGiraScritta_Click(object sender, RoutedEventArgs e)
    {
        if (_ecLavoro) return;
        _ecAltoBasso = !_ecAltoBasso;
        TxtEcStato.Text = Txt(_ecAltoBasso ? "ec.scritta.altobasso" : "ec.scritta.bassoalto");
    }

    private void BtnEcRifai_Click(object sender, RoutedEventArgs e) => _ = RigeneraProposta();

    private void BtnEcAltreCosi_Click(object sender, RoutedEventArgs e) => _ = RigeneraProposta(true);

    private void BtnEcAltroStile_Click(object sender, RoutedEventArgs e) => _ = EcPianifica(true);

    /// <summary>La galleria del passo 3 torna alle proposte.</summary>
    private void EcMostraGalleriaIstantanea(object sender, RoutedEventArgs e)
    {
        if (_ecLavoro) return;
        _ecMie = false;
        _ecPagina = 0;
        EcMostraGalleria(false);
    }

    /// <summary>La galleria del passo 3 mostra le cornici salvate.</summary>
    private void EcMostraMieCornici(object sender, RoutedEventArgs e)
    {
        if (_ecLavoro) return;
        _ecMie = true;
        _ecPagina = 0;
        EcMostraGalleria(false);
    }

    /// <summary>Un passo cliccato nella barra: indietro sempre, avanti solo al successivo e con
    /// gli stessi controlli del tasto Avanti.</summary>
    private void EcClickPasso(int passo)
    {
        if (_ecLavoro || InPngEc) return;
        if (passo < _ecPasso) EcVaiPasso(passo);
        else if (passo == _ecPasso + 1) EcAvanti(this, new RoutedEventArgs());
    }

    /// <summary>Ogni fila di scelte evidenzia quella attiva.</summary>
    private void AggStileCorsie()
    {
        EvidenziaScelta(PnlEcForme, _ecForma.Id);
        EvidenziaScelta(PnlEcScritta, _ecScritta);
        EvidenziaScelta(PnlEcRighe, _ecUnaRiga ? "una" : "due");
        EvidenziaScelta(PnlEcLogo, _ecLogoOn ? "si" : "no");
        EvidenziaScelta(PnlEcStileModo, _ecStileModo);
        AggiornaQuanteFotoEc();
    }

    /// <summary>L'occasione scelta e i suoi temi.</summary>
    private void EcAggOccasioni()
    {
        EvidenziaScelta(PnlEcOccasioni, _ecOccasione);
        CostruisciTemiEc();
        EvidenziaScelta(PnlEcTemi, TxtEcTema.Text.Trim());
    }

    /// <summary>Le schede accanto all'anteprima; l'anteprima si ricompone quando cambiano la
    /// cornice, la forma o il passo.</summary>
    private void EcAggSchede()
    {
        if (!InPngEc) PopolaSceltaDecor();
        BtnEcRitoccaPng.Visibility = _ecPasso == 1 && !InPngEc && CorniceSelezionabile() != null ? Visibility.Visible : Visibility.Collapsed;
        if (!ReferenceEquals(_ecAnteprimaDi, (object?)_ecGrezza ?? _ecPng) || !ReferenceEquals(_ecAnteprimaForma, _ecForma) || _ecAnteprimaPasso != _ecPasso)
            AggiornaAnteprimaEc();
    }

    /// <summary>Il riepilogo del passo 3: occasione, tema, scritte, stile e decorazioni.</summary>
    private void EcAggRiepilogo()
    {
        var (prima, seconda) = ComponiTestoEc();
        TxtEcRiepilogo.Text = string.Join("\n", new[]
        {
            Txt("ec.occasione." + _ecOccasione),
            TxtEcTema.Text.Trim(),
            (prima + Sp + seconda).Trim(),
            TxtEcStile.Text.Trim(),
            Txt(_ecSopra ? "ec.decor.si" : "ec.decor.no"),
        }.Where(t => t != Vuota));
    }

    /// <summary>Nel ritocco del PNG il tasto Avanti salva, c'è sempre il salvataggio sul PC e
    /// restano i soli pannelli del PNG.</summary>
    private void EcAggPulsantiSalva()
    {
        if (!InPngEc) return;
        TxtBtnEcAvanti.Text = Txt(EcSalvaTxt);
        BtnEcAvanti.IsEnabled = !_ecLavoro;
        BtnEcSalvaPcCornice.Visibility = Visibility.Visible;
        AggiornaPannelliPng();
    }

    /// <summary>Il costo della prossima proposta, mostrato finché non c'è quello dell'ultima.</summary>
    private void AggiornaPagamentoAttuale()
    {
        TxtEcCostoInfo.Text = EcCostoInfo();
        TxtEcCostoInfo.Visibility = TxtEcCosto.Text == Vuota && !InPngEc ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Lo stile scritto, senza spazi doppi né maiuscole: per vedere se è cambiato.</summary>
    private string StileCorrentePulito()
        => string.Join(Sp, TxtEcStile.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

    /// <summary>La cornice com'è adesso, con il logo: quella che si salva sul PC.</summary>
    private Mat EcCorniceAttualeGrezza()
    {
        Mat cornice = CorniceServerAttuale();
        if (_ecLogoOn && _ecLogo != null)
            EditorCornice.AppoggiaLogo(cornice, _ecLogo, EcLogoRegola(), _ecLogoAngolo);
        return cornice;
    }

    /// <summary>Salva la cornice, la mette in uso e chiude l'editor.</summary>
    private void EcSalvaECompara()
    {
        if (_ecLavoro || _ecGrezza == null && !InPngEc) return;
        if (SalvaCornice()) BtnEcCambia_Click(this, new RoutedEventArgs());
    }

    /// <summary>Dopo una cornice nuova: i conteggi delle proposte e delle cornici salvate.</summary>
    private void AggiornaCornici()
    {
        AggiornaBottoniProposte();
        if (PageEditorCornice.Visibility == Visibility.Visible && _ecPasso == 3 && !InPngEc) EcMostraGalleria(false);
    }

    /// <summary>L'editor come appena aperto, sulla forma in lavoro.</summary>
    private void RipristinaEditor()
    {
        _ecPropostaId = _ecPropNome = _ecPropSotto = Vuota;
        _ecPropSopra = false;
        _ecStiliVisti.Clear();
        _ecLogoPos = default;
        PreparaEditorCornice();
        AggiornaSchermate();
        AggiornaAnteprimaEc();
    }

    /// <summary>La grafica AI scelta diventa quella del certificato, e l'anteprima si ridisegna.</summary>
    private void AgCertVcore() => ApplicaGraficaAi();

    // ===== Chiusura con le scritte cambiate =====

    /// <summary>Le scritte non sono più quelle della cornice in lavoro.</summary>
    private bool EcModificato()
        => TxtEcNome.Text.Trim() != _ecPropNome || TxtEcSotto.Text.Trim() != _ecPropSotto;

    /// <summary>Le due righe della scritta: su una riga il sottotitolo segue il nome.</summary>
    private (string, string) ComponiTestoEc()
    {
        string nome = TxtEcNome.Text.Trim(), sotto = TxtEcSotto.Text.Trim();
        return _ecUnaRiga && sotto != Vuota ? (nome + Sp + sotto, Vuota) : (nome, _ecUnaRiga ? Vuota : sotto);
    }

    /// <summary>Tiene le scritte per la prossima volta.</summary>
    private void SalvaBozzaEc(EcBozza bozza)
    {
        try
        {
            AppPaths.ScriviAtomico(BozzaEcFile, JsonSerializer.Serialize(bozza));
            AppLogger.Info("Editor cornice: bozza delle scritte salvata");
        }
        catch (Exception ex) { AppLogger.Silent("bozza dell'editor cornice", ex); }
    }

    /// <summary>Rifà la cornice in lavoro con le scritte nuove, nello stesso stile.</summary>
    private async Task ApplicaTestoEcAsync(string testo)
    {
        if (testo == Vuota) return;
        AppLogger.Info("Editor cornice: scritte nuove sulla cornice: " + testo);
        await RigeneraProposta(true);
    }
}
