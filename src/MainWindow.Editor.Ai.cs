using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using OpenCvSharp;
using Photobooth.Services;
using bgt = apa.bgt;

namespace Photobooth;

public partial class MainWindow
{
    // ===== Editor cornice: le richieste all'AI =====

    /// <summary>Il testo di stato con l'attesa in corso.</summary>
    private void StatoAttesaEc(string testo)
    {
        TxtEcStato.Text = testo;
        PnlEcAttesa.Visibility = Visibility.Visible;
    }

    /// <summary>Chiede all'AI uno stile per la cornice dalle scelte fatte, partendo da quello
    /// scritto (o, con <paramref name="altro"/>, uno diverso dai già visti). Vero se lo
    /// stile è arrivato ed è nel campo.</summary>
    private async Task<bool> EcPianifica(bool altro)
    {
        string nome = TxtEcNome.Text.Trim();
        if (_ecLavoro || nome == Vuota || !_internet.IsOnline) return false;
        _ecLavoro = true;
        EcAggVisibilita();
        StatoAttesaEc(Txt(EcStatoStile));
        _ecCts?.Dispose();
        _ecCts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        try
        {
            var dati = new Dictionary<string, object?>
            {
                ["occasione"] = _ecOccasione,
                ["tema"] = TxtEcTema.Text.Trim(),
                ["nome"] = nome,
                ["sotto"] = TxtEcSotto.Text.Trim(),
                ["idea"] = altro ? Vuota : TxtEcStile.Text.Trim(),
                ["visti"] = _ecStiliVisti.ToList(),
                ["forma"] = _ecForma.ChiaveWorker,
                ["lingua"] = _lingua
            };
            string? stile = await AIProcessor.Instance.StileCornice(dati, _ecCts.Token);
            if (string.IsNullOrWhiteSpace(stile))
            {
                TxtEcStato.Text = Txt(EcErrGenerazione);
                return false;
            }
            TxtEcStile.Text = stile.Trim();
            _ecStileChiave = StileCorrentePulito();
            TxtEcStato.Text = Vuota;
            return true;
        }
        catch (OperationCanceledException) { return false; }
        finally
        {
            _ecLavoro = false;
            PnlEcAttesa.Visibility = Visibility.Collapsed;
            EcAggVisibilita();
        }
    }

    /// <summary>Il corpo comune delle richieste di una cornice (editor e certificato): forma,
    /// scritte, lingua e se la scritta arriva già disegnata sulla tela.</summary>
    private Dictionary<string, object> CorpoFormaEc(FormaCornice forma, string nome, string sotto, bool scrittaFatta)
        => new()
        {
            [bgt.HJ()] = forma.ChiaveWorker,
            [bgt.Fp()] = nome,
            [bgt.Hk()] = sotto,
            [bgt.HL()] = forma.Rapporto,
            [bgt.Hl()] = new Dictionary<string, object> { [bgt.HM()] = forma.GenW, [bgt.Hm()] = forma.GenH },
            [bgt.HO()] = _lingua,
            [bgt.Ho()] = scrittaFatta
        };

    /// <summary>Il corpo della richiesta dell'editor: quello comune con occasione, tema,
    /// carattere della scritta e decorazioni sopra le foto.</summary>
    private Dictionary<string, object> CorpoRichiestaEc(FormaCornice forma, string nome, string sotto, bool sopra)
    {
        var corpo = CorpoFormaEc(forma, nome, sotto, forma.Verticale || CaricaSensoScritta(forma) != 0);
        corpo["occasione"] = _ecOccasione;
        corpo["tema"] = TxtEcTema.Text.Trim();
        corpo["scritta"] = _ecScritta;
        corpo["sopra"] = sopra;
        return corpo;
    }

    /// <summary>Genera la cornice e ne fa leggere le scritte all'AI. Il secondo elemento è il
    /// difetto trovato nelle scritte (null se si leggono o se il controllo non risponde), il
    /// terzo il costo. Su una forma verticale la cornice si gira per leggerla, nel verso
    /// dato da <paramref name="altoBasso"/>.</summary>
    private async Task<(Mat, string?, string)?> GeneraCorniceControllata(FormaCornice forma, Dictionary<string, object> corpo,
        string nome, string sotto, bool altoBasso, Action<string> stato, CancellationToken ct)
    {
        if (await GeneraCornice(corpo, forma, ct) is not { } esito) return null;
        stato(Txt(EcStatoControllo));
        string? difetto = null;
        try
        {
            using var lettura = new Mat();
            if (forma.Verticale)
                Cv2.Rotate(esito.Item1, lettura, altoBasso ? RotateFlags.Rotate90Counterclockwise : RotateFlags.Rotate90Clockwise);
            else
                esito.Item1.CopyTo(lettura);
            var controllo = await AIProcessor.Instance.ControllaScrittaCornice(EditorCornice.Base64Jpeg(lettura, 1024, 88), nome, sotto, ct);
            if (controllo is { ok: false } c) difetto = c.difetto != Vuota ? c.difetto : Txt(EcScrittaDaControllare);
        }
        catch
        {
            esito.Item1.Dispose();
            throw;
        }
        return (esito.Item1, difetto, esito.Item3);
    }

    /// <summary>Una richiesta finita senza cornice: niente se l'editor è stato chiuso, la
    /// richiesta dei crediti se mancano, altrimenti l'errore del worker.</summary>
    private void MostraErroreGenerazioneEc()
    {
        if (PageEditorCornice.Visibility != Visibility.Visible && PageCertificato.Visibility != Visibility.Visible) return;
        if (AIProcessor.UltimoErrorCode == bgt.HI()) { MostraCreditiEsauriti(); return; }
        MostraOverlayErrore(AIProcessor.UltimoErrorMessage ?? Txt(EcErrGenerazione), null);
    }
}
