using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Photobooth.Models;
using Photobooth.Services;

namespace Photobooth;

public partial class MainWindow
{
    // ─── file dell'evento in corso e dello storico (in AppPaths, assegnati nel costruttore statico) ──
    private static readonly string PrintCountFile;
    private static readonly string AiEventoCountFile;
    private static readonly string SfondoEventoFile;
    private static readonly string VideoEventoFile;
    private static readonly string VideoAiEventoFile;
    private static readonly string CreditiSpesiEventoFile;
    private static readonly string EventiStoriaFile;
    private static readonly string EventoMetaFile;
    private static readonly string LastEventNameFile;
    /// <summary>L'ultima soglia dello storico per cui l'avviso di archiviazione e' stato proposto.</summary>
    private static readonly string ArchiviaAvvisoFile;
    /// <summary>Presente quando la guida e' stata vista o saltata.</summary>
    private static readonly string GuidaVistaFile;

    /// <summary>Codice del tasto Esc (0x1B).</summary>
    private const int VK_ESC = 0x1B;

    /// <summary>La data degli eventi nella lista delle statistiche.</summary>
    private const string PattDataCorta = "dd/MM/yyyy";

    // ─── contatori dell'evento in corso ──────────────────────────
    private int _contatoreStampe;
    private int _videoEvento;
    private int _videoAiEvento;
    /// <summary>Crediti AI spesi nell'evento, qualunque sia stato l'uso.</summary>
    private int _creditiSpesiEvento;
    /// <summary>Data del primo ingresso nell'evento: fa parte della sua chiave stabile.</summary>
    private DateTime? _eventoDataInizio;
    private int _archiviazioneSogliaCorrente;

    // ─── statistiche: copia su chiavetta ed eliminazione ─────────
    private UsbExportService.Chiavetta? _exportDriveSel;
    /// <summary>Vero durante una copia o un'eliminazione: blocca l'altra.</summary>
    private bool _exportInCorso;
    private bool _exportOrig;
    /// <summary>I lavori elencati nelle statistiche durante una copia.</summary>
    private readonly List<LavoroEvento> _jobs = new();
    /// <summary>Il tipo di lavori elencato: 0 originali, 1 elaborate, 2 tutti.</summary>
    private int _tabJobSel = 2;
    private FrameworkElement? _tabsJobSub => PnlStatLavori;
    /// <summary>Il dettaglio aperto e' quello dell'evento in corso.</summary>
    private bool _evSessioneTrovata;
    /// <summary>La riga della scheda "elimina" che dice da quanto e' aperto l'evento.</summary>
    private TextBlock _minuteria => TxtEvEliminaSub;
    /// <summary>Senza evento in corso l'app e' spenta agli eventi: le foto si possono eliminare.</summary>
    private ModalitaApp _modalita => string.IsNullOrEmpty(_nomeEventoCorrente) ? ModalitaApp.Spegnimento : ModalitaApp.Evento;

    // ─── guida ───────────────────────────────────────────────────
    private int _guidaPasso;
    /// <summary>Quante volte la guida ha aspettato che il setup fosse libero.</summary>
    private int _guidaAttese;
    private DispatcherTimer? _guidaTimer;
    // Stato delle voci della guida: null = non noto, la guida non mostra lo stato.
    private bool? _aiAgentOk;
    private bool? _fotocameraOk;
    private bool _comfyHandshakeOk;
    private string? _comfyDroppedJson;
    /// <summary>Lo stato riferito dalla stampante principale; null senza stampante scelta.</summary>
    private string? _stampanteHardware => _printer.StampantePrimaria is { } nome ? PrintService.InfoStampante(nome) : null;

    /// <summary>Traduce un testo della finestra nella lingua scelta.</summary>
    private string T(string? s) => Traduci(s ?? "");

    /// <summary>Azzera i contatori dell'evento in memoria (i file li riscrive SalvaContatoriEvento).</summary>
    private void AzzeraContatoriEvento()
    {
        _contatoreStampe = 0;
        _creditiEvento = 0;
        _sfondoEvento = 0;
        _bestShotEvento = 0;
        _fotoScattate = 0;
        _videoEvento = 0;
        _videoAiEvento = 0;
        _creditiSpesiEvento = 0;
        _effettiEvento.Clear();
    }

    /// <summary>
    /// All'avvio riprende l'evento in corso: il nome (LastEventNameFile), chiave e data
    /// (<see cref="LeggiMetaEvento"/>), i contatori scritti da <see cref="SalvaContatoriEvento"/> e lo storico fuso (<see cref="RicaricaStoricoEvento"/>).
    /// </summary>
    private void RiprendiEventoInCorso()
    {
        static int Leggi(string f) => int.TryParse(LeggiFileSicuro(f), out var n) ? n : 0;
        _contatoreStampe = Leggi(PrintCountFile);
        _creditiEvento = Leggi(AiEventoCountFile);
        _sfondoEvento = Leggi(SfondoEventoFile);
        _bestShotEvento = Leggi(BestShotEventoFile);
        _fotoScattate = Leggi(FotoEventoFile);
        _videoEvento = Leggi(VideoEventoFile);
        _videoAiEvento = Leggi(VideoAiEventoFile);
        _creditiSpesiEvento = Leggi(CreditiSpesiEventoFile);
        try
        {
            var effetti = LeggiFileSicuro(EffettiEventoFile);
            if (effetti.Length > 0)
                _effettiEvento = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(effetti) ?? new();
        }
        catch (Exception ex) { AppLogger.Silent("avvio: effetti evento", ex); }

        var nome = LeggiFileSicuro(LastEventNameFile);
        if (nome.Length > 0)
        {
            _nomeEventoCorrente = nome;
            LeggiMetaEvento();
            _session.NomeEvento = nome;
            _session.CartellaOut = EventStore.CartellaEvento(nome);
            TxtNomeEvento.Text = nome;
        }
        RicaricaStoricoEvento();
        AppLogger.Info($"[BOOT] evento ripreso: \"{_nomeEventoCorrente}\" [{_eventoIdCorrente}] {_fotoScattate} foto, {_contatoreStampe} stampe");
    }

    /// <summary>
    /// Ridisegna i contatori dell'evento dove si vedono: la lista delle statistiche, se aperta,
    /// con la riga dell'evento in corso.
    /// </summary>
    private void AggiornaContatoriStatistiche()
    {
        if (OverlayStatistiche.Visibility != Visibility.Visible) return;
        _evVoci = BuildEventiList();
        BuildEvLista();
        RefreshEvDetail();
    }

    /// <summary>Registra nel log un passo dell'uso dell'app (nome ed esito).</summary>
    private static void TracciaEvento(string nome, string valore) => AppLogger.Info($"traccia: {nome} = {valore}");

    /// <summary>Il pulsante delle statistiche nel setup apre l'elenco degli eventi.</summary>
    private void BtnStatistiche_Click(object sender, RoutedEventArgs e) => ApriStatistiche();
}
