namespace Photobooth;

public static partial class AppConfig
{
    // ─── gestione e kiosk ────────────────────────────────────────
    /// <summary>La finestra parte a tutto schermo, sopra le altre.</summary>
    public static bool KioskMode { get => Leggi(false); set => Scrivi(value); }
    /// <summary>La guida della prima attivazione del kiosk e' stata mostrata.</summary>
    public static bool KioskWizardCompletato { get => Leggi(false); set => Scrivi(value); }
    /// <summary>Stampe concesse in un evento; 0 = nessun limite.</summary>
    public static int MaxStampePerEvento { get => Leggi(0); set => Scrivi(value); }
    /// <summary>Il pack dei video AI posseduto si mostra fra i pack.</summary>
    public static bool MostraPackVideo { get => Leggi(true); set => Scrivi(value); }
    /// <summary>Il nome dell'evento entra nei testi degli effetti AI; lo sceglie il festeggiato.</summary>
    public static bool NomeNegliEffetti { get => Leggi(false); set => Scrivi(value); }
}
