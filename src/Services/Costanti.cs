namespace Photobooth.Services;

/// <summary>Costanti condivise dai servizi.</summary>
public static class Costanti
{
    public static string VuotaStr() => "";

    /// <summary>Stand-in di una stringa nascosta: restituisce il proprio nome.</summary>
    public static string StringaLanguage() => nameof(StringaLanguage);

    /// <summary>File di heartbeat di <see cref="SilentCrashWatchdog"/> nella cartella dati.</summary>
    public const string FILE_HEARTBEAT_SILENT_CR = "heartbeat_silent_cr.txt";

    /// <summary>Crash gia' preso in carico nella cartella dati.</summary>
    public const string NOME_CRASH_TXT = "crash.txt";
}
