/*
 * Finds removable drives, turns an event's photo and video folders into a flat list of
 * source-to-destination copy jobs, and runs those jobs on a background thread. Chiavette lists the
 * drives, Pianifica builds the job list through Aggiungi, and CopiaAsync carries out that list,
 * counting successes and failures in an Esito. ContaFoto reuses Pianifica only to count jpg
 * destinations.
 */
using System.IO;

namespace Photobooth.Services;

/// <summary>Copia le foto di un evento su una chiavetta USB.</summary>
public static partial class UsbExportService
{
    /// <summary>Chiavetta USB inserita.</summary>
    public sealed class Chiavetta
    {
        public string Root { get; set; } = "";      // es. "D:\"
        public string Etichetta { get; set; } = ""; // es. "KINGSTON"
        public long LiberoBytes { get; set; }
        public string Descrizione
        {
            get
            {
                // The free-space suffix is left out when LiberoBytes is zero or less. For Root
                // "D:\" the trim leaves "D:", giving "D:  —  KINGSTON · 8.0 GB liberi" for
                // 8,589,934,592 free bytes.
                string libero = LiberoBytes > 0 ? " · " + Gb(LiberoBytes) + " GB liberi" : "";
                return Root.TrimEnd('\\') + "  —  " + Etichetta + libero;
            }
        }
    }

    /// <summary>Un file da copiare: sorgente → destinazione.</summary>
    public readonly record struct Lavoro(string Src, string Dest, long Bytes);

    public sealed class Esito { public int Copiati { get; set; } public int Errori { get; set; } }

    /// <summary>Dimensione in GB leggibile (1 decimale).</summary>
    public static string Gb(long bytes) => (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.0");

    /// <summary>Chiavette rimovibili attualmente inserite.</summary>
    public static List<Chiavetta> Chiavette()
    {
        var lista = new List<Chiavetta>();
        // If enumeration throws, the error is logged and the drives gathered so far are still
        // returned.
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                // Drives that are not removable or not ready are skipped, before any property that
                // needs the media is read.
                if (d.DriveType != DriveType.Removable || !d.IsReady) continue;
                string etichetta;
                // Reading the label can throw, so it has its own catch and falls back to the
                // placeholder name.
                try { etichetta = string.IsNullOrWhiteSpace(d.VolumeLabel) ? "(senza nome)" : d.VolumeLabel; }
                catch { etichetta = "(senza nome)"; }
                lista.Add(new Chiavetta { Root = d.RootDirectory.FullName, Etichetta = etichetta, LiberoBytes = d.AvailableFreeSpace });
            }
        }
        catch (Exception ex) { AppLogger.Silent("USB: enumerazione drive", ex); }
        return lista;
    }

    /// <summary>
    /// Calcola l'elenco dei file da copiare per l'evento: originali (cartella "Originali")
    /// e/o elaborate (radice + Story + GIF), in una sottocartella dell'evento sulla chiavetta.
    /// Esclude il backup del libro.
    /// </summary>
    public static List<Lavoro> Pianifica(EventStore.EventoMeta evento, string driveRoot, bool elaborate, bool originali)
    {
        var lavori = new List<Lavoro>();
        string eventoFolder = evento.Cartella;
        // A missing or empty event folder yields an empty plan rather than an error.
        if (string.IsNullOrEmpty(eventoFolder) || !Directory.Exists(eventoFolder)) return lavori;
        string destBase = Path.Combine(driveRoot, App.NomeEventiCloud, Slug(evento.Nome));

        if (elaborate)
        {
            // Root and Story jpgs both land directly in destBase (empty sub), while mp4s from the
            // GIF folder go into a NomeGif subfolder.
            Aggiungi(eventoFolder, "*.jpg", "", lavori, destBase);
            Aggiungi(Path.Combine(eventoFolder, App.SottoStory), "*.jpg", "", lavori, destBase);
            Aggiungi(Path.Combine(eventoFolder, App.SottoGif), "*.mp4", App.NomeGif + "\\", lavori, destBase);
        }
        if (originali)
        {
            // Originals are jpgs from the originals folder plus mp4s from the event root, all
            // placed under NomeOriginali.
            Aggiungi(EventStore.CartellaOriginali(eventoFolder), "*.jpg", App.NomeOriginali + "\\", lavori, destBase);
            Aggiungi(eventoFolder, "*.mp4", App.NomeOriginali + "\\", lavori, destBase);
        }
        return lavori;
    }

    /// <summary>Numero di foto elaborate di un evento.</summary>
    public static int ContaFoto(EventStore.EventoMeta evento)
        => Pianifica(evento, App.CartellaRichiesteCloud, elaborate: true, originali: false).Count(l => l.Dest.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Copia i lavori sulla chiavetta, segnalando l'avanzamento. I file già presenti
    /// vengono sovrascritti.
    /// </summary>
    public static Task<Esito> CopiaAsync(IReadOnlyList<Lavoro> lavori, IProgress<int> prog, CancellationToken ct)
        => Task.Run(() =>
        {
            var e = new Esito();
            foreach (var l in lavori)
            {
                // Cancellation is checked before each job and throws, so the counts gathered so
                // far are not returned.
                ct.ThrowIfCancellationRequested();
                try
                {
                    // Each job creates its own destination folder, because Pianifica only computes
                    // paths.
                    Directory.CreateDirectory(Path.GetDirectoryName(l.Dest)!);
                    File.Copy(l.Src, l.Dest, overwrite: true);
                    e.Copiati++;
                }
                catch (Exception ex)
                {
                    e.Errori++;
                    AppLogger.Silent("USB: copia " + Path.GetFileName(l.Src), ex);
                }
                // Progress is reported once per job, even when the copy fails, so a finished run
                // reports exactly lavori.Count units.
                prog?.Report(1);
            }
            return e;
        }, ct);

    // ─── helper privati ────────────────────────────────────────────

    private static string Slug(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "evento";
        // Each invalid file-name character becomes '_' before trimming. For example, "Festa: 2/3"
        // becomes "Festa_ 2_3" on Windows.
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Trim();
    }

    private static void Aggiungi(string srcDir, string pattern, string sub, List<Lavoro> lavori, string destBase)
    {
        if (!Directory.Exists(srcDir)) return;
        // An empty sub keeps files directly in destBase, and a sub ending in a backslash names a
        // subfolder.
        string destDir = Path.Combine(destBase, sub);
        foreach (var f in Directory.EnumerateFiles(srcDir, pattern))
        {
            // Files ending with the shadow book extension are excluded from the copy.
            if (f.EndsWith(EventStore.ShadowBookExt, StringComparison.OrdinalIgnoreCase)) continue;
            // If the size cannot be read, the job is still added, with Bytes left at 0.
            long len = 0; try { len = new FileInfo(f).Length; } catch { }
            lavori.Add(new Lavoro(f, Path.Combine(destDir, Path.GetFileName(f)), len));
        }
    }
}
