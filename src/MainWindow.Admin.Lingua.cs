namespace Photobooth;

// La lingua della finestra: le tabelle delle traduzioni e il cambio di lingua, che riscrive
// ogni testo della finestra.
public partial class MainWindow
{
    /// <summary>
    /// Le traduzioni: codice della lingua ("it", "en", …) → chiave → testo. Le chiavi del primo
    /// livello sono le lingue che si possono scegliere (<see cref="Lingua.Codici"/>); il
    /// costruttore statico le ricarica con <c>CaricaTraduzioni</c>.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> _tr = Lingua.Tabelle();

    /// <summary>Il file che ricorda l'ultima lingua scelta (assegnato nel costruttore statico).</summary>
    private static readonly string LastLangFile;

    /// <summary>Vero mentre <see cref="SincronizzaLinguaTopBar"/> spunta i pulsanti della barra.</summary>
    private bool _aggiornaLinguaRadio;

    /// <summary>
    /// Riscrive nella lingua corrente tutti i testi della finestra: quelli fissi delle pagine e
    /// quelli che ogni pannello compone da se'.
    /// </summary>
    private void AggiornaTextBlock()
    {
        // Anche i testi brevi in due lingue (Strings.L) seguono la lingua scelta.
        Strings.Lingua = _lingua;
        BindTestiHardcodedDeHex();
        AggiornaTestiPannelloColore();
        TraduciProiezione();
        AggiornaLinguaVpDinamico();
        AggiornaHintsTogliNomeEvento();
        RinnovaTraduzioniPopupTrial();
        // Blocco programmato, pack video, modo pro e banner del PIN.
        AggiornaTestiBloccoProg();
        AggiornaStatoPackVideo();
        AggiornaTestiProMode();
        AggiornaBannerPin();
    }

    /// <summary>L'anteprima del certificato si ridisegna con i testi d'esempio nella lingua scelta.</summary>
    private void BindTestiCertPreview() => _ = AggiornaAnteprimaCertificatoAsync();
}
