/*
 * Event handlers of the main window for favourites management, choosing the shooting mode, the
 * certificate graphic and AI-written texts, AI generation, black-and-white conversion, the trial
 * e-mail code and wishes. Most handlers are async void and hand the work to async helpers of the
 * same partial class. The certificate handlers share the _certWiz state and the _aiInCorso flag,
 * which keeps a second AI request from starting while one runs. CertScrivimelo_Click reserves a
 * credit before calling the AI and releases it in its finally block whenever no result was
 * applied.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;

using Photobooth.Services;

namespace Photobooth;

public partial class MainWindow : Window
{
    // ── Gestione preferiti ──

    private async void AggiornaGestionePreferiti()
    {
        AzzeraPausaSyncPrompt();
        try
        {
            // A failed sync is only logged silently, so the page refresh below still runs with
            // whatever data is already loaded.
            await SincronizzaPromptPackAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Silent(apa.bgt.aFP(), ex);
        }
        // The page widgets are rebuilt only while the page is shown; when it is hidden the sync
        // alone takes place.
        if (PageGestionePreferiti.Visibility == Visibility.Visible)
        {
            AggiornaStatoGestioneUI();
            CaricaBrowserGestione();
            AggiornaGestionePackDisponibili();
        }
    }

    // ── Modalità di scatto ──

    private async void AI_Click(object sender, RoutedEventArgs e)
    {
        // In strip mode the AI and background-change modes are ignored, while the traditional mode
        // below has no such guard.
        if (_session.IsStripMode) return;
        await AvviaModalitaAsync(SessionState.Modalita.AI);
    }

    private async void CambioSfondo_Click(object sender, RoutedEventArgs e)
    {
        if (_session.IsStripMode) return;
        await AvviaModalitaAsync(SessionState.Modalita.CambioSfondo);
    }

    private async void Trad_Click(object sender, RoutedEventArgs e)
    {
        await AvviaModalitaAsync(SessionState.Modalita.Trad);
    }

    private async void RecuperaUltimaFoto_Click(object sender, RoutedEventArgs e)
    {
        await RecuperaUltimaFotoAsync();
    }

    // ── Certificato: grafica e testi AI ──

    private async void CaricaGraficaCertificato_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = Traduci(apa.bgt.ND()),
            Filter = apa.bgt.gd(),
            InitialDirectory = CalcolaCartellaIniziale()
        };
        if (dlg.ShowDialog() != true) return;
        // The chosen folder is remembered as soon as a file is picked, even if the file is then
        // rejected.
        SalvaCartellaCorniciRecente(dlg.FileName);
        try
        {
            // La grafica deve avere il canale alfa e almeno un'area trasparente.
            using (var sorgente = new OpenCvSharp.Mat(dlg.FileName, OpenCvSharp.ImreadModes.Unchanged))
            {
                // Only images with four or more channels and at least one region found by TrovaDaCanaleAlpha are
                // accepted; anything else shows a message and leaves the current graphic
                // untouched.
                if (sorgente.Empty() || sorgente.Channels() < 4 || TrovaDaCanaleAlpha(sorgente).Count == 0)
                {
                    MostraOverlayErrore(Traduci(apa.bgt.aFp()), null);
                    return;
                }
            }
            // The check is repeated on the normalized copy, because the file saved and used from
            // here on is that copy, not the picked file.
            string? preparata = await NormalizzaFormatoStampa(dlg.FileName);
            using var grafica = new OpenCvSharp.Mat(preparata, OpenCvSharp.ImreadModes.Unchanged);
            if (TrovaDaCanaleAlpha(grafica).Count == 0)
            {
                MostraOverlayErrore(Traduci(apa.bgt.aFp()), null);
                return;
            }
            // This is worked out before the copy overwrites the old graphic; afterwards the sizes
            // would always match. With no previous graphic it is true.
            bool nuovaDimensione = !File.Exists(Certificato.PercorsoGrafica) || MisuraGrafica(Certificato.PercorsoGrafica).dim != grafica.Size();
            Directory.CreateDirectory(Certificato.Cartella);
            File.Copy(preparata, Certificato.PercorsoGrafica, true);
            _certGraficaCambiata = true;
            // Every cached value derived from the old graphic is dropped, so the preview and the
            // AI proposal are rebuilt from the new image.
            _certHolesKey = null;
            _certBase = null;
            _certWiz.FestaGrafica = apa.bgt.J();
            _certWiz.PropostaAi = apa.bgt.J();
            _certWiz.AreaScritte = null;
            _certWiz.ColoreNome = apa.bgt.J();
            SvuotaCacheCertificato();
            TxtCertAiStato.Text = TxtCertAiCosto.Text = apa.bgt.J();
            AggiornaTastiCertificato();
            // Field positions are laid out again only when the size changed, so a same-size
            // replacement keeps the fields already placed.
            if (nuovaDimensione)
            {
                _certWiz.DisponiCampi(grafica.Width, grafica.Height, 1d);
            }
            CertRidisegnaAnteprima();
            ApplicaModificaCertificato(false);
        }
        catch (Exception ex)
        {
            AppLogger.Error(apa.bgt.aFQ(), ex);
            MostraOverlayErrore(Traduci(apa.bgt.Fw()), null);
        }
    }

    private async void CertScrivimelo_Click(object sender, RoutedEventArgs e)
    {
        var wiz = _certWiz;
        // _aiInCorso is shared with the generate buttons, so only one AI request runs at a time.
        if (wiz == null || _aiInCorso) return;
        string descrizione = TxtCertDescrizione.Text.Trim();
        // Length is counted after trimming, so "  ab " (two characters) is refused.
        if (descrizione.Length < 3)
        {
            MostraOverlayErrore(Traduci(apa.bgt.aFq()), null);
            return;
        }
        if (!_internet.IsOnline)
        {
            MostraOverlayErrore(Traduci(apa.bgt.aFe()), null);
            return;
        }
        // Trial sessions skip the credit check entirely.
        if (!_isTrial)
        {
            // A negative total is refreshed through AggiornaCreditiAsync first; if it is still negative afterwards,
            // the request goes ahead instead of being blocked.
            if (_creditiTotali < 0)
            {
                await AggiornaCreditiAsync();
            }
            // For example, with a cost of 2 and 1 credit left, the out-of-credits screen shows and
            // nothing is reserved.
            if (_creditiTotali >= 0 && _creditiTotali < CreditiCostoScheda)
            {
                MostraCreditiEsauriti();
                return;
            }
        }
        ChiudiTastiera();
        BtnCertScrivimelo.IsEnabled = false;
        TxtBtnCertScrivimelo.Text = Traduci(apa.bgt.aFR());
        _aiInCorso = true;
        bool riuscito = false;
        try
        {
            try
            {
                // An early return here still passes through the finally block, which calls
                // ImpostaCreditoPendente because riuscito is still false.
                if (!await ScalaCreditoAsync(apa.bgt.Jx())) return;
                // The AI call is cancelled after 60 seconds; the cancellation exception lands in
                // the catch below and the credit is released.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
                {
                    // The wizard language takes precedence; the interface language is used only
                    // when it is null or empty.
                    string lingua = string.IsNullOrEmpty(wiz.Lingua) ? _lingua : wiz.Lingua;
                    JsonElement? risposta = await AIProcessor.Instance.ScriviContesto(descrizione, lingua, wiz.Tono, cts.Token);
                    if (!risposta.HasValue)
                    {
                        MostraOverlayErrore(Traduci(apa.bgt.aFr()), null);
                        return;
                    }
                    JsonElement r = risposta.Value;
                    // A missing key or a non-string value yields an empty string, so a partial
                    // reply clears those texts rather than failing.
                    string Testo(string chiave) =>
                        r.TryGetProperty(chiave, out var v) && v.ValueKind == JsonValueKind.String
                            ? v.GetString() ?? ""
                            : "";

                    wiz.Nome = Testo(apa.bgt.Fp());
                    wiz.Occasione = Testo(apa.bgt.Hj());
                    wiz.Festa = Testo(apa.bgt.FQ());
                    wiz.Ospiti = Testo(apa.bgt.Fq());
                    wiz.Ridere = Testo(apa.bgt.FR());
                    wiz.Esempi = Testo(apa.bgt.Fr());
                    wiz.Preset = apa.bgt.J();
                    // Only fields whose Id appears in the reply as an object are changed; a null
                    // label or instruction keeps the current text.
                    foreach (CampoCertificato campo in wiz.Campi)
                    {
                        if (r.TryGetProperty(campo.Id, out var voce) && voce.ValueKind == JsonValueKind.Object)
                        {
                            if (voce.TryGetProperty(apa.bgt.aDN(), out var etichetta))
                            {
                                campo.Etichetta = etichetta.GetString() ?? campo.Etichetta;
                            }
                            if (voce.TryGetProperty(apa.bgt.aDn(), out var istruzione))
                            {
                                campo.Istruzione = istruzione.GetString() ?? campo.Istruzione;
                            }
                        }
                    }
                    // Set before CertCaricaUi and f, so an exception from those two calls does not trigger
                    // the refund.
                    riuscito = true;
                    CertCaricaUi();
                    ApplicaModificaCertificato(true);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error(apa.bgt.aFS(), ex);
                MostraOverlayErrore(Traduci(apa.bgt.fa()), null);
            }
        }
        finally
        {
            // Senza risultato il credito riservato torna indietro.
            if (!riuscito)
            {
                // This runs on every path without an applied result: a refused reservation, no
                // reply, a timeout or an exception.
                ImpostaCreditoPendente(true, apa.bgt.Jx());
            }
            // The flag and the button are restored on every path, including the early returns
            // inside the try.
            _aiInCorso = false;
            BtnCertScrivimelo.IsEnabled = true;
            TxtBtnCertScrivimelo.Text = Traduci(apa.bgt.NT());
        }
    }

    private async void CertGenera_Click(object sender, RoutedEventArgs e)
    {
        if (_aiInCorso) return;
        if (LimiteEffettiRaggiunto()) return;
        // The base name comes from the original photo path, minus its extension, with one
        // substring replaced.
        string nome = Path.GetFileNameWithoutExtension(_session.PathOriginale).Replace(apa.bgt.tQ(), apa.bgt.J());
        // Se la generazione non riesce, i tasti del risultato tornano a seguire il lavoro in corso.
        if (!await EseguiGenerazioneAI(nome, false)) AggiornaInterfacciaSuUI();
    }

    private async void CertRigenera_Click(object sender, RoutedEventArgs e)
    {
        // At most 3 regenerations; unlike generation, the effects limit is not checked here.
        if (_aiInCorso || _certRigenerazioni >= 3) return;
        // The result name is built the same way as in CertGenera_Click.
        string nome = Path.GetFileNameWithoutExtension(_session.PathOriginale).Replace(apa.bgt.tQ(), apa.bgt.J());
        if (!await EseguiGenerazioneAI(nome, false)) AggiornaInterfacciaSuUI();
    }

    // ── Anteprima ──

    private async void BiancoNero_Click(object sender, RoutedEventArgs e)
    {
        await ConvertiFinaleBiancoNeroAsync();
    }

    // ── Prova via e-mail ──

    private async void VerificaCodiceEmailProva_Click(object sender, RoutedEventArgs e)
    {
        // Only ASCII digits are kept, so "12 34-56" becomes "123456" and passes the six-digit
        // check.
        string codice = new string(TxtCodiceEmailProva.Text.Where(char.IsAsciiDigit).ToArray());
        if (codice.Length != 6)
        {
            DaiAvvisoAccesso(Traduci(apa.bgt.kO()));
            return;
        }
        ChiudiTastiera();
        await ConfermaCodiceProvaAsync(codice);
    }

    // ── Desideri ──

    private async void Desideri_Click(object sender, RoutedEventArgs e)
    {
        await ApriAssistenzaAsync(true);
    }

    /// <summary>
    /// Desideri e richieste allo sviluppo: si scrivono nella finestra di assistenza, non modale, che
    /// li manda col rapporto della macchina.
    /// </summary>
    private Task ApriAssistenzaAsync(bool desideri)
    {
        // The assistance button handler is called directly and the task returned is already
        // complete, so the await in Desideri_Click finishes at once.
        BtnAssistenza_Click(this, new RoutedEventArgs());
        return Task.CompletedTask;
    }
}
