namespace Photobooth;

// Impostazioni della fotocamera e dello scatto.
public static partial class AppConfig
{
    /// <summary>Percorso live "a mano": la webcam si apre con OpenCV per indice, senza WinRT.</summary>
    public const string LiveCameraPathManual = "opencv";

    /// <summary>Durata della raffica del Best Shot in millisecondi.</summary>
    public static int BestShotDurataMs { get => Leggi(1500); set => Scrivi(value); }

    /// <summary>Il tasto stampa si vede nella schermata del risultato.</summary>
    public static bool MostraTastoStampa { get => Leggi(true); set => Scrivi(value); }

    /// <summary>Bilanciamento del bianco del dispositivo in Kelvin; 0 = automatico.</summary>
    public static int WbKelvin { get => Leggi(0); set => Scrivi(value); }

    /// <summary>
    /// Le due memorie del pannello colore: tinta, temperatura, saturazione, contrasto, esposizione e
    /// Kelvin separati da virgole; vuota se mai salvata.
    /// </summary>
    public static string ColorMem1 { get => Leggi(""); set => Scrivi(value); }
    public static string ColorMem2 { get => Leggi(""); set => Scrivi(value); }

    /// <summary>Indirizzo del server di licenze, proxy e aggiornamenti: questa macchina; non si salva in config.json.</summary>
    public static string ServerUrl { get; set; } = "http://127.0.0.1:8788";

    /// <summary>Riporta a neutro il filtro colore software (tinta, temperatura, saturazione, contrasto, esposizione).</summary>
    public static void ResetFiltroColore()
    {
        ColorTint = 0;
        ColorTemp = 0;
        ColorSaturazione = 0;
        ColorContrasto = 0;
        ColorEsposizione = 0;
    }
}
