namespace Photobooth.Models;

/// <summary>
/// Come firmare i video dell'evento: il logo sovrapposto per tutta la durata, la schermata finale
/// con logo e testata, le scritte di contatto. Le misure sono frazioni (0..1) del fotogramma; le
/// posizioni della schermata finale a null lasciano il blocco centrato. Salvata in
/// <see cref="AppConfig.Video"/>.
/// </summary>
public sealed class VideoPersonalizzato
{
    // ─── logo nel video ──────────────────────────────────────────
    public bool LogoAcceso { get; set; } = true;
    /// <summary>Il logo scelto dall'operatore; vuoto = il logo salvato dell'app.</summary>
    public string LogoFile { get; set; } = "";
    /// <summary>Altezza del logo rispetto a quella del video.</summary>
    public double LogoGrandezza { get; set; } = 0.15;
    /// <summary>0 = logo pieno, 1 = invisibile.</summary>
    public double LogoTrasparenza { get; set; }
    /// <summary>Posizione del logo nello spazio libero: 0 = a sinistra / in alto, 1 = a destra / in basso.</summary>
    public double LogoX { get; set; } = 1;
    public double LogoY { get; set; } = 1;

    // ─── schermata finale ────────────────────────────────────────
    public bool FinaleAcceso { get; set; } = true;
    public double FinaleSecondi { get; set; } = 3;
    /// <summary>Sfondo bianco con testo nero; altrimenti sfondo nero con testo bianco.</summary>
    public bool FinaleBianco { get; set; }
    /// <summary>Moltiplicatore del testo finale (1 = normale).</summary>
    public double FinaleTestoScala { get; set; } = 1;
    /// <summary>Altezza del logo finale; null = secondo quante righe di testo ci sono.</summary>
    public double? FinaleLogoGrandezza { get; set; }
    /// <summary>Centri del logo e della testata finali; null = impaginati al centro.</summary>
    public double? FinaleLogoX { get; set; }
    public double? FinaleLogoY { get; set; }
    public double? FinaleTestoX { get; set; }
    public double? FinaleTestoY { get; set; }

    // ─── scritte ─────────────────────────────────────────────────
    public bool ScrittaInstagram { get; set; } = true;
    public bool ScrittaSito { get; set; } = true;
    public bool ScrittaTelefono { get; set; }
    public bool ScrittaMiaAccesa { get; set; }
    public string ScrittaMia { get; set; } = "";

    /// <summary>Una copia indipendente, da modificare nel form senza toccare quella salvata.</summary>
    public VideoPersonalizzato Copia() => (VideoPersonalizzato)MemberwiseClone();
}
