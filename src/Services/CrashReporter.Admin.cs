namespace Photobooth.Services;

public static partial class CrashReporter
{
    /// <summary>
    /// Invia il crash rimasto in sospeso, col consenso dell'operatore, allo stesso indirizzo delle
    /// richieste di assistenza.
    /// </summary>
    public static Task InviaCrashPendenteAsync() => UploadCrashPendenteAsync(apa.bgt.aKz());
}
