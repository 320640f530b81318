using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Photobooth.Dialogs;
using Photobooth.Models;
using Photobooth.Services;

namespace Photobooth;

public partial class MainWindow
{
    // ─── lista e dettaglio degli eventi ──────────────────────────

    /// <summary>Un contatore del dettaglio: il numero, e il riquadro attenuato quando e' zero.</summary>
    private static void SetStat(Border riquadro, TextBlock testo, int n)
    {
        testo.Text = n.ToString();
        riquadro.Opacity = n > 0 ? 1 : 0.45;
    }

    /// <summary>Giorno e ora di uno scatto; senza ora il segno del vuoto.</summary>
    private static string FmtOra(DateTime? quando)
        => quando is { } t ? t.ToString("dd/MM HH:mm") : TimeRangeOptions.P553_3116D3311D73;

    /// <summary>Mette o toglie l'evento dalla scelta per la copia e l'eliminazione.</summary>
    private void StatsToggle(string nome)
    {
        if (!_statSel.Remove(nome)) _statSel.Add(nome);
        BuildEvLista();
        AggiornaRiepilogo();
    }

    /// <summary>
    /// Apre il dettaglio dell'evento. I dati su disco, se mancano, si leggono in sottofondo e il
    /// dettaglio si ridisegna quando arrivano, se e' ancora quello aperto.
    /// </summary>
    private async void EvSeleziona(string nome)
    {
        _evVisto = nome;
        var v = _evVoci.FirstOrDefault(x => string.Equals(x.Nome, nome, StringComparison.OrdinalIgnoreCase));
        _evSessioneTrovata = v is { InCorso: true };
        BuildEvLista();
        RefreshEvDetail();
        if (v?.Cartella is not { } cartella || _evDisco.ContainsKey(nome)) return;
        _evDisco[nome] = await Task.Run(() => LeggiDisco(cartella));
        RefreshEvTotale();
        if (string.Equals(_evVisto, nome, StringComparison.OrdinalIgnoreCase)) RefreshEvDetail();
    }

    /// <summary>Le informazioni di un evento chiuso: data, conteggi, cartella e spazio occupato.</summary>
    private void EvMostraInfoEvento(string evento)
    {
        var v = _evVoci.FirstOrDefault(x => string.Equals(x.Nome, evento, StringComparison.OrdinalIgnoreCase));
        if (v == null) return;
        var righe = new List<string> { v.Data, string.Format(T("{0} foto · {1} stampe · {2} AI · {3} video"), v.Foto, v.Stampe, v.Ai, v.Video) };
        if (v.Cartella != null) righe.Add(v.Cartella);
        if (_evDisco.TryGetValue(evento, out var disco)) righe.Add(Fmt(disco.Bytes));
        CamDialog.Info(this, string.Join("\n", righe), v.Nome);
    }

    /// <summary>Le miniature delle ultime foto dell'evento aperto, lette in sottofondo.</summary>
    private async Task CaricaFotoEvento(VoceEvento? v, InfoDiscoEvento? disco)
    {
        PnlEvFoto.Children.Clear();
        var file = v?.Cartella == null || disco == null ? new List<string>()
            : disco.Ultime.Where(f => Path.GetExtension(f).ToLowerInvariant() is ".jpg" or ".jpeg" or ".png").ToList();
        TxtEvFotoVuoto.Visibility = file.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (file.Count == 0) return;
        string visto = _evVisto;
        var miniature = await Task.Run(() => file.Select(f => BitmapHelper.CaricaThumbnail(f, 192)).OfType<BitmapImage>().ToList());
        // Nel frattempo puo' essere stato aperto un altro evento: le sue foto non si mescolano.
        if (!string.Equals(visto, _evVisto, StringComparison.OrdinalIgnoreCase)) return;
        PnlEvFoto.Children.Clear();
        foreach (var m in miniature)
            PnlEvFoto.Children.Add(new Image { Source = m, Height = 96, Margin = new Thickness(0, 0, 8, 8) });
    }

    /// <summary>
    /// Rilegge elenco e totali degli eventi. Col dettaglio sull'evento in corso
    /// (<see cref="_evSessioneTrovata"/>, letto subito) il dettaglio resta su quello; poi i dati su
    /// disco si rileggono in sottofondo, un evento alla volta.
    /// </summary>
    private async Task CaricaTotaliEventiIndexedDbAsync()
    {
        bool sessione = _evSessioneTrovata;
        _evDisco.Clear();
        _evVoci = BuildEventiList();
        if (sessione && !string.IsNullOrEmpty(_nomeEventoCorrente)) _evVisto = _nomeEventoCorrente;
        else if (!_evVoci.Any(x => string.Equals(x.Nome, _evVisto, StringComparison.OrdinalIgnoreCase)))
            _evVisto = _evVoci.FirstOrDefault()?.Nome ?? "";
        BuildEvLista();
        RefreshEvDetail();
        foreach (var v in _evVoci.Where(x => x.Cartella != null).ToList())
            _evDisco[v.Nome] = await Task.Run(() => LeggiDisco(v.Cartella!));
        RefreshEvTotale();
        RefreshEvDetail();
    }

    // ─── copia su chiavetta ed eliminazione ──────────────────────

    /// <summary>I lavori di un evento, con gli indirizzi delle foto gia' condivise col QR.</summary>
    private IEnumerable<LavoroEvento> LavoriEvento(EventStore.EventoMeta evento) => UsbExportService.Lavori(evento, _qrDB);

    /// <summary>I nomi degli eventi coinvolti: quelli passati o, senza, quelli scelti.</summary>
    private List<string> NomiInScope(IEnumerable<string>? nomi) => (nomi ?? _statSel).ToList();

    /// <summary>I lavori degli eventi che esistono su disco, con le sole foto che ci sono ancora.</summary>
    private IEnumerable<LavoroEvento> SoloEsistenti(IEnumerable<string> nomi)
    {
        foreach (var l in ScopeEventi(nomi).SelectMany(LavoriEvento))
        {
            var foto = l.Foto.Where(f => File.Exists(f.Src)).ToList();
            if (foto.Count > 0)
                yield return l with { Foto = foto };
        }
    }

    /// <summary>Un evento chiuso con la cartella su questo PC: il solo di cui si possono togliere le foto.</summary>
    private bool IsLocale(string nome)
        => !string.Equals(nome, _nomeEventoCorrente, StringComparison.OrdinalIgnoreCase)
           && Directory.Exists(EventStore.CartellaEvento(nome));

    /// <summary>Elenca nelle statistiche i lavori degli eventi scelti: chi copia vede su che cosa si lavora.</summary>
    private void MostraLavorazioneInStatistiche()
    {
        _jobs.Clear();
        _jobs.AddRange(SoloEsistenti(NomiInScope(null)));
        AggiornaStatsSezioni();
    }

    /// <summary>L'elenco dei lavori del tipo scelto in <see cref="_tabJobSel"/>.</summary>
    private void AggiornaStatsSezioni()
    {
        PnlStatLavori.Children.Clear();
        foreach (var l in _jobs.Where(l => _tabJobSel == 2 || l.Originali == (_tabJobSel == 0)))
            PnlStatLavori.Children.Add(new TextBlock
            {
                Text = $"{l.Evento} · {(l.Originali ? T("Solo originali") : T("Solo elaborate"))} · {l.Foto.Count} · {Fmt(l.Dim)}",
                Foreground = Brushes.White, Margin = new Thickness(0, 2, 0, 2),
            });
    }

    /// <summary>
    /// Dopo la copia la chiavetta dev'essere ancora collegata perche' i file vi siano davvero; se
    /// e' sparita e la verifica e' obbligatoria, la copia non e' riuscita.
    /// </summary>
    private static Task VerificaEject(string root, bool obbligatoria) => Task.Run(() =>
    {
        if (Directory.Exists(root)) return;
        AppLogger.Warn("USB: chiavetta scollegata dopo la copia: " + root);
        if (obbligatoria) throw new IOException("chiavetta scollegata: " + root);
    });

    /// <summary>
    /// Chiude l'evento in corso e prepara il prossimo (vuoto = nessuno): lo storico tiene i
    /// contatori dell'evento uscente, che si azzerano anche su disco. Vero se la chiusura e' riuscita.
    /// </summary>
    private Task<bool> ChiudiSessioneCoreAsync(string prossimo)
    {
        try
        {
            SalvaEventoNelloStorico();
            AzzeraContatoriEvento();
            SalvaContatoriEvento();
            AppLogger.Info($"evento chiuso: \"{_nomeEventoCorrente}\" → \"{prossimo}\"");
            _nomeEventoCorrente = prossimo;
            _eventoIdCorrente = "";
            _eventoDataInizio = null;
            _sessioneInizio = null;
            _session.NomeEvento = prossimo;
            _session.CartellaOut = string.IsNullOrEmpty(prossimo) ? "" : EventStore.CartellaEvento(prossimo);
            AppPaths.ScriviAtomico(LastEventNameFile, prossimo);
            ScriviMetaEvento();
            AggiornaBtnConfermaEvento();
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("chiusura evento fallita: " + ex.Message);
            return Task.FromResult(false);
        }
    }

    /// <summary>Da quanto e' aperto l'evento in corso, nella riga della scheda "elimina"; vuota senza sessione.</summary>
    private void AggiornaMinuteriaTxt()
        => _minuteria.Text = _sessioneInizio is { } inizio
            ? string.Format(T("Evento aperto da {0} min"), (int)(DateTime.Now - inizio).TotalMinutes)
            : "";
}
