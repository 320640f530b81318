using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Photobooth.Services;

namespace Photobooth;

// -----------------------------------------------------------------------------
// MainWindow.RisultatoStampa
// La stampa della foto (copie, stampanti, coda), la tastiera dei campi e il
// telecomando dal telefono.
// -----------------------------------------------------------------------------
public partial class MainWindow
{
    /// <summary>Secondi stimati per stampare una copia.</summary>
    private const int SecondiPerCopia = 12;

    private int _copieRichieste;
    private int _secondiAttesoStampa;

    // ─── tastiera virtuale ───────────────────────────────────────
    private static readonly string[] RigheTesto;
    private static readonly string[] RigheNumeri;
    private TextBox? _tastieraCampo;
    private bool _tastieraCompleta;
    private bool _tastieraMaiuscola;

    // ─── stampa ──────────────────────────────────────────────────

    /// <summary>
    /// Stampa la foto mostrata: una copia, o due (stampa doppia); con la stampa multipla l'ospite
    /// sceglie prima quante copie.
    /// </summary>
    private Task EseguiAzioneAsync(bool unaCopia)
    {
        if (_isStampaMultipla) OverlayStampaMultipla.Visibility = Visibility.Visible;
        else StampaCopie(unaCopia ? 1 : 2);
        return Task.CompletedTask;
    }

    /// <summary>Stampa multipla: le copie scelte (il Tag del tasto) si stampano.</summary>
    private void BtnCopieStampaMultipla_Click(object sender, RoutedEventArgs e)
    {
        OverlayStampaMultipla.Visibility = Visibility.Collapsed;
        if (sender is FrameworkElement { Tag: string n } && int.TryParse(n, out int copie)) StampaCopie(copie);
    }

    /// <summary>
    /// Le copie della foto finale, entro il limite per foto, passano per la conferma (se
    /// <paramref name="conferma"/>) e vanno in stampa con <see cref="AccodaCopieStampa"/>.
    /// </summary>
    private void StampaCopie(int copie, bool conferma = true)
    {
        string? foto = _session.PathFinale;
        if (string.IsNullOrEmpty(foto) || !File.Exists(foto))
        {
            MostraAvviso(Traduci("Nessuna foto da stampare"), null);
            return;
        }
        int limite = AppConfig.MaxStampePerFoto;
        if (limite > 0 && _session.StampeEseguite + copie > limite)
        {
            MostraLimiteRaggiunto(Traduci("Hai raggiunto il numero massimo di stampe per questa foto"));
            return;
        }
        CopieDaStampare = copie;
        if (conferma) _ = ConfermaStampaCopieAsync();
        else AccodaCopieStampa();
    }

    /// <summary>Le copie chieste della foto finale, in attesa della conferma.</summary>
    private int CopieDaStampare { get; set; }

    /// <summary>
    /// Le copie chieste della foto finale (con l'inserto dell'originale, se acceso) entrano nella
    /// coda della stampante e nel banner della coda globale.
    /// </summary>
    private void AccodaCopieStampa()
    {
        int copie = CopieDaStampare;
        string foto = ComponiFinaleConInserto();
        if (!File.Exists(foto)) return;
        _printer.Accoda(foto, copie, _session.IsStripMode);
        _session.StampeEseguite += copie;
        _copieRichieste += copie;
        _secondiAttesoStampa += copie * SecondiPerCopia;
        BdrCodaGlobale.Visibility = Visibility.Visible;
        AggiornaCodaGlobale();
        AppLogger.Info($"Stampa: {copie} copie di {Path.GetFileName(foto)}");
    }

    /// <summary>Cambio d'evento: le copie ferme o in coda dell'evento precedente non si stampano piu'.</summary>
    private void SvuotaCodaStampa()
    {
        int scartate = _printer.AnnullaInAttesa();
        _copieRichieste = 0;
        _secondiAttesoStampa = 0;
        BdrCodaGlobale.Visibility = Visibility.Collapsed;
        if (scartate > 0) AppLogger.Info($"Coda di stampa svuotata: {scartate} copie annullate");
    }

    /// <summary>Il pulsante "annulla" del banner della coda: svuota la coda di stampa.</summary>
    private void BtnAnnullaCodaStampa_Click(object sender, RoutedEventArgs e) => SvuotaCodaStampa();

    /// <summary>Annulla della stampa multipla: si chiude la scelta delle copie senza stampare.</summary>
    private void BtnAnnullaStampaMultipla_Click(object sender, RoutedEventArgs e)
        => OverlayStampaMultipla.Visibility = Visibility.Collapsed;

    /// <summary>La stampante principale: scelta dall'elenco (la prima voce e' quella predefinita di Windows).</summary>
    private void BtnStampantePrimaria_Click(object sender, RoutedEventArgs e)
    {
        string? scelta = ScegliStampante(_printer.StampantePrimaria, true);
        if (scelta == null) return;
        string? nome = scelta.Length == 0 ? null : scelta;
        _printer.ImpostaPrimaria(nome);
        SalvaStampante(LastPrimariaFile, nome);
        AggiornaBottoniStampanti();
    }

    /// <summary>La seconda stampante: con una scelta le copie si alternano fra le due, senza si spegne l'alternanza.</summary>
    private void BtnStampanteSecondaria_Click(object sender, RoutedEventArgs e)
    {
        string? scelta = ScegliStampante(_printer.StampanteSecondaria, true);
        if (scelta == null) return;
        _printer.ImpostaSecondaria(scelta);
        _printer.SetAlternanza(_printer.StampanteSecondaria != null);
        SalvaStampante(LastSecondariaFile, _printer.StampanteSecondaria);
        AggiornaBottoniStampanti();
    }

    private static void SalvaStampante(string file, string? nome)
    {
        try { File.WriteAllText(file, nome ?? ""); }
        catch (Exception ex) { AppLogger.Silent("Salvataggio della stampante", ex); }
    }

    /// <summary>La finestra di scelta della stampante.</summary>
    private sealed class SceltaStampante
    {
        public Window win = null!;
        public ListBox list = null!;
        public string? scelta;

        /// <summary>Pulsante di conferma.</summary>
        internal void BtnConferma_Click(object sender, RoutedEventArgs e) => Conferma();

        /// <summary>Doppio tocco su una voce.</summary>
        internal void Lista_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Conferma();

        private void Conferma()
        {
            if (list.SelectedItem is not string voce) return;
            scelta = voce;
            win.DialogResult = true;
        }
    }

    /// <summary>Crediti insufficienti: l'overlay propone la ricarica o di continuare senza AI.</summary>
    private void MostraCreditiEsauriti()
    {
        AppLogger.Info("Crediti AI insufficienti");
        OverlayCreditiEsauriti.Visibility = Visibility.Visible;
    }

    // ─── telecomando dal telefono ────────────────────────────────

    /// <summary>I testi della pagina del telefono, nella lingua scelta, e gli effetti live.</summary>
    private string TestiTelecomandoJson()
    {
        var testi = new Dictionary<string, object?>();
        foreach (var voce in TeleNomiDelTotem) testi[voce.Item1] = Traduci(voce.Item2);
        testi["effetti"] = TeleEffetti.Select(t => new Dictionary<string, string> { ["id"] = t.Item2, ["nome"] = Traduci(t.Item1) }).ToArray();
        return JsonSerializer.Serialize(testi);
    }

    /// <summary>Lo stato della cabina per il telefono, letto sul thread della finestra.</summary>
    private Task<string> StatoTelecomandoJsonAsync() => Dispatcher.InvokeAsync(() => JsonSerializer.Serialize(new Dictionary<string, object?>
    {
        ["pagina"] = PaginaVisibile(),
        ["modo"] = _session.ModoAttuale.ToString(),
        ["striscia"] = _session.IsStripMode,
        ["posa"] = _session.PosaCorrente + 1,
        ["pose"] = _session.NumPose,
        ["scatto"] = _session.IsCapturing,
        ["effetto"] = (_useWinRtCamera ? _camWinRt.ActiveEffect : _cam.ActiveEffect).ToString(),
        ["copieInCoda"] = _printer.CopieInCoda,
        ["telefoni"] = _tele.TelefoniCollegati,
    })).Task;

    private string PaginaVisibile()
    {
        foreach (FrameworkElement pagina in new FrameworkElement[] { PageScatto, PageRisultato, PageGalleria, PagePromptAI, PageSceltaModo, PageSetup })
            if (pagina.Visibility == Visibility.Visible) return pagina.Name;
        return PageIdle.Name;
    }

    /// <summary>
    /// Un comando dal telefono, eseguito sul thread della finestra come un tocco sullo schermo:
    /// "modo" (il parametro e' la modalita'), "scatta", "effetto" (il nome dell'effetto),
    /// "stampa", "nuovo".
    /// </summary>
    private Task<string> EseguiComandoTelecomandoAsync(string comando, string sessione) => Dispatcher.InvokeAsync(() =>
    {
        const string Ok = "{\"ok\":true}";
        string Errore(string codice) => JsonSerializer.Serialize(new Dictionary<string, object> { ["ok"] = false, ["errore"] = codice });
        AppLogger.Info($"Telecomando: {comando} {sessione}");
        switch (comando)
        {
            case "modo":
                if (!Enum.TryParse(sessione, true, out SessionState.Modalita modo)) return Errore("modo");
                BtnSelezionaModo_Click(modo);
                return Ok;
            case "scatta":
                return EseguiTastoScatto() ? Ok : Errore("occupato");
            case "effetto":
                var bottone = new[] { BtnEffNone, BtnEffBW, BtnEffSepia, BtnEffSoftBW, BtnEffHiContrast, BtnEffFilmWarm, BtnEffFilmCool }
                    .FirstOrDefault(b => string.Equals(b?.Tag?.ToString(), sessione, StringComparison.OrdinalIgnoreCase));
                if (bottone == null) return Errore("effetto");
                BtnEffNone_Click(bottone, new RoutedEventArgs());
                return Ok;
            case "stampa":
                _ = EseguiAzioneAsync(true);
                return Ok;
            case "nuovo":
                _ = EseguiProceduraAsync();
                return Ok;
            default:
                return Errore("comando");
        }
    }).Task;

    /// <summary>Telefoni collegati o scollegati: solo nel registro.</summary>
    private void RegistraTelefoniCollegati() => AppLogger.Info($"Telecomando: {_tele.TelefoniCollegati} telefoni collegati");
}
