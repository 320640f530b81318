using System.Text.Json.Serialization;
using Regole = Photobooth.Shell.RegCommon;

namespace Photobooth.Services;

/// <summary>
/// Un campo del certificato: il titolo (il nome), una domanda aperta o un livello da 0 a 5.
/// Posizione e misure sono in pixel della grafica.
/// </summary>
public sealed class CampoCertificato
{
    /// <summary>Uno degli <see cref="Certificato.IdCampi"/>: è la chiave del suo testo.</summary>
    public string Id { get; set; } = "";
    public bool Attivo { get; set; } = true;

    public string Etichetta { get; set; } = "";
    /// <summary>Cosa chiedere all'IA per questo campo.</summary>
    public string Istruzione { get; set; } = "";
    /// <summary>Lunghezza massima del testo, in caratteri.</summary>
    public int Max { get; set; } = 60;

    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }

    /// <summary>Dimensione del testo.</summary>
    public double Dim { get; set; } = 32;
    /// <summary>Dimensione dell'etichetta; senza valore 3/4 di <see cref="Dim"/>.</summary>
    public double? DimEtichetta { get; set; }

    public string Font { get; set; } = "PT Sans";
    public string Peso { get; set; } = Regole.PesoNormale();
    public string Colore { get; set; } = "#FFFFFF";
    /// <summary>Colore del contorno delle lettere; vuoto = nessun contorno.</summary>
    public string Contorno { get; set; } = "";
    public string Allinea { get; set; } = "Sinistra";
    public bool Maiuscolo { get; set; }
    /// <summary>L'icona dei livelli.</summary>
    public string Icona { get; set; } = Regole.IconaPredefinita();

    /// <summary>Sopra, a sinistra del testo o nascosta; senza valore vale <see cref="Etichettatura"/>.</summary>
    public string? PosizioneEtichetta { get; set; }
    /// <summary>Carattere dell'etichetta; senza valore quello del testo.</summary>
    public string? FontEtichetta { get; set; }
    /// <summary>Colore dell'etichetta; vuoto = lo stesso del testo.</summary>
    public string? ColoreEtichetta { get; set; }

    [JsonIgnore] public bool IsTitolo => Id == Certificato.IdTitolo;
    [JsonIgnore] public bool IsLivello => Id == Certificato.IdLivello;

    /// <summary>Dove sta l'etichetta: scelta dall'utente, altrimenti sopra il titolo e a sinistra degli altri campi.</summary>
    [JsonIgnore]
    public string Etichettatura => PosizioneEtichetta ?? (IsTitolo ? Regole.EtichettaSopra() : Regole.EtichettaInLinea());

    [JsonIgnore] public string FontTitolo => string.IsNullOrWhiteSpace(FontEtichetta) ? Font : FontEtichetta;
    [JsonIgnore] public string ColoreTitolo => string.IsNullOrWhiteSpace(ColoreEtichetta) ? Colore : ColoreEtichetta;
}
