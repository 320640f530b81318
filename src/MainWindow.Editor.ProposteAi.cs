/*
 * Turns AI-generated frames and user-edited window rectangles into saved proposals and shapes.
 * ProvocaProposteForma stores edited rectangles either back into an existing retouched shape or
 * into one of four user slots, then drops the cached raw generation so the preview is rebuilt from
 * the shape. EsiStile (certificate) and RigeneraProposta (frame editor) both check credits,
 * connectivity and text, and set _ecLavoro while busy. They build a request body, await
 * GeneraCorniceControllata under a 180-second token, save a PropostaCornice and keep the resulting
 * Mat. Each checks _ecLavoro on entry, so a second request is refused while one runs, and its
 * finally block clears the flag and hides the waiting panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using OpenCvSharp;
using Photobooth.Models;
using Photobooth.Services;
using Rect = OpenCvSharp.Rect;
using Window = System.Windows.Window;
using bgt = apa.bgt;

namespace Photobooth
{
    public partial class MainWindow : Window
    {
        private async void ProvocaProposteForma(Rect[] finestre)
        {
            // Each window becomes an [X, Y, Width, Height] array, which is the form both save
            // paths store.
            var rettangoli = finestre.Select(fin => new int[] { fin.X, fin.Y, fin.Width, fin.Height }).ToArray();
            string baseId = _ecForma.Id;
            // The shape is updated in place when all three hold: the current id starts with
            // bgt.Gp(), the text from index 4 parses as an integer, and that integer keys an entry
            // in LeggiFormeRitoccate(). The update writes the new rectangles and a fresh UTC tick
            // timestamp. If the first test passes but a later one fails, the next branch is tried.
            if (baseId.StartsWith(bgt.Gp()) && int.TryParse(baseId.Substring(4), out int panId) && LeggiFormeRitoccate().TryGetValue(panId.ToString(), out var pan))
            {
                pan.Finestre = rettangoli;
                pan.Quando = DateTime.UtcNow.Ticks;
                SalvaFormaRitoccata(panId, pan);
            }
            else if (EditorCornice.Forme.Any(fo => fo.Id == baseId))
            {
                // The first free slot of 1 to 4 is used; 0 from FirstOrDefault means none was
                // free.
                var slot = Enumerable.Range(1, 4).FirstOrDefault(i => SlotTuoLibero(i));
                if (slot == 0)
                {
                    // With all four slots taken, the oldest slot is the one offered for overwrite,
                    // and the user must confirm first.
                    slot = Enumerable.Range(1, 4).OrderBy(i => DataFormaTua(i)).First();
                    // The prompt text is formatted with the chosen slot number, so the user sees
                    // which slot will be replaced.
                    if (!await ChiediConfermaAsync(Traduci(bgt.aIw()), string.Format(Traduci(bgt.aIX()), slot), Traduci(bgt.aIx()), Traduci(bgt.aq())))
                    {
                        // On refusal the editor goes back to the base shape, or to the first shape
                        // when FormaDaId finds none, and nothing is saved.
                        _ecForma = FormaDaId(baseId) ?? EditorCornice.Forme[0];
                        CostruisciFormeEc(); AggiornaAnteprimaEc();
                        return;
                    }
                    // After confirmation, any existing file for the slot is passed to
                    // EventStore.FileNelCestino with CartellaFormeEc before the new shape is
                    // written over it.
                    if (File.Exists(FileFormaTua(slot))) EventStore.FileNelCestino(new[] { FileFormaTua(slot) }, out _, CartellaFormeEc);
                }
                // The new entry records the base shape id in Forma, so the slot keeps a link to
                // the shape it came from.
                SalvaFormaRitoccata(slot, new FormaRitoccata { Forma = baseId, Finestre = rettangoli, Quando = DateTime.UtcNow.Ticks });
                AppLogger.Info(bgt.aIY() + baseId + bgt.aIy() + slot);
                // The editor switches to the newly saved slot shape, and keeps the current shape
                // if FormaTua returns null.
                _ecForma = FormaTua(slot) ?? _ecForma;
                MostraAvviso(string.Format(Traduci(bgt.aIZ()), slot), 4);
            }
            // This also runs when neither branch matched. A cached raw generation was made for the
            // old windows, so it is disposed and the proposal id cleared, and the preview redraws
            // from the shape alone.
            if (_ecGrezza != null) { _ecGrezza.Dispose(); _ecGrezza = null; _ecPropostaId = bgt.J(); }
            _ecLogoPos = default;
            CostruisciFormeEc(); AggiornaAnteprimaEc();
        }

        private async Task EsiStile()
        {
            // Returns without any message when a request is already running or no certificate
            // wizard is active.
            if (_ecLavoro || _certWiz == null) return;
            if (CreditiInsufficientiEc) { MostraCreditiEsauriti(); return; }
            if (!_internet.IsOnline) { MostraOverlayErrore(Traduci(bgt.aFe())); return; }
            string nome = TxtCertNomeAi.Text.Trim(), sotto = TxtCertSottoAi.Text.Trim();
            if (nome == bgt.J()) { MostraOverlayErrore(Traduci(bgt.aIz())); return; }
            // The latest photo is disposed when the method exits; it is only read while the
            // request body is built.
            using var grezza = FotoUltimaEc();
            if (grezza == null) { MostraOverlayErrore(Traduci(bgt.fm())); return; }
            string nNome, nSotto;
            // In one-line mode a non-empty subtitle is appended to the name with the bgt.ao()
            // separator and the subtitle becomes empty. In two-line mode both pass through
            // unchanged, and in one-line mode with an empty subtitle the result is the same as
            // joining.
            if (_certUnaRiga && sotto != bgt.J()) { nNome = nome + bgt.ao() + sotto; nSotto = bgt.J(); }
            else { nNome = nome; nSotto = _certUnaRiga ? bgt.J() : sotto; }
            var forma = EditorCornice.Certificato;
            ChiudiTastiera();
            _ecLavoro = true; MostraAttesaCertificato(Traduci(bgt.aiA())); AggiornaTastiCertificato();
            // The previous token source is disposed before being replaced. The new one cancels
            // itself after 180 seconds, and the resulting OperationCanceledException is caught
            // below without showing an error.
            _ecCts?.Dispose(); _ecCts = new CancellationTokenSource(TimeSpan.FromSeconds(180));
            Mat? res = null;
            try
            {
                var corpo = CorpoFormaEc(forma, nNome, nSotto, false);
                using (var telaStile = EditorCornice.Tela(forma))
                    corpo[bgt.acR()] = EditorCornice.Base64Jpeg(telaStile, 0, 92);
                corpo[bgt.aDz()] = new List<string> { EditorCornice.Base64Jpeg(grezza, 1200, ChiusuraCameraDifferitaSec) };
                var rr = await GeneraCorniceControllata(forma, corpo, nNome, nSotto, false, MostraAttesaCertificato, _ecCts.Token);
                // A null result is handled by MostraErroreGenerazioneEc and the method returns
                // without storing anything.
                if (!rr.HasValue) { MostraErroreGenerazioneEc(); return; }
                res = rr.Value.Item1;
                // Window positions are measured on the generated image rather than copied from the
                // shape; the shape's own windows are saved alongside as Previste for comparison.
                var finestre = EditorCornice.FinestreDellAi(res, forma);
                var prop = new PropostaCornice
                {
                    Id = DateTime.Now.ToString(bgt.agm()), Tipo = bgt.ff(), Forma = forma.Id, Chiave = forma.ChiaveWorker,
                    W = forma.W, H = forma.H,
                    Finestre = finestre.Select(f => new[] { f.X, f.Y, f.Width, f.Height }).ToList(),
                    Previste = forma.Finestre.Select(f => new[] { f.X, f.Y, f.Width, f.Height }).ToList(),
                    Nome = nNome, Sotto = nSotto, Occasione = _certWiz!.Preset
                };
                // A failed save is only logged, so the generated frame is still shown and used.
                try { prop.Salva(res); } catch (Exception ex) { AppLogger.Warn(bgt.aia() + ex.Message); }
                _ecCertGrezza?.Dispose();
                // Ownership of the Mat moves to _ecCertGrezza. Setting res to null keeps the
                // finally block from disposing the image now in use.
                _ecCertGrezza = res; res = null;
                // The clone gives a separate array of Rect values, so changes to _ecCertFinestre
                // leave the AI-detected set intact.
                _ecCertFinestre = finestre; _ecCertFinestreAi = (Rect[])finestre.Clone();
                _ecCertPropostaId = prop.Id; _ecCertPagina = 0;
                ApplicaGraficaAi();
                AppLogger.Info(bgt.aiB() + prop.Id + bgt.aib() + string.Join(bgt.ao(), finestre.Select(f => f.X + "," + f.Y + "," + f.Width + "," + f.Height)));
                // When the result carries a second item it is formatted into the status text;
                // otherwise a fixed message is shown.
                TxtCertAiStato.Text = rr.Value.Item2 != null ? string.Format(Traduci(bgt.aic()), rr.Value.Item2) : Traduci(bgt.aiC());
                TxtCertAiCosto.Text = rr.Value.Item3;
                AggiornaCreditiAsync();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { AppLogger.Error(bgt.aiD(), ex); MostraOverlayErrore(Traduci(bgt.Hi())); }
            finally
            {
                res?.Dispose();
                // Runs on every exit after the busy flag is set, including the early return on a
                // null result. It restores the buttons and redraws the window boxes.
                _ecLavoro = false; PnlCertAttesa.Visibility = Visibility.Collapsed; AggiornaTastiCertificato(); CertDisegnaRiquadri();
            }
        }

        /// <summary>
        /// Returns true only when a new proposal has been generated and stored. With stessoStile
        /// the current raw image is sent as the style reference, and the text placement of the
        /// previous proposal is reused.
        /// </summary>
        private async Task<bool> RigeneraProposta(bool stessoStile = false)
        {
            if (_ecLavoro) return false;
            if (CreditiInsufficientiEc) { MostraCreditiEsauriti(); return false; }
            if (!_internet.IsOnline) { MostraOverlayErrore(Traduci(bgt.aFe())); return false; }
            var nome = TxtEcNome.Text.Trim(); string sotto = TxtEcSotto.Text.Trim();
            // An empty name stops the request before any credits are used and calls EcVaiPasso(2).
            if (nome == bgt.J()) { MostraOverlayErrore(Traduci(bgt.gL())); EcVaiPasso(2); return false; }
            // With no style text, EcPianifica(false) is called instead, and the status is updated
            // only if it returns true. Generation never starts on this path and the method returns
            // false.
            if (TxtEcStile.Text.Trim() == bgt.J()) { if (await EcPianifica(false)) TxtEcStato.Text = Traduci(bgt.gO()); return false; }
            string stile = TxtEcStile.Text.Trim();
            var (conCapo, rigaExtra) = ComponiTestoEc();
            var forma = _ecForma;
            // Layouts that are vertical or for which CaricaSensoScritta(forma) is nonzero are drawn
            // with the vertical canvas.
            bool vert = forma.Verticale || CaricaSensoScritta(forma) != 0;
            bool sopra = stessoStile ? _ecPropSopra : _ecSopra;
            _ecLavoro = true; EcAggVisibilita();
            StatoAttesaEc(Traduci(bgt.aiA())); _ecCts?.Dispose(); _ecCts = new CancellationTokenSource(TimeSpan.FromSeconds(180));
            Mat? res = null;
            // Unless text goes above, EditorCornice.AreaRidotta(forma) may return a region; the
            // request is then built for the reduced shape eforma, and the result is mapped back
            // onto the full shape at the line that sets res.
            Rect? ip = sopra ? null : EditorCornice.AreaRidotta(forma);
            var eforma = ip != null ? EditorCornice.Ridotta(forma, ip.Value) : forma;
            try
            {
                var corpo = CorpoRichiestaEc(forma, conCapo, rigaExtra, sopra);
                corpo[bgt.aDu()] = stile;
                // A reduced area forces the vertical canvas and sets two flags in the body. It
                // also adds a size entry taken from eforma.GenW and eforma.GenH.
                if (ip != null) { vert = true; corpo[bgt.Ho()] = true; corpo[bgt.aid()] = true; corpo[bgt.Hl()] = new Dictionary<string, object> { [bgt.HM()] = eforma.GenW, [bgt.Hm()] = eforma.GenH }; }
                // The vertical canvas is built from eforma with the text drawn in, while the other
                // case uses the plain canvas of the full shape.
                using (var telaStile = vert ? CreaCornicePngLogo(eforma, conCapo, rigaExtra) : EditorCornice.Tela(forma))
                    corpo[bgt.acR()] = EditorCornice.Base64Jpeg(telaStile, 0, 92);
                // Style reference priority: the current raw image when stessoStile is set and one
                // exists, then the stored _ecStileB64 with its mode, otherwise none is sent.
                if (stessoStile && _ecGrezza != null)
                {
                    corpo[bgt.aiE()] = EditorCornice.Base64Jpeg(_ecGrezza, 1024, 88);
                    corpo[bgt.aie()] = bgt.aiF();
                }
                else if (_ecStileB64 != null)
                {
                    corpo[bgt.aiE()] = _ecStileB64;
                    corpo[bgt.aie()] = _ecStileModo;
                }
                var rr = await GeneraCorniceControllata(eforma, corpo, conCapo, rigaExtra, _ecAltoBasso, StatoAttesaEc, _ecCts.Token);
                if (!rr.HasValue) { MostraErroreGenerazioneEc(); return false; }
                res = ip != null ? EditorCornice.RiportaSuForma(forma, ip.Value, rr.Value.Item1) : rr.Value.Item1;
                // The style is remembered, and it is added to _ecStiliVisti only the first time it
                // is seen.
                _ecStile = stile; if (!_ecStiliVisti.Contains(stile)) _ecStiliVisti.Add(stile);
                var finestre = EditorCornice.FinestreDellAi(res, forma);
                // A nonzero count of extra windows in the result appends a warning to the status
                // text.
                int sforate = EditorCornice.FinestreInPiu(res, forma.Finestre);
                var prop = new PropostaCornice
                {
                    Id = DateTime.Now.ToString(bgt.agm()), Tipo = bgt.fe(), Forma = forma.Id, Chiave = forma.ChiaveWorker,
                    W = forma.W, H = forma.H,
                    Finestre = finestre.Select(f => new[] { f.X, f.Y, f.Width, f.Height }).ToList(),
                    Previste = forma.Finestre.Select(f => new[] { f.X, f.Y, f.Width, f.Height }).ToList(),
                    Nome = nome, Sotto = sotto, Occasione = _ecOccasione, Tema = TxtEcTema.Text.Trim(),
                    Stile = stile, Scritta = _ecScritta, Sopra = sopra, AltoBasso = forma.Verticale && _ecAltoBasso
                };
                try { prop.Salva(res); } catch (Exception ex) { AppLogger.Warn(bgt.aif() + ex.Message); }
                _ecGrezza?.Dispose();
                // Ownership of the Mat moves to _ecGrezza, and res is cleared so the finally block
                // leaves it alone.
                _ecGrezza = res; res = null;
                _ecFinestre = finestre; _ecFinestreAi = (Rect[])finestre.Clone();
                // The new proposal is shown from its first page, and the text and placement used
                // are stored so that a later stessoStile call can reuse the placement.
                _ecPropostaId = prop.Id; _ecPagina = 0; _ecMie = false;
                _ecPropNome = nome; _ecPropSotto = sotto; _ecPropSopra = sopra;
                EcMostraGalleria(false);
                AppLogger.Info(bgt.aGB() + forma.Id + bgt.aiG() + string.Join(bgt.ao(), finestre.Select(f => f.X + "," + f.Y + "," + f.Width + "," + f.Height)));
                string st = (rr.Value.Item2 != null ? string.Format(Traduci(bgt.aic()), rr.Value.Item2) : Traduci(bgt.aiC()));
                if (sforate > 0) st += bgt.ao() + Traduci(bgt.aig());
                TxtEcStato.Text = st;
                TxtEcCosto.Text = rr.Value.Item3; AggiornaCreditiAsync();
                return true;
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception ex) { AppLogger.Error(bgt.aiH(), ex); MostraOverlayErrore(Traduci(bgt.Hi())); return false; }
            finally { res?.Dispose(); _ecLavoro = false; PnlEcAttesa.Visibility = Visibility.Collapsed; AggiornaAnteprimaEc(); EcAggVisibilita(); }
        }
    }
}
