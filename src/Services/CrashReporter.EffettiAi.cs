namespace Photobooth.Services;

// Dati di diagnostica che accompagnano il rapporto d'avvio.
public static partial class CrashReporter
{
}
