using System.Text.Json.Serialization;
using Photobooth.Models;

namespace Photobooth.Services
{
    public static partial class EventStore
    {
        // ─── chiavi dello storico eventi e del file dell'evento in corso ─────────
        // Sono le chiavi che SommaInVoce, UnisciDoppioni e DataInizioVoce gia' leggono: i contatori
        // nell'ordine di ContatoriStorico, che e' l'ordine in cui la finestra li scrive.

        /// <summary>Chiave stabile dell'evento (solo nel file dell'evento in corso).</summary>
        public const string JsonEventoId = "id";
        public static string JsonEventoNome => apa.bgt.Fp();
        /// <summary>Data d'inizio dell'evento, nel formato <see cref="FormatoMeta"/>.</summary>
        public static string JsonEventoData => apa.bgt.IO();
        public static string FormatoMeta => apa.bgt.Io();
        /// <summary>Quando la voce e' stata scritta, nel formato <see cref="FormatoMinuto"/>.</summary>
        public static string JsonEventoAperto => apa.bgt.hM();
        public static string FormatoMinuto => apa.bgt.hl();
        public static string JsonEventoFoto => ContatoriStorico[0];
        public static string JsonEventoStampe => ContatoriStorico[1];
        public static string JsonEventoAi => ContatoriStorico[2];
        public static string JsonEventoSfondo => ContatoriStorico[3];
        public static string JsonEventoBest => ContatoriStorico[4];
        public static string JsonEventoVideo => ContatoriStorico[5];
        public static string JsonEventoVideoAi => ContatoriStorico[6];
        public static string JsonEventoCreditiAi => ContatoriStorico[7];
        /// <summary>Uso di ciascun effetto, per nome.</summary>
        public static string JsonEventoEffetti => apa.bgt.ec();

        /// <summary>Esito dell'eliminazione delle foto: quante sono andate nel Cestino e gli indirizzi pubblici da togliere dal cloud.</summary>
        public sealed record EsitoCancellazione(int FotoEliminate, IReadOnlyList<string> CloudPurge);

        /// <summary>
        /// Sposta nel Cestino le foto dei lavori degli eventi indicati (per nome o per nome su
        /// disco), una cartella evento alla volta; le cartelle e i meta restano, con le statistiche.
        /// Un errore del Cestino interrompe e viene rilanciato.
        /// </summary>
        public static EsitoCancellazione CancellaEventi(IReadOnlySet<string> nomi, IEnumerable<LavoroEvento> lavori)
        {
            int eliminate = 0;
            var purge = new List<string>();
            var scelti = lavori.Where(l => nomi.Any(n => string.Equals(n, l.Evento, StringComparison.OrdinalIgnoreCase)
                || AppPaths.NomeSicuro(n) == Path.GetFileName(l.Cartella)));
            foreach (var evento in scelti.GroupBy(l => l.Cartella, StringComparer.OrdinalIgnoreCase))
            {
                var foto = evento.SelectMany(l => l.Foto).ToList();
                var file = foto.Select(f => f.Src).Where(File.Exists).ToList();
                if (!FileNelCestino(file, out var errore, evento.Key))
                    throw new IOException(errore);
                eliminate += file.Count;
                purge.AddRange(foto.SelectMany(f => f.MediaAssets).Where(m => m.IsCloudPublished).Select(m => m.Url));
            }
            return new EsitoCancellazione(eliminate, purge);
        }

        /// <summary>
        /// Riporta nel meta di ogni evento, il registro che resta dopo l'eliminazione, quando le
        /// sue foto sono state eliminate: i contatori restano quelli che erano.
        /// </summary>
        public static void UnisciAlGlobale(IEnumerable<EventoMeta> eventi)
        {
            foreach (var m in eventi)
                AggiornaMeta(m.Cartella, meta => meta.FotoEliminateAt = DateTime.UtcNow);
        }

        public sealed partial class EventoMeta
        {
            /// <summary>Il nome della cartella su disco (o, senza cartella, come la scriverebbe).</summary>
            [JsonIgnore]
            public string NomeSicuro => string.IsNullOrEmpty(Cartella) ? AppPaths.NomeSicuro(Nome) : Path.GetFileName(Cartella);

            /// <summary>Quando le foto dell'evento sono state eliminate; null se ci sono ancora.</summary>
            public DateTime? FotoEliminateAt { get; set; }
        }
    }
}
