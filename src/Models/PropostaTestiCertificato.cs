namespace Photobooth.Models;

/// <summary>Una proposta dell'IA per i testi del certificato: nome della festa e motto (una o
/// due righe), la festa, l'occasione e il tema.</summary>
public sealed class PropostaTestiCertificato
{
    public string Nome { get; set; } = "";
    public string Sotto { get; set; } = "";
    public bool UnaRiga { get; set; }
    public string Festa { get; set; } = "";
    public string Occasione { get; set; } = "";
    public string Tema { get; set; } = "";
}
