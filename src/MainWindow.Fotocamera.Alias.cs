using System.Windows;
using System.Windows.Controls;
using OpenCvSharp;
using Photobooth.Services;

namespace Photobooth;

// Nomi brevi con cui altre parti della finestra chiamano funzioni che qui hanno un nome intero:
// ognuno rimanda a quella funzione.
public partial class MainWindow
{
    // ─── scatto e risultato ──────────────────────────────────────
    private void E(string passo, string dettaglio) => RegistraStatistica(passo, dettaglio);
    /// <summary>Dopo la conferma della posa: il risultato.</summary>
    private Task b(bool dopoRedo) => MostraRisultatoAsync(dopoRedo);
    /// <summary>Prima di aprire la galleria il live si ferma.</summary>
    private void BF() => FermaAnteprima();
    /// <summary>Conferma e stampa le copie in attesa della foto finale.</summary>
    private Task<bool> A(string titolo, string messaggio, string testoSi, string testoNo) => ChiediConfermaAsync(titolo, messaggio, testoSi, testoNo);

    // ─── fotocamera PTZ (frecce e Ctrl+Alt+0 sul live) ───────────
    private const double PassoPtz = 5;
    private void Y(object? sender, RoutedEventArgs? e) => _camWinRt.PanBy(-PassoPtz);
    private void y(object? sender, RoutedEventArgs? e) => _camWinRt.PanBy(PassoPtz);
    private void X(object? sender, RoutedEventArgs? e) => _camWinRt.TiltBy(PassoPtz);
    private void x(object? sender, RoutedEventArgs? e) => _camWinRt.TiltBy(-PassoPtz);
    private void z(object? sender, RoutedEventArgs? e) => _camWinRt.CenterPanTilt();

    /// <summary>La foto precedente o successiva della galleria.</summary>
    private void Y(int passo) => NavigaGalleria(passo);

    // ─── inserto dell'originale ──────────────────────────────────
    private void M() => AttivaInserto();
    private void N() => AggiornaUIInset();

    // ─── elaborazione AI ─────────────────────────────────────────
    private void h() => AvviaAttesaAISuOriginale();
    private void I() => NascondiElaborazioneAI();
    /// <summary>Il titolo scritto dall'AI per il certificato si ricorda, per non ripeterlo.</summary>
    private void I(string titolo) => MemorizzaTitoloCertificato(titolo);

    /// <summary>Stile della cornice vuoto: lo chiede all'AI (<paramref name="altro"/>: diverso da quelli
    /// gia' visti). Vero se lo stile e' arrivato ed e' nel campo.</summary>
    private Task<bool> h(bool altro) => EcPianifica(altro);

    // ─── cornici e sfondi ────────────────────────────────────────
    /// <summary>Il file che ricorda lo sfondo dello slot.</summary>
    private string y(int slot) => FileMemoriaSfondo(slot);
    /// <summary>Porta nella cartella degli sfondi un'immagine dell'evento; <paramref name="etichetta"/> e' per il log.</summary>
    private string N(string percorso, string etichetta)
    {
        string locale = ImportaInCartella(Path.GetFullPath(percorso), A10().BM());
        AppLogger.Info($"{etichetta}: {Path.GetFileName(locale)}");
        return locale;
    }
    private FormaCornice? N(string id) => FormaDaId(id);
    private FormaCornice? o(int slot) => FormaTua(slot);
    private string o() => CalcolaCartellaIniziale();
    private void n(string id) => ScegliFormaEc(id);

    // ─── preferiti ───────────────────────────────────────────────
    private void h(int slotCornice) => ToggleGestPref(slotCornice);
    private void I(int indice) => RimuoviPreferito(indice);
    /// <summary>I prompt del pack in gestione riletti dal server (subito, senza la pausa fra i tentativi).</summary>
    private void z() => PromptSyncService.AzzeraPausa();
    private Task y() => PromptSyncService.SincronizzaAsync(_gestPackCorrente, _chiaveLicenza ?? "");

    // ─── certificato ─────────────────────────────────────────────
    private void N(int passo) => ApriCertificato(passo);
    private void n(int passo) => VaiAlPasso(passo);
    private void z(int passo) => VaiAlPasso(passo);
    private void M(string testo) => MostraAttesaCertificato(testo);
    private void k() => AggiornaUiCertificato();
    private Certificato k(string preset) => CertificatoFactoryDefault(preset);
    private void Bx() => CertDisegnaRiquadri();
    private (OpenCvSharp.Size dim, List<OpenCvSharp.Rect> holes) BR() => MisureGraficaCertificato();

    /// <summary>
    /// Dopo una modifica del certificato nel wizard: con <paramref name="salva"/> lo si salva, poi
    /// si ridisegna l'anteprima.
    /// </summary>
    private void f(bool salva)
    {
        if (salva) SalvaCertificato();
        _ = AggiornaAnteprimaCertificatoAsync();
    }

    /// <summary>La lingua dei testi del certificato (le scelte del wizard).</summary>
    private void cw(object sender, RoutedEventArgs e)
    {
        if (_certWiz == null || sender is not Button { Tag: string lingua }) return;
        _certWiz.Lingua = lingua;
        EvidenziaScelta(PnlCertLingua, lingua);
    }

    /// <summary>Carica il certificato salvato preparandone l'area delle scritte.</summary>
    private static void PreparaCertificato(Certificato cert) => RicalcolaAreaScritte(cert);

    // ─── licenza, statistiche, telecomando ───────────────────────
    private void b(string chiave, string file) => ScriviFileDpapi(chiave, file);
    /// <summary>L'esito della copia o dell'eliminazione nelle statistiche.</summary>
    private void b(string messaggio, bool errore) => StatExportProgMostra(messaggio, !errore);
    private void r(string? evento) => ApriStatistiche(evento);
    /// <summary>Il nome dello slot AI: quello del prompt, o "Template n".</summary>
    private string b(int slot) => _session.PromptNomi == null || slot >= _session.PromptNomi.Length
        ? $"Template {slot + 1}"
        : _session.PromptNomi[slot] ?? $"Template {slot + 1}";
    private Task dQ() => InviaProfiloAsync();
    /// <summary>Il logo appena scaricato si rivede nell'anteprima per l'ospite.</summary>
    private void dL() => cM();
    private void al() => ResetIdleTimer();
    private void ei() => R(_proModeAttivo);

    /// <summary>
    /// Avvia il telecomando dei telefoni con la sua chiave, tenuta in TeleChiaveFile (nuova con
    /// <paramref name="nuovaChiave"/> o se non ce n'e' ancora una).
    /// </summary>
    private void m(bool nuovaChiave)
    {
        if (nuovaChiave || _teleChiave.Length == 0) _teleChiave = TelecomandoServer.ChiaveTenuta(TeleChiaveFile, nuovaChiave);
        _teleErrore = _tele.Avvia(_teleChiave);
        if (_teleErrore.Length > 0) AppLogger.Warn("Telecomando: " + _teleErrore);
        else AppLogger.Info("Telecomando avviato");
    }

    /// <summary>L'interruttore del telecomando nel setup: acceso avvia il server (m), spento lo ferma.</summary>
    private void ChkTelecomando_Changed(object sender, RoutedEventArgs e)
    {
        bool acceso = ChkTelecomando.IsChecked == true;
        AppConfig.TelecomandoAcceso = acceso;
        if (acceso && !_tele.Attivo) m(false);
        else if (!acceso) _tele.Ferma();
        // Accanto all'interruttore: l'indirizzo che il telefono apre, chiave compresa, o l'errore
        // (anche l'avviso del ripiego sul loopback, che dal telefono non si raggiunge).
        TxtTelecomandoIndirizzo.Text = !_tele.Attivo || _teleErrore.Length > 0 ? (acceso ? _teleErrore : "")
            : $"http://{GetLocalIP()}:{TelecomandoServer.Porta}/#{_teleChiave}";
    }

    /// <summary>Il PIN che il telefono deve dare: quello dell'amministratore.</summary>
    private string ed() => _pinAdmin;

    /// <summary>Troppi PIN sbagliati: il telecomando si e' spento da solo, lo si dice.</summary>
    private void ef() => Dispatcher.Invoke(() => MostraAvviso(Traduci("Telecomando spento: troppi PIN sbagliati."), "Telecomando"));
}

// Il video "prima e dopo" costruito da MontaggioPrimaDopo.Render: la foto di partenza e l'avanzamento.
public partial class MainWindow
{
    private sealed partial class MontaggioPrimaDopo
    {
        /// <summary>La foto originale, il "prima" del video.</summary>
        internal string origPath = "";
        /// <summary>Avanzamento in percentuale, fotogramma per fotogramma (facoltativo).</summary>
        internal IProgress<int>? progress;
    }
}
