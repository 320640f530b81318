using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using OpenCvSharp;
using Window = System.Windows.Window;
using Photobooth.Services;

namespace Photobooth;

/// <summary>
/// Finestra principale dell'app.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Normalizza il nome dell'evento in un nome file pulito: niente accenti,
    /// caratteri non alfanumerici sostituiti da '-', tronco a 60 caratteri.
    /// </summary>
    private static string SlugEvento(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "evento";
        var x = s.Trim().ToLowerInvariant();
        // Togli gli accenti (normalizza e filtra i caratteri combinanti).
        x = new string(x.Normalize(System.Text.NormalizationForm.FormD)
                        .Where(c => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) !=
                                    System.Globalization.UnicodeCategory.NonSpacingMark)
                        .ToArray());
        x = System.Text.RegularExpressions.Regex.Replace(x, "[^a-z0-9]+", "-");
        x = x.Trim('-');
        // A name made only of symbols, e.g. "!!!", turns into an empty string after trimming the
        // dashes and falls back to "evento".
        if (x.Length == 0) x = "evento";
        // The cut comes after the trim, so a dash at position 60 can stay at the end of the
        // result.
        return x.Length > 60 ? x[..60] : x;
    }

    /// <summary>
    /// Chiave stabile dell'evento corrente: slug + data di creazione.
    /// </summary>
    private static string ChiaveEvento(string nome, DateTime data)
        => SlugEvento(nome) + "-" + data.ToString("yyyyMMdd");

    /// <summary>
    /// Scrive (atomico) le proprieta' dell'evento corrente: chiave stabile,
    /// nome mostrato e data di creazione.
    /// </summary>
    private void ScriviMetaEvento()
    {
        try
        {
            var o = new System.Text.Json.Nodes.JsonObject
            {
                [Photobooth.Services.EventStore.JsonEventoId]    = _eventoIdCorrente,
                [Photobooth.Services.EventStore.JsonEventoNome]  = _nomeEventoCorrente,
                [Photobooth.Services.EventStore.JsonEventoData]  = _eventoDataInizio?.ToString(Photobooth.Services.EventStore.FormatoMeta) ?? "",
            };
            ScriviFileAtomico(EventoMetaFile, o.ToJsonString());
        }
        catch (Exception ex)
        {
            AppLogger.Silent(Strings.L("meta scrittura fallita", "metadata write failed"), ex);
        }
    }

    /// <summary>
    /// Rilegge il file scritto in <see cref="ScriviMetaEvento"/>, quando c'e': chiave e data
    /// di inizio dell'evento in corso.
    /// </summary>
    private void LeggiMetaEvento()
    {
        try
        {
            if (!File.Exists(EventoMetaFile)) return;
            var o = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(EventoMetaFile))?.AsObject();
            if (o == null) return;
            _eventoIdCorrente = o[Photobooth.Services.EventStore.JsonEventoId]?.GetValue<string>() ?? "";
            if (DateTime.TryParseExact(o[Photobooth.Services.EventStore.JsonEventoData]?.GetValue<string>() ?? "",
                    Photobooth.Services.EventStore.FormatoMeta,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var d))
                _eventoDataInizio = d;
        }
        catch (Exception ex)
        {
            AppLogger.Silent(Strings.L("meta lettura fallita", "metadata read failed"), ex);
        }
    }

    /// <summary>
    /// Invia al web il riepilogo dell'evento corrente. Con
    /// <paramref name="waitSync"/> attende l'invio al massimo 2 s.
    /// </summary>
    private void InviaRiepilogoEventoWeb(bool waitSync = false)
    {
        if (string.IsNullOrEmpty(_chiaveLicenza)) return;     // senza licenza nulla si puo' scrivere
        if (string.IsNullOrEmpty(_eventoIdCorrente)) return;  // evento senza id stabile

        // The AI total counts effect credits plus background uses; the values are copied into
        // locals before Task.Run so later counter resets do not change what is sent.
        var aiTot = _effettiEvento.Values.Sum() + _sfondoEvento;
        var foto = _fotoScattate;
        var stampe = _contatoreStampe;
        var (nome, id) = (_nomeEventoCorrente ?? "", _eventoIdCorrente);
        var video = _videoEvento;
        // Seconds since the session began, or 0 when no session is open; ConfermaEvento sets _sessioneInizio
        // to null, so right after a switch the duration sent is 0.
        var durata = _sessioneInizio.HasValue ? (int)(DateTime.Now - _sessioneInizio.Value).TotalSeconds : 0;
        var dataInizio = _eventoDataInizio?.ToString(Photobooth.Services.EventStore.FormatoMeta) ?? DateTime.Now.ToString(Photobooth.Services.EventStore.FormatoMeta);

        // Nothing is sent when every counter is zero, so an empty event never creates a summary
        // online; best-shot and video-AI counters are not checked here.
        if (foto == 0 && stampe == 0 && aiTot == 0 && video == 0) return;

        var t = Task.Run(async () =>
        {
            if (!await Photobooth.Services.MenuWebSync.AggiornaEventoAsync(
                    _chiaveLicenza, id, nome, dataInizio, foto, stampe, aiTot, durata, video))
                AppLogger.Info($"evento-web: aggiornamento non riuscito (\"{nome}\")");
        });
        // Waits at most 2 s and swallows any failure, so a slow or failed upload never blocks the
        // caller past that limit; without waitSync the call does not wait at all.
        if (waitSync) { try { t.Wait(TimeSpan.FromSeconds(2)); } catch { } }
    }

    /// <summary>
    /// Il riepilogo degli eventi della licenza, online: vi si scrivono i conteggi dell'evento
    /// corrente (<see cref="i"/>); con <paramref name="waitSync"/> si attende l'invio al massimo 2 s.
    /// </summary>
    private void VistaCatalogoLicenze(bool waitSync) => InviaRiepilogoEventoWeb(waitSync);

    private void BtnConfermaEvento_Click(object sender, RoutedEventArgs e) => ConfermaEvento();

    private void TxtNomeEvento_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter || e.Key == Key.Return) ConfermaEvento();
    }

    private void TxtNomeEvento_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Evento rinominato: una grafica caricata a mano per il nome precedente
        // non deve seguire il nome digitato ora.
        _corniceAMano = _sfondiAMano = false;
        AggiornaBtnConfermaEvento();
    }

    private void AggiornaBtnConfermaEvento()
    {
        if (BtnConfermaEvento == null || TxtNomeEvento == null) return;
        var testo = TxtNomeEvento.Text.Trim();
        // Same name, ignoring case, as the current event: the confirm button is hidden, matching
        // the early return in ConfermaEvento.
        var uguale = testo.Length > 0 && testo.Equals(_nomeEventoCorrente, StringComparison.OrdinalIgnoreCase);
        // The button reads "Resume" when the name appears in the history or its event folder
        // already exists; the history file is read on every text change.
        var stored = testo.Length > 0 && !uguale && (EventoInStorico(testo) || Directory.Exists(Photobooth.Services.EventStore.CartellaEvento(testo)));
        BtnConfermaEvento.Visibility = (uguale || testo.Length == 0) ? Visibility.Collapsed : Visibility.Visible;
        BtnConfermaEvento.Content = Strings.L(stored ? "Riprendi evento" : "Conferma", stored ? "Resume event" : "Confirm");
    }

    /// <summary>
    /// Esiste nello storico una voce con questo nome di evento?
    /// </summary>
    private bool EventoInStorico(string testo)
    {
        try
        {
            if (!File.Exists(EventiStoriaFile)) return false;
            var arr = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(EventiStoriaFile))?.AsArray();
            if (arr == null) return false;
            foreach (var n in arr)
                if (n is System.Text.Json.Nodes.JsonObject o
                    && (o["evento"]?.GetValue<string>() ?? "").Equals(testo, StringComparison.OrdinalIgnoreCase))
                    return true;
        }
        catch (Exception ex) { AppLogger.Silent(Strings.L("storia lettura fallita", "history read failed"), ex); }
        return false;
    }

    private void ConfermaEvento()
    {
        var testoInput = TxtNomeEvento.Text.Trim();
        if (string.IsNullOrEmpty(testoInput)) return;

        // Stesso nome dell'evento corrente: nulla da fare.
        if (testoInput.Equals(_nomeEventoCorrente, StringComparison.OrdinalIgnoreCase)) return;

        // Salva nello storico l'evento uscente prima di azzerare i contatori.
        SalvaEventoNelloStorico();

        AzzeraContatoriEvento();

        // Se il nome e' gia' nello storico, i contatori ripartono da li'.
        var dataStorico = RiprendiEventoDaStorico(testoInput);
        var daCreare = !dataStorico.HasValue;
        SvuotaCodaStampa();

        _copieRichieste = 0;
        _sessioneInizio = null;
        // Identita' stabile: data del primo ingresso in questo evento.
        var dataEvento = dataStorico ?? DateTime.Now.Date;
        _eventoDataInizio = dataEvento;
        _eventoIdCorrente = ChiaveEvento(testoInput, dataEvento);
        ScriviMetaEvento();
        AggiornaContatoriStatistiche();
        AggiornaCreditiUi();

        BdrCodaGlobale.Visibility = Visibility.Collapsed;
        SalvaContatoriEvento();

        AppLogger.Info(Strings.L("evento confermato:", "event confirmed:") + $" \"{_nomeEventoCorrente}\" \u2192 \"{testoInput}\" [{_eventoIdCorrente}] " +
            (daCreare ? Strings.L("(nuovo)", "(new)") : $"{_fotoScattate}{Strings.L(" foto, ", " photos, ")}{_contatoreStampe}{Strings.L(" stampe, ", " prints, ")}{_creditiEvento}{Strings.L(" crediti AI", " AI credits")}"));

        // The current name changes only after the log line, which shows the old name and then the
        // new one, and after SalvaEventoNelloStorico has stored the outgoing event under its old name.
        _nomeEventoCorrente = testoInput;
        try { Photobooth.Services.AppPaths.ScriviAtomico(LastEventNameFile, testoInput); }
        catch (Exception ex) { AppLogger.Silent(Strings.L("key cache nome evento", "event name cache key"), ex); }
        AggiornaBtnConfermaEvento(); // il box resta al nome appena confermato: conferma nascosta

        _session.NomeEvento = testoInput;
        _session.CartellaOut = Photobooth.Services.EventStore.CartellaEvento(testoInput);

        // Scarico la grafica collegata a questo evento nel web.
        ApplicaGraficaEvento(testoInput);

        // Una grafica sparita dall'evento non deve restare in uso.
        if (!_corniceAMano && Photobooth.Services.EventStore.CorniceSparita(testoInput))
        {
            // Returns before the status text, leaving the fallback message on screen.
            AppLogger.Warn(Strings.L("grafica evento", "event graphic") + $" \"{testoInput}\"" + Strings.L(": cornice sparita, torno a nessuna", ": frame missing, falling back to none"));
            MostraMessaggioEvento(Strings.L("Niente cornice: grafica non raggiungibile","No frame: graphic unreachable"));
            return;
        }

        string textFull = daCreare ? Traduci(Directory.Exists(_session.CartellaOut) ? Strings.K_CACHE : Strings.K_NEW)
            : $"{Traduci(Strings.K_CACHE)} · {Traduci(Strings.K_PRESS)}: {_fotoScattate} · {Traduci(Strings.K_PRINT)}: {_contatoreStampe}";
        MostraMessaggioEvento(textFull);
    }

    /// <summary>
    /// Applica la grafica (cornice e sfondi) collegata all'evento, quando il
    /// servizio la restituisce. Quella scelta a mano non viene toccata; se non
    /// arriva risposta non si cancella nulla.
    /// </summary>
    private void ApplicaGraficaEvento(string testo)
    {
        try
        {
            var (cornice, sfondi) = Photobooth.Services.EventStore.GraficaEvento(testo);
            // Both null means no answer, so the current graphics stay; an empty frame string means
            // the event has no frame, which is not the same as no answer.
            if (cornice == null && sfondi == null) return; // voce non trovata / offline

            if (cornice != null && !_corniceAMano)
            {
                if (cornice.Length == 0)
                    RimuoviCornicePerSessioneLibera();
                else
                    ImpostaCorniceInSession(cornice);
            }

            int n = 0;
            if (sfondi != null && !_sfondiAMano)
            {
                // Only as many background slots as the session has are filled, e.g. 3 slots and 5
                // URLs update slots 0 to 2.
                for (int i = 0; i < Math.Min(_session.SfondiPercorso.Length, sfondi.Length); i++)
                {
                    var u = sfondi[i];
                    if (string.IsNullOrEmpty(u)) continue;
                    if (SfondoGiaInSessione(u)) continue; // gia' a casa, identico
                    var loc = ImportaSfondoEvento(u, Strings.L("sfondo evento", "event background"));
                    _session.SfondiPercorso[i] = loc;
                    System.IO.File.WriteAllText(FileMemoriaSfondo(i), loc);
                    n++;
                }
                // Refreshes only when at least one slot changed.
                if (n > 0) AggiornaOverlaySfondi();
            }

            AppLogger.Info(Strings.L("grafica evento", "event graphic") + $" \"{testo}\"" + Strings.L(": cornice=", ": frame=") + (_corniceAMano ? Strings.L("in attesa", "pending") : (cornice == null ? Strings.L("non toccata", "unchanged") : cornice.Length == 0 ? Strings.L("nessuna", "none") : System.IO.Path.GetFileName(cornice))) + Strings.L(", sfondi=", ", backgrounds=") + (_sfondiAMano ? Strings.L("in attesa","pending") : n.ToString()));
        }
        catch (Exception ex)
        {
            AppLogger.Warn(Strings.L("grafica evento non scaricata", "event graphic not downloaded") + $" \"{testo}\"" + Strings.L(": ", ": ") + ex.Message);
        }
    }

    private void ApriStatistiche_Click(object sender, RoutedEventArgs e) => ApriStatistiche(null);

    /// <summary>
    /// Salva nello storico dell'evento i contatori della sessione corrente.
    /// Se non ci sono variazioni non scrive nulla.
    /// </summary>
    private void SalvaEventoNelloStorico()
    {
        if (string.IsNullOrEmpty(_nomeEventoCorrente)) return;
        var creditiEffetto = _effettiEvento.Values.Sum();
        // Zero counters write nothing, so an event that was opened but not used leaves no entry;
        // best-shot, video-AI and spent credits alone do not count as activity.
        if (_contatoreStampe == 0 && creditiEffetto == 0 && _sfondoEvento == 0 && _fotoScattate == 0 && _videoEvento == 0) return; // nulla da tracciare

        var entry = new System.Text.Json.Nodes.JsonObject
        {
            [Photobooth.Services.EventStore.JsonEventoNome] = _nomeEventoCorrente!,
            [Photobooth.Services.EventStore.JsonEventoAperto] = DateTime.Now.ToString(Photobooth.Services.EventStore.FormatoMinuto),
            [Photobooth.Services.EventStore.JsonEventoData] = (_eventoDataInizio ?? DateTime.Now.Date).ToString(Photobooth.Services.EventStore.FormatoMeta),
            [Photobooth.Services.EventStore.JsonEventoFoto] = _fotoScattate,
            [Photobooth.Services.EventStore.JsonEventoStampe] = _contatoreStampe,
            [Photobooth.Services.EventStore.JsonEventoAi] = creditiEffetto,
            [Photobooth.Services.EventStore.JsonEventoSfondo] = _sfondoEvento,
            [Photobooth.Services.EventStore.JsonEventoBest] = _bestShotEvento,
            [Photobooth.Services.EventStore.JsonEventoVideo] = _videoEvento,
            [Photobooth.Services.EventStore.JsonEventoVideoAi] = _videoAiEvento,
            [Photobooth.Services.EventStore.JsonEventoCreditiAi] = _creditiSpesiEvento,
            [Photobooth.Services.EventStore.JsonEventoEffetti] = new System.Text.Json.Nodes.JsonObject(_effettiEvento.Select(kv => new KeyValuePair<string, System.Text.Json.Nodes.JsonNode?>(kv.Key, kv.Value)))
        };
        // Il nome si rilegge anche come "evento" (U, RimuoviDaLocalEvents) e "Nome" (BuildEventiList),
        // la data come "Data" (BuildEventiList).
        entry["evento"] = _nomeEventoCorrente;
        entry["Nome"] = _nomeEventoCorrente;
        entry["Data"] = entry[Photobooth.Services.EventStore.JsonEventoData]?.GetValue<string>();

        System.Text.Json.Nodes.JsonArray arr;
        try
        {
            if (File.Exists(EventiStoriaFile))
            {
                var root = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(EventiStoriaFile));
                arr = root?.AsArray() ?? new System.Text.Json.Nodes.JsonArray();
            }
            else
            {
                arr = new System.Text.Json.Nodes.JsonArray();
            }
        }
        catch
        {
            arr = new System.Text.Json.Nodes.JsonArray();
        }
        // The newest entry goes at the front, so trimming from the end keeps the 20 most recent;
        // duplicates are merged first so a merged entry is not counted twice against the limit.
        arr.Insert(0, entry);
        Photobooth.Services.EventStore.UnisciDoppioni(arr);
        while (arr.Count > 20) arr.RemoveAt(arr.Count - 1); // massimo 20 record nello storico
        // A failed write is ignored, yet the web summary is still sent below.
        try { ScriviFileAtomico(EventiStoriaFile, arr.ToJsonString()); } catch { }

        InviaRiepilogoEventoWeb(); // aggiorna il riepilogo evento sul web
    }

    /// <summary>
    /// Cerca nello storico le voci con quel nome, le toglie dal file e ne somma
    /// i contatori a quelli correnti. Restituisce la data d'inizio dell'evento
    /// (oggi se la voce non la porta), <c>null</c> se il nome e' nuovo.
    /// </summary>
    private DateTime? RiprendiEventoDaStorico(string testo)
    {
        try
        {
            if (!File.Exists(EventiStoriaFile)) return null;
            var arr = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(EventiStoriaFile))?.AsArray();
            if (arr == null) return null;

            var acc = new System.Text.Json.Nodes.JsonObject();
            bool trovato = false;
            // Raccogli tutte le voci col nome, sommale in acc e toglile dallo storico.
            for (int i = arr.Count - 1; i >= 0; i--)
            {
                if (arr[i] is System.Text.Json.Nodes.JsonObject o
                    && Photobooth.Services.EventStore.TestoVoce(o, Photobooth.Services.EventStore.JsonEventoNome).Equals(testo, StringComparison.OrdinalIgnoreCase))
                {
                    Photobooth.Services.EventStore.SommaInVoce(acc, o);
                    arr.RemoveAt(i);
                    trovato = true;
                }
            }
            if (!trovato) return null;

            // The file is rewritten without the matched entries before the counters are added; SalvaEventoNelloStorico
            // later puts back a single entry holding the summed totals, so nothing is counted
            // twice.
            ScriviFileAtomico(EventiStoriaFile, arr.ToJsonString());
            _fotoScattate       += Photobooth.Services.EventStore.NumeroVoce(acc, Photobooth.Services.EventStore.JsonEventoFoto);
            _contatoreStampe    += Photobooth.Services.EventStore.NumeroVoce(acc, Photobooth.Services.EventStore.JsonEventoStampe);
            _creditiEvento += Photobooth.Services.EventStore.NumeroVoce(acc, Photobooth.Services.EventStore.JsonEventoAi);
            _sfondoEvento       += Photobooth.Services.EventStore.NumeroVoce(acc, Photobooth.Services.EventStore.JsonEventoSfondo);
            _bestShotEvento     += Photobooth.Services.EventStore.NumeroVoce(acc, Photobooth.Services.EventStore.JsonEventoBest);
            _videoEvento        += Photobooth.Services.EventStore.NumeroVoce(acc, Photobooth.Services.EventStore.JsonEventoVideo);
            _videoAiEvento      += Photobooth.Services.EventStore.NumeroVoce(acc, Photobooth.Services.EventStore.JsonEventoVideoAi);
            _creditiSpesiEvento += Photobooth.Services.EventStore.NumeroVoce(acc, Photobooth.Services.EventStore.JsonEventoCreditiAi);
            if (acc[Photobooth.Services.EventStore.JsonEventoEffetti] is System.Text.Json.Nodes.JsonObject eo)
                foreach (var kv in eo)
                    _effettiEvento[kv.Key] = _effettiEvento.GetValueOrDefault(kv.Key) + Photobooth.Services.EventStore.NumeroVoce(eo, kv.Key);
            // The returned date becomes the event's stable id through A(), so a resumed event
            // keeps the id of its first entry; only when the merged entries carry no start date
            // does the id fall back to today.
            return Photobooth.Services.EventStore.DataInizioVoce(acc) ?? DateTime.Now.Date;
        }
        catch (Exception ex)
        {
            AppLogger.Warn(Strings.L("storia caricamento fallito", "history load failed") + $" \"{testo}\"" + Strings.L(": ", ": ") + ex.Message);
            return null;
        }
    }

    private void SalvaContatoriEvento()
    {
        try
        {
            // Plain writes and not atomic ones, except the effects JSON.
            File.WriteAllText(PrintCountFile, _contatoreStampe.ToString());
            File.WriteAllText(AiEventoCountFile, _creditiEvento.ToString());
            File.WriteAllText(SfondoEventoFile, _sfondoEvento.ToString());
            File.WriteAllText(BestShotEventoFile, _bestShotEvento.ToString());
            File.WriteAllText(FotoEventoFile, _fotoScattate.ToString());
            File.WriteAllText(VideoEventoFile, _videoEvento.ToString());
            File.WriteAllText(VideoAiEventoFile, _videoAiEvento.ToString());
            File.WriteAllText(CreditiSpesiEventoFile, _creditiSpesiEvento.ToString());
            ScriviFileAtomico(EffettiEventoFile, System.Text.Json.JsonSerializer.Serialize(_effettiEvento));
        }
        catch (Exception ex)
        {
            AppLogger.Silent(Strings.L("scrittura contatori fallita", "counter write failed"), ex);
        }
    }

    private void RicaricaStoricoEvento()
    {
        // 1) Fonde i doppioni nel file storico; scrive e logga solo se qualcosa
        //    e' cambiato.
        try
        {
            if (File.Exists(EventiStoriaFile))
            {
                var root = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(EventiStoriaFile));
                if (root is System.Text.Json.Nodes.JsonArray arr)
                {
                    int merged = Photobooth.Services.EventStore.UnisciDoppioni(arr);
                    if (merged > 0)
                    {
                        ScriviFileAtomico(EventiStoriaFile, arr.ToJsonString());
                        AppLogger.Info(Strings.L("storia: voci fuse", "history: merged entries") + $" {merged}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn(Strings.L("storia: merge fallito", "history: merge failed") + $": {ex.Message}");
        }

        // 2) Riprende dallo storico i contatori dell'evento corrente.
        if (string.IsNullOrEmpty(_nomeEventoCorrente)
            || !RiprendiEventoDaStorico(_nomeEventoCorrente).HasValue) return;

        SalvaContatoriEvento();
        AppLogger.Info(Strings.L("storia: ricaricata per", "history: reloaded for") + $" \"{_nomeEventoCorrente}\" (fuse with disk file)");
    }

    /// <summary>
    /// Se lo storico ha raggiunto un multiplo di cinque voci non ancora
    /// proposto, mostra l'avviso di archiviazione: la scelta resta
    /// dell'operatore.
    /// </summary>
    private void ProponiArchiviazioneStorico()
    {
        try
        {
            if (!File.Exists(EventiStoriaFile)) return;
            var n = (System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(EventiStoriaFile)) as System.Text.Json.Nodes.JsonArray)?.Count ?? 0;
            if (n < 5) return;
            // Rounds down to a multiple of five, e.g. 13 entries give 10 and 17 give 15; the
            // warning comes back only once the count passes a multiple it has not shown yet.
            var soglia = n / 5 * 5;
            var letta = 0;
            try
            {
                if (File.Exists(ArchiviaAvvisoFile) && int.TryParse(File.ReadAllText(ArchiviaAvvisoFile).Trim(), out var s)) letta = s;
            }
            catch { }
            // The value stored by ChiudiAvvisoArchiviazione is the threshold that was dismissed or acted on; an
            // unreadable or missing file counts as 0, so the warning can show again.
            if (letta >= soglia) return; // questa soglia e' gia' stata proposta

            _archiviazioneSogliaCorrente = soglia;
            if (TxtArchiviazioneTitolo != null) TxtArchiviazioneTitolo.Text = Strings.L("Storia eventi cliente piena","Client event history is full");
            if (TxtArchiviazioneMsg != null) TxtArchiviazioneMsg.Text = Strings.L($"Ci sono {n} eventi registrati sul cloud. Archiviare alleggerisce l'app e accelera l'avvio.", $"{n} events are recorded on the cloud. Archiving lightens the app and speeds up startup.");
            if (BtnArchiviazioneApri != null) BtnArchiviazioneApri.Content = Strings.L("▶  Archivia","▶  Archive");
            if (BtnArchiviazioneIgnora != null) BtnArchiviazioneIgnora.Content = Strings.L("Non ora","Not now");
            if (OverlayArchiviazione != null) OverlayArchiviazione.Visibility = Visibility.Visible;
        }
        catch (Exception ex) { AppLogger.Silent(Strings.L("avviso archiviazione fallito", "archive warning failed"), ex); }
    }

    private void ChiudiAvvisoArchiviazione()
    {
        if (OverlayArchiviazione != null) OverlayArchiviazione.Visibility = Visibility.Collapsed;
        try { File.WriteAllText(ArchiviaAvvisoFile, _archiviazioneSogliaCorrente.ToString()); }
        catch (Exception ex) { AppLogger.Silent(Strings.L("scrittura anti-avviso fallita", "anti-warning write failed"), ex); }
    }

    // Apre in Esplora risorse la cartella che contiene gli eventi, poi chiude
    // l'avviso.
    private void BtnArchiviazioneApri_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dir = System.IO.Path.GetDirectoryName(_session.CartellaOut) ?? _session.CartellaOut;
            if (System.IO.Directory.Exists(dir))
                Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
        }
        catch (Exception ex) { AppLogger.Silent(Strings.L("apertura cartella storico fallita", "open history folder failed"), ex); }
        ChiudiAvvisoArchiviazione();
    }

    private void BtnArchiviazioneIgnora_Click(object sender, RoutedEventArgs e) => ChiudiAvvisoArchiviazione();

    private void OverlayArchiviazione_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) => ChiudiAvvisoArchiviazione();

    private void BtnChiudiStatistiche_Click(object sender, RoutedEventArgs e) => OverlayStatistiche.Visibility = Visibility.Collapsed;

    private void BtnMaxEffettiMeno_Click(object sender, RoutedEventArgs e)
    {
        var val = int.TryParse(TxtMaxEffetti?.Text, out var v) ? v : AppConfig.MaxEffettiPerFoto;
        // Clamped to 0–20; text that is not a number falls back to the configured value.
        var newVal = Math.Max(0, val - 1);
        if (TxtMaxEffetti != null) TxtMaxEffetti.Text = newVal.ToString();
        AppConfig.MaxEffettiPerFoto = newVal;
    }

    private void BtnMaxEffettiPiu_Click(object sender, RoutedEventArgs e)
    {
        var val = int.TryParse(TxtMaxEffetti?.Text, out var v) ? v : AppConfig.MaxEffettiPerFoto;
        var newVal = Math.Min(20, val + 1);
        if (TxtMaxEffetti != null) TxtMaxEffetti.Text = newVal.ToString();
        AppConfig.MaxEffettiPerFoto = newVal;
    }

    private static System.Windows.Media.SolidColorBrush PennelloDaHex(string hex)
        => new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));

    // Export statistiche: elaborato attivo, originale spento.
    private void SelezionaExportElaborato()
    {
        _exportElab = true;
        _exportOrig = false;
        ImpostaBtnSel(BtnStatElab, _exportElab, Strings.L("📤 Elaborato", "📤 Processed"));
        ImpostaBtnSel(BtnStatOrig, _exportOrig, Strings.L("🖼️ Originale", "🖼️ Original"));
        if (PnlStatExportProg != null) PnlStatExportProg.Visibility = Visibility.Collapsed;
        AbilitaTastiEsportazione(true);
    }
}
