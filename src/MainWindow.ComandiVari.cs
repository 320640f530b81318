using System.Windows;
using System.Windows.Controls;
using OpenCvSharp;
using Photobooth.Services;

namespace Photobooth;

// Piccoli comandi della finestra: le frecce della fotocamera PTZ, gli sfondi dell'evento, la
// sincronizzazione dei prompt, alcuni passi del certificato e il telecomando dei telefoni.
public partial class MainWindow
{
    // ─── fotocamera PTZ (frecce e Ctrl+Alt+0 sul live) ───────────
    private const double PassoPtz = 5;
    private void BtnPtzSinistra_Click(object? sender, RoutedEventArgs? e) => _camWinRt.PanBy(-PassoPtz);
    private void BtnPtzDestra_Click(object? sender, RoutedEventArgs? e) => _camWinRt.PanBy(PassoPtz);
    private void BtnPtzSu_Click(object? sender, RoutedEventArgs? e) => _camWinRt.TiltBy(PassoPtz);
    private void BtnPtzGiu_Click(object? sender, RoutedEventArgs? e) => _camWinRt.TiltBy(-PassoPtz);
    private void BtnPtzCentro_Click(object? sender, RoutedEventArgs? e) => _camWinRt.CenterPanTilt();

    /// <summary>Porta nella cartella degli sfondi un'immagine dell'evento; <paramref name="etichetta"/> e' per il log.</summary>
    private string ImportaSfondoEvento(string percorso, string etichetta)
    {
        string locale = ImportaInCartella(Path.GetFullPath(percorso), A10().BM());
        AppLogger.Info($"{etichetta}: {Path.GetFileName(locale)}");
        return locale;
    }

    /// <summary>I prompt del pack in gestione riletti dal server (subito, senza la pausa fra i tentativi).</summary>
    private void AzzeraPausaSyncPrompt() => PromptSyncService.AzzeraPausa();
    private Task SincronizzaPromptPackAsync() => PromptSyncService.SincronizzaAsync(_gestPackCorrente, _chiaveLicenza ?? "");

    /// <summary>
    /// Dopo una modifica del certificato nel wizard: con <paramref name="salva"/> lo si salva, poi
    /// si ridisegna l'anteprima.
    /// </summary>
    private void ApplicaModificaCertificato(bool salva)
    {
        if (salva) SalvaCertificato();
        _ = AggiornaAnteprimaCertificatoAsync();
    }

    /// <summary>La lingua dei testi del certificato (le scelte del wizard).</summary>
    private void BtnCertLingua_Click(object sender, RoutedEventArgs e)
    {
        if (_certWiz == null || sender is not Button { Tag: string lingua }) return;
        _certWiz.Lingua = lingua;
        EvidenziaScelta(PnlCertLingua, lingua);
    }

    /// <summary>Carica il certificato salvato preparandone l'area delle scritte.</summary>
    private static void PreparaCertificato(Certificato cert) => RicalcolaAreaScritte(cert);

    /// <summary>L'esito della copia o dell'eliminazione nelle statistiche.</summary>
    private void MostraEsitoExport(string messaggio, bool errore) => StatExportProgMostra(messaggio, !errore);
    /// <summary>Il nome dello slot AI: quello del prompt, o "Template n".</summary>
    private string NomeSlotAi(int slot) => _session.PromptNomi == null || slot >= _session.PromptNomi.Length
        ? $"Template {slot + 1}"
        : _session.PromptNomi[slot] ?? $"Template {slot + 1}";
    private void AggiornaAspettoProMode() => AggiornaAspettoProMode(_proModeAttivo);

    /// <summary>
    /// Avvia il telecomando dei telefoni con la sua chiave, tenuta in TeleChiaveFile (nuova con
    /// <paramref name="nuovaChiave"/> o se non ce n'e' ancora una).
    /// </summary>
    private void AvviaTelecomando(bool nuovaChiave)
    {
        if (nuovaChiave || _teleChiave.Length == 0) _teleChiave = TelecomandoServer.ChiaveTenuta(TeleChiaveFile, nuovaChiave);
        _teleErrore = _tele.Avvia(_teleChiave);
        if (_teleErrore.Length > 0) AppLogger.Warn("Telecomando: " + _teleErrore);
        else AppLogger.Info("Telecomando avviato");
    }

    /// <summary>L'interruttore del telecomando nel setup: acceso avvia il server, spento lo ferma.</summary>
    private void ChkTelecomando_Changed(object sender, RoutedEventArgs e)
    {
        bool acceso = ChkTelecomando.IsChecked == true;
        AppConfig.TelecomandoAcceso = acceso;
        if (acceso && !_tele.Attivo) AvviaTelecomando(false);
        else if (!acceso) _tele.Ferma();
        // Accanto all'interruttore: l'indirizzo che il telefono apre, chiave compresa, o l'errore
        // (anche l'avviso del ripiego sul loopback, che dal telefono non si raggiunge).
        TxtTelecomandoIndirizzo.Text = !_tele.Attivo || _teleErrore.Length > 0 ? (acceso ? _teleErrore : "")
            : $"http://{GetLocalIP()}:{TelecomandoServer.Porta}/#{_teleChiave}";
    }

    /// <summary>Il PIN che il telefono deve dare: quello dell'amministratore.</summary>
    private string LeggiPinTelecomando() => _pinAdmin;

    /// <summary>Troppi PIN sbagliati: il telecomando si e' spento da solo, lo si dice.</summary>
    private void AvvisaTroppiPinSbagliati() => Dispatcher.Invoke(() => MostraAvviso(Traduci("Telecomando spento: troppi PIN sbagliati."), "Telecomando"));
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
