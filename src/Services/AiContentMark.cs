namespace Photobooth.Services;

/// <summary>
/// Il registro dei file prodotti dall'IA (effetti, inserti sul finale): chi condivide una foto sa
/// cosi' se e' un contenuto generato. Un percorso per riga nel file del registro.
/// </summary>
public static class AiContentMark
{
    private static readonly object _lock = new();
    private static HashSet<string>? _marcati;

    /// <summary>Il file del registro; si puo' cambiare (le prove lo mettono in una cartella temporanea).</summary>
    internal static string FileRegistro { get; set; } = AppPaths.Combine("contenuti_ai.txt");

    /// <summary>Segna il file come contenuto generato dall'IA.</summary>
    public static void MarcaFile(string percorso)
    {
        string chiave = Path.GetFullPath(percorso);
        lock (_lock)
        {
            if (!Carica().Add(chiave)) return;
            try { File.AppendAllText(FileRegistro, chiave + Environment.NewLine); }
            catch (Exception ex) { AppLogger.Silent("Registro contenuti AI", ex); }
        }
    }

    /// <summary>Vero se il file e' stato segnato come contenuto generato dall'IA.</summary>
    public static bool Marcato(string percorso)
    {
        string chiave = Path.GetFullPath(percorso);
        lock (_lock) return Carica().Contains(chiave);
    }

    /// <summary>Ricomincia a leggere il registro dal file alla prossima domanda.</summary>
    internal static void Ricarica()
    {
        lock (_lock) _marcati = null;
    }

    private static HashSet<string> Carica()
    {
        if (_marcati != null) return _marcati;
        _marcati = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(FileRegistro))
                foreach (string riga in File.ReadAllLines(FileRegistro))
                    if (riga.Trim().Length > 0) _marcati.Add(riga.Trim());
        }
        catch (Exception ex) { AppLogger.Silent("Registro contenuti AI", ex); }
        return _marcati;
    }
}
