using System;
using System.IO;

namespace Photobooth.Services;

/// <summary>
/// Log dell'app: ogni riga (ora, livello, messaggio) viene aggiunta a photobooth.log nella
/// cartella dati, lo stesso file di cui CrashReporter allega la coda ai report.
/// </summary>
public static class AppLogger
{
    private static readonly object _lock = new();
    private static readonly string LogPath = AppPaths.Combine("photobooth.log");

    public static void Info(string messaggio) => Scrivi("INFO", messaggio);

    public static void Warn(string messaggio) => Scrivi("WARN", messaggio);

    public static void Error(string messaggio, Exception? ex = null)
        => Scrivi("ERROR", ex is null ? messaggio : messaggio + " | " + ex);

    /// <summary>Errore gestito e atteso: resta solo nel log, senza disturbare l'utente.</summary>
    public static void Silent(string contesto, Exception ex)
        => Scrivi("SILENT", contesto + " | " + ex.GetType().Name + ": " + ex.Message);

    private static void Scrivi(string livello, string messaggio)
    {
        var riga = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{livello}] {messaggio}{Environment.NewLine}";
        // Un log che non si scrive non deve mai far fallire chi logga.
        try { lock (_lock) File.AppendAllText(LogPath, riga); }
        catch { }
    }
}
