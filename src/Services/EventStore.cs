using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Photobooth.Services
{
    /// <summary>
    /// Cartelle eventi sotto <c>Documenti → Partybooth AI → Eventi → {nome evento}</c>.
    ///
    /// Ogni cartella evento contiene <c>_meta.json</c> con metadati (grafica, contatori,
    /// proiezione) e una cartella <c>originali/</c> con i PNG originali.
    /// </summary>
    public static partial class EventStore
    {
        private const string MetaFileName = "_meta.json";
        private const string OriginaliSubdir = "originali";
        private const string RootFolderName = "Partybooth AI";
        private const string CorniceSubdir = "cornice";
        private const string SfondiSubdir = "sfondi";

        /// <summary>Estensione del backup del libro, che l'esportazione su USB salta.</summary>
        public const string ShadowBookExt = ".libro.jpg";

        /// <summary>Contatori che si sommano quando si uniscono voci dello storico.</summary>
        private static readonly string[] ContatoriStorico =
        {
            apa.bgt.hm(), apa.bgt.hN(), apa.bgt.hn(), apa.bgt.hO(),
            apa.bgt.iC(), apa.bgt.ic(), apa.bgt.ho(), apa.bgt.hP(),
        };

        /// <summary>
        /// Sposta in Cestino (non cancella definitivamente) una cartella evento intera: è
        /// l'unica via con cui la schermata di gestione può eliminare un evento, e accetta
        /// solo percorsi sotto <c>Documenti\Partybooth AI\Eventi</c> — non può essere usata
        /// per cestinare altro.
        /// </summary>
        public static bool EliminaEvento(EventoMeta evento, out string errore)
        {
            errore = "";
            var cartella = evento.Cartella;
            // A missing or unnamed folder counts as already deleted, so callers get success
            // without any shell call.
            if (string.IsNullOrEmpty(cartella) || !Directory.Exists(cartella))
                return true;
            // The root is resolved and ends with a separator, so a sibling such as "Eventi2" never
            // passes the prefix test.
            var radice = Path.GetFullPath(EventiRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var bersaglio = Path.GetFullPath(cartella).TrimEnd(Path.DirectorySeparatorChar);
            // The length check refuses the events root itself: only a subfolder strictly inside it
            // may be moved to the Recycle Bin.
            if (!bersaglio.StartsWith(radice, StringComparison.OrdinalIgnoreCase) || bersaglio.Length <= radice.Length)
            {
                errore = "Eliminazione annullata: percorso fuori dalla cartella eventi.";
                return false;
            }
            // SHFileOperation reads pFrom as a list ended by a double NUL; the marshaller adds one
            // NUL and this adds the other.
            if (!InviaAlCestino(bersaglio + '\0', out errore)) return false;
            // The shell can report success while the folder is still in place, so the result is
            // checked on disk.
            if (Directory.Exists(bersaglio))
            {
                errore = "Eliminazione non completata: la cartella evento esiste ancora.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sposta in Cestino (non cancella definitivamente) tutti i file passati in un'unica
        /// operazione. Restituisce false se un percorso è fuori dalla radice o se
        /// l'operazione non riesce.
        /// </summary>
        public static bool FileNelCestino(IEnumerable<string> files, out string errore,
            string? dentroA = null)
        {
            errore = "";
            // Only files that exist are kept, resolved to full paths and deduplicated without
            // regard to case, so the same file is never listed twice in one operation.
            var esistenti = files.Where(File.Exists).Select(Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // An empty list, or one whose files are all already gone, counts as success.
            if (esistenti.Count == 0) return true;
            // Contenimento sui percorsi risolti (non sulla stringa): senza il Path.GetFullPath
            // sulla radice, "Eventi2\..." supererebbe un controllo basato solo su StartsWith.
            var radice = Path.GetFullPath(dentroA ?? EventiRoot).TrimEnd(Path.DirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            // One path outside the root cancels the whole batch before anything is moved.
            if (esistenti.Any(f => !f.StartsWith(radice, StringComparison.OrdinalIgnoreCase)))
            {
                errore = "Eliminazione annullata: percorso fuori dalla cartella eventi.";
                return false;
            }
            // Paths are joined with NUL separators into a single list, so every file goes to the
            // Recycle Bin in one shell call.
            if (!InviaAlCestino(string.Join('\0', esistenti) + '\0', out errore)) return false;
            // If even one file survives, the call reports failure although the others may already
            // be in the Recycle Bin.
            if (esistenti.Any(File.Exists))
            {
                errore = "Eliminazione non completata: alcuni file esistono ancora.";
                return false;
            }
            return true;
        }

        // FOF_ALLOWUNDO: è il cestino (ripristinabile), non una cancellazione definitiva.
        // FOF_NOCONFIRMATION/SILENT/NOERRORUI niente finestre native bloccanti: l'utente è già
        // passato per la conferma dell'app.
        private const uint FO_DELETE = 3;
        private const ushort FOF_SILENT = 0x0004;
        private const ushort FOF_NOCONFIRMATION = 0x0010;
        private const ushort FOF_ALLOWUNDO = 0x0040;
        private const ushort FOF_NOERRORUI = 0x0400;

        /// <summary>
        /// The field order must match the native SHFILEOPSTRUCT, because sequential layout maps
        /// fields by position.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(
            System.Runtime.InteropServices.LayoutKind.Sequential,
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            public nint hwnd;
            public uint wFunc;
            public string pFrom;
            public string? pTo;
            public ushort fFlags;
            [System.Runtime.InteropServices.MarshalAs(
                System.Runtime.InteropServices.UnmanagedType.Bool)]
            public bool fAnyOperationsAborted;
            public nint hNameMappings;
            public string? lpszProgressTitle;
        }

        [System.Runtime.InteropServices.DllImport("shell32.dll",
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT p);

        private static bool InviaAlCestino(string percorsiTerminatiDaNulCarattere, out string errore)
        {
            errore = "";
            var op = new SHFILEOPSTRUCT
            {
                wFunc = FO_DELETE,
                pFrom = percorsiTerminatiDaNulCarattere,
                fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI,
            };
            int risultato;
            try { risultato = SHFileOperation(ref op); }
            catch (Exception ex) { errore = ex.Message; return false; }
            // A nonzero return or an aborted flag both count as failure; the native code is shown
            // in the message.
            if (risultato != 0 || op.fAnyOperationsAborted)
            {
                errore = $"Cestino: operazione non completata, codice {risultato}";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Cartella radice di tutti gli eventi: <c>Documenti\Partybooth AI\Eventi</c>.
        /// Salva qui ogni evento creato, in subcartelle per nome.
        /// </summary>
        public static string EventiRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                apa.bgt.aan(), apa.bgt.aaO());

        /// <summary>Cartella di un evento specifico sapendone solo il nome.</summary>
        public static string CartellaEvento(string nomeEvento) =>
            Path.Combine(EventiRoot, Sanifica(nomeEvento));

        public static string CartellaOriginali(string cartellaEvento) =>
            Path.Combine(cartellaEvento, apa.bgt.aao());

        /// <summary>
        /// Crea (se serve) la cartella dell’evento + sotto-cartelle. Aggiunge il _meta
        /// minimo se non esiste. Ritorna il percorso finale.
        /// </summary>
        public static string AssicuraCartellaEvento(string nomeEvento)
        {
            var cartella = CartellaEvento(nomeEvento);
            // CreateDirectory does nothing if the folder exists, so calling this again on an
            // existing event is harmless.
            Directory.CreateDirectory(cartella);
            Directory.CreateDirectory(CartellaOriginali(cartella));
            // This writes a minimal meta only when none can be read, and keeps an existing one as
            // it is.
            AggiornaMeta(cartella, nomeEvento);
            return cartella;
        }

        /// <summary>
        /// Percorso del PNG originale per un certo scatto (se esiste). Accetta sia cartelle
        /// nuove <c>&lt;cartella-evento&gt;/originali</c> sia le vecchie <c>&lt;cartella-evento&gt;</c>
        /// per i file scattati prima del cambio struttura.
        /// </summary>
        public static string? TrovaOriginale(string cartellaEvento, string timestamp)
        {
            // Shots are looked up in the new subfolder first, then in the event folder itself for
            // older shots.
            var nome = apa.bgt.tQ() + timestamp + apa.bgt.B();
            var nuovo = Path.Combine(CartellaOriginali(cartellaEvento), nome);
            if (File.Exists(nuovo)) return nuovo;
            var vecchio = Path.Combine(cartellaEvento, nome);
            if (File.Exists(vecchio)) return vecchio;
            return null;
        }

        /// <summary>
        /// Chiamata dalla pipeline ad ogni nuovo scatto. Copia cornice + sfondi dentro
        /// la cartella evento (se non sono già lì) e incrementa il contatore, così la
        /// schermata Eventi mostra i numeri aggiornati.
        /// </summary>
        public static void IncrementaScatto(
            string cartellaEvento, string? cornice, string[] sfondi)
        {
            try
            {
                // A missing or unreadable meta is replaced with a fresh one named after the
                // folder, so the shot is still counted.
                var meta = Meta(cartellaEvento) ?? new EventoMeta { Nome = Path.GetFileName(cartellaEvento) };
                meta.TotaleScatti += 1;
                meta.UltimoScattoAt = DateTime.UtcNow;

                // Copia grafica nella cartella evento; se la copia fallisce resta
                // il nome già memorizzato per quello slot.
                meta.Cornice = CopiaGraficaEvento(
                    Path.Combine(cartellaEvento, apa.bgt.fe()),
                    cornice, meta.Cornice);
                // Background slots are numbered from 1 ("1", "2", ...), each in its own subfolder;
                // slot i falls back to the previous name at the same index.
                var precedenti = meta.Sfondi ?? Array.Empty<string>();
                meta.Sfondi = sfondi
                    .Select((s, i) => CopiaGraficaEvento(
                        Path.Combine(cartellaEvento, apa.bgt.aNo(), (i + 1).ToString()),
                        s, i < precedenti.Length ? precedenti[i] : null) ?? "")
                    .ToArray();

                ScriviMeta(cartellaEvento, meta);
            }
            catch (Exception ex)
            {
                // Errors are only logged: a failure here must not stop the shot pipeline.
                AppLogger.Silent("Eventstore incrementaScatto", ex);
            }
        }

        /// <summary>
        /// Grafica in vigore NELL'EVENTO corrente, per rispettare il vincolo "uguale in tutti
        /// gli scatti" anche dopo un riavvio. Ritorna null se l'evento non ha ancora meta:
        /// in quel caso la grafica dell'avvio resta quella da applicare normalmente.
        /// </summary>
        public static (string? cornice, string?[]? sfondi) GraficaEvento(string nomeEvento)
        {
            var cartella = CartellaEvento(nomeEvento);
            var meta = Meta(cartella);
            if (meta is null) return (null, null);
            var cornice = RisolviGrafica(Path.Combine(cartella, apa.bgt.fe()), meta.Cornice);
            // Each background slot becomes its path, "" for an empty slot, or null if the file is
            // missing.
            var sfondi = meta.Sfondi?.Select((s, i) =>
                RisolviGrafica(Path.Combine(cartella, apa.bgt.aNo(), (i + 1).ToString()), s))
                .ToArray<string?>();
            return (cornice, sfondi);
        }

        /// <summary>
        /// Vero se l'evento ha già una cornice memorizzata il cui file non esiste più
        /// nella cartella evento (spostato o eliminato).
        /// </summary>
        public static bool CorniceSparita(string nomeEvento)
        {
            try
            {
                var cartella = CartellaEvento(nomeEvento);
                var meta = Meta(cartella);
                return meta is not null
                    && !string.IsNullOrEmpty(meta.Cornice)
                    && !File.Exists(
                        Path.Combine(cartella, apa.bgt.fe(), Path.GetFileName(meta.Cornice)));
            }
            catch { return false; }
        }

        /// <summary>
        /// Copia una grafica nella cartella dell'evento mantenendo il nome. Se il file
        /// copiato lì è ancora identico all'origine (stessa dimensione e data di
        /// modifica) non ricopia niente. Ritorna il nome salvato, vuoto se la sorgente
        /// non esiste, o il corrente se la copia fallisce.
        /// </summary>
        private static string? CopiaGraficaEvento(string dir, string? origine, string? corrente)
        {
            try
            {
                if (string.IsNullOrEmpty(origine) || !File.Exists(origine))
                    return ""; // slot esplicitamente vuoto: nessuna sorgente
                var src = new FileInfo(origine);
                var dest = new FileInfo(Path.Combine(dir, src.Name));
                // Same size and same write time count as the same file; CopyTo keeps the source
                // write time, so an unchanged graphic is not copied again.
                if (!dest.Exists || dest.Length != src.Length
                    || dest.LastWriteTimeUtc != src.LastWriteTimeUtc)
                {
                    Directory.CreateDirectory(dir);
                    src.CopyTo(dest.FullName, overwrite: true);
                }
                return src.Name;
            }
            catch (Exception ex)
            {
                AppLogger.Silent("Eventstore copiaGrafica", ex);
                return corrente;
            }
        }

        /// <summary>
        /// Restituisce gli ultimi N eventi (default 5) ordinati per ultimo scatto
        /// o creazione.
        /// </summary>
        public static List<EventoMeta> UltimiEventi(int n = 5)
        {
            var lista = new List<EventoMeta>();
            try
            {
                if (!Directory.Exists(EventiRoot)) return lista;
                foreach (var dir in Directory.EnumerateDirectories(EventiRoot))
                {
                    // A folder with no readable meta still appears, using dates from the file
                    // system.
                    var meta = Meta(dir) ?? new EventoMeta
                    {
                        Nome = Path.GetFileName(dir),
                        CreatoAt = Directory.GetCreationTimeUtc(dir),
                        UltimoScattoAt = Directory.GetLastWriteTimeUtc(dir),
                    };
                    meta.Cartella = dir;
                    lista.Add(meta);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Silent("Eventstore ultimiEventi", ex);
            }
            // Events never shot are sorted by creation date; with n = 5 only the five most recent
            // are returned.
            return lista.OrderByDescending(e => e.UltimoScattoAt ?? e.CreatoAt)
                           .Take(n)
                           .ToList();
        }

        /// <summary>Tutti gli eventi in ordine cronologico (dal più recente). Per la schermata di gestione.</summary>
        public static List<EventoMeta> TuttiGliEventi() => UltimiEventi(int.MaxValue);

        /// <summary>Legge un campo numerico intero di una voce di storico; 0 se manca o non è un numero.</summary>
        public static int NumeroVoce(JsonObject voce, string campo)
            => voce[campo] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0;

        /// <summary>Legge un campo stringa di una voce di storico; vuoto se manca o non è una stringa.</summary>
        public static string TestoVoce(JsonObject voce, string campo)
            => voce[campo] is JsonValue v && v.TryGetValue<string>(out var s) ? s : apa.bgt.J();

        /// <summary>Data e ora di inizio letta da una voce dello storico: il formato visualizzato per primo, poi quello macchina.</summary>
        public static DateTime? DataInizioVoce(JsonObject voce)
        {
            var cultura = System.Globalization.CultureInfo.InvariantCulture;
            var stile = System.Globalization.DateTimeStyles.None;
            // The display format is tried before the machine format; if both fail, the result is
            // null.
            if (DateTime.TryParseExact(TestoVoce(voce, apa.bgt.IO()), apa.bgt.Io(), cultura, stile, out var visualizzata))
                return visualizzata;
            if (DateTime.TryParseExact(TestoVoce(voce, apa.bgt.hM()), apa.bgt.hl(), cultura, stile, out var macchina))
                return macchina;
            return null;
        }

        /// <summary>Aggiunge una voce allo storico accumulato di un tavolo: i numeri si sommano, la partecipazione si unisce, l'inizio più vecchio vince.</summary>
        public static void SommaInVoce(JsonObject dest, JsonObject voce)
        {
            // A counter that is missing or not a number counts as 0, so adding up the counters
            // never fails.
            foreach (var campo in ContatoriStorico)
                dest[campo] = NumeroVoce(dest, campo) + NumeroVoce(voce, campo);
            // Partecipazione: unione dei contatori per funzione, sommati
            // chiave per chiave.
            var uso = new JsonObject();
            // Usage groups from both entries are merged key by key: for example {a:2} and
            // {a:1,b:4} give {a:3,b:4}.
            foreach (var origine in new[] { dest[apa.bgt.ec()], voce[apa.bgt.ec()] })
                if (origine is JsonObject gruppi)
                    foreach (var gruppo in gruppi)
                        uso[gruppo.Key] = NumeroVoce(uso, gruppo.Key) + NumeroVoce(gruppi, gruppo.Key);
            dest[apa.bgt.ec()] = uso;
            // Data di inizio: la più vecchia, così il tavolo parte dalla prima
            // sessione.
            var daDest = DataInizioVoce(dest);
            var daVoce = DataInizioVoce(voce);
            // The earlier start wins; if only one entry has a start date, that date is kept; if
            // neither has one, the field is left as it is.
            var finale = daDest.HasValue ? (daVoce.HasValue && daVoce < daDest ? daVoce : daDest) : daVoce;
            if (finale is not null)
                dest[apa.bgt.IO()] = finale.Value.ToString(apa.bgt.Io());
        }

        /// <summary>
        /// Unifica in un'unica voce le voci dello stesso tavolo (stesso nome):
        /// i contatori si sommano e l'inizio più vecchio vince.
        /// Ritorna quante voci sono state assorbite.
        /// </summary>
        public static int UnisciDoppioni(JsonArray storia)
        {
            var unite = 0;
            for (var i = 0; i < storia.Count; i++)
            {
                if (storia[i] is not JsonObject principale) continue;
                var nome = TestoVoce(principale, apa.bgt.Fp());
                // This runs backward so that RemoveAt(j) does not shift the indexes still to be
                // visited; duplicates are folded into the first entry, and names are compared
                // without regard to case.
                for (var j = storia.Count - 1; j > i; j--)
                {
                    if (!(storia[j] is JsonObject doppione)
                        || !TestoVoce(doppione, apa.bgt.Fp()).Equals(nome, StringComparison.OrdinalIgnoreCase))
                        continue;
                    SommaInVoce(principale, doppione);
                    storia.RemoveAt(j);
                    unite++;
                }
            }
            return unite;
        }

        public static EventoMeta? Meta(string cartella) => LeggiMeta(cartella);

        /// <summary>
        /// Legge i metadati della cartella evento (o ne crea di nuovi), applica la
        /// modifica e li salva in modo atomico.
        /// </summary>
        public static void AggiornaMeta(string cartella, Action<EventoMeta> modifica)
        {
            // The change is applied even to a new meta, and write errors are only logged.
            var meta = LeggiMeta(cartella) ?? new EventoMeta { Nome = Path.GetFileName(cartella) };
            modifica(meta);
            try { ScriviMeta(cartella, meta); }
            catch (Exception ex) { AppLogger.Silent("Eventstore aggiornaMeta", ex); }
        }

        private static void AggiornaMeta(string cartella, string nome)
        {
            var path = LeggiMeta(cartella);
            if (path is null)
            {
                var meta = new EventoMeta
                {
                    Nome = nome,
                    CreatoAt = DateTime.UtcNow,
                    TotaleScatti = 0,
                };
                ScriviMeta(cartella, meta);
            }
        }

        private static EventoMeta? LeggiMeta(string cartella)
        {
            var path = Path.Combine(cartella, MetaFileName);
            if (!File.Exists(path)) return null;
            try
            {
                var json = File.ReadAllText(path);
                // Property names are read without regard to case; a corrupt file counts as no
                // meta.
                return JsonSerializer.Deserialize<EventoMeta>(json, _jsonOpts);
            }
            catch (Exception ex)
            {
                AppLogger.Silent("Eventstore leggiMeta", ex);
                return null;
            }
        }

        private static void ScriviMeta(string cartella, EventoMeta meta)
        {
            var path = Path.Combine(cartella, MetaFileName);
            // Se è nascosto o read-only lo sblocchiamo prima di sovrascrivere,
            // altrimenti la scrittura fallisce con UnauthorizedAccess.
            if (File.Exists(path))
            {
                try { File.SetAttributes(path, FileAttributes.Normal); } catch { }
            }
            // This writes with default options (PascalCase names), which LeggiMeta reads back
            // because its matching ignores case.
            AppPaths.ScriviAtomico(path, JsonSerializer.Serialize(meta, (JsonSerializerOptions?)null));
            // Riblocca come nascosto per non essere visibile nelle gallerie.
            try { File.SetAttributes(path, FileAttributes.Hidden); } catch { }
        }

        private static readonly JsonSerializerOptions _jsonOpts = new() { PropertyNameCaseInsensitive = true };

        public sealed partial class EventoMeta
        {
            public string Nome { get; set; } = apa.bgt.J();
            public DateTime CreatoAt { get; set; } = DateTime.UtcNow;
            public DateTime? UltimoScattoAt { get; set; }
            public int TotaleScatti { get; set; }
            public string? Cornice { get; set; }
            public string[]? Sfondi { get; set; }
            public string? ProiezioneCode { get; set; }
            public string? ProiezionePin { get; set; }
            public List<string>? ProiezioneInviate { get; set; }
            public Dictionary<string, string>? ProiezioneChiavi { get; set; }
            /// <summary>Cartella da cui è stato letto questo meta. Non serializzato.</summary>
            [JsonIgnore]
            public string Cartella { get; set; } = apa.bgt.J();
        }

        /// <summary>Sostituisce i caratteri non validi nei nomi di file e toglie gli spazi ai lati.</summary>
        internal static string Sanifica(string nome)
        {
            // A blank name maps to a fixed default folder, so every blank name goes to the same
            // event.
            if (string.IsNullOrWhiteSpace(nome)) return apa.bgt.aaV();
            foreach (var c in Path.GetInvalidFileNameChars())
                nome = nome.Replace(c, '_');
            // Trim comes after replacement, so leading and trailing spaces never become
            // underscores.
            return nome.Trim();
        }

        /// <summary>
        /// Percorso di una grafica memorizzata nella cartella indicata: null se non
        /// memorizzata o se il file non esiste, vuoto se lo slot è esplicitamente vuoto.
        /// </summary>
        internal static string? RisolviGrafica(string dir, string? nome)
        {
            if (nome == null) return null;
            // An empty stored name means the slot was left empty on purpose; it is not the same as
            // a missing file (null).
            if (nome.Length == 0) return apa.bgt.J();
            var percorso = Path.Combine(dir, Path.GetFileName(nome));
            return File.Exists(percorso) ? percorso : null;
        }
    }
}
