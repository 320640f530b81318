namespace Photobooth.Services;

// Dati di diagnostica che accompagnano il rapporto d'avvio.
public static partial class CrashReporter
{
    /// <summary>La diagnostica della macchina (schermo, memoria, disco...) per il rapporto d'avvio.</summary>
    public static Task<Dictionary<string, object?>> B() => RaccogliDiagnosticaAsync();
}
