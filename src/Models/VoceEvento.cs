namespace Photobooth.Models;

/// <summary>Una riga della lista eventi nelle statistiche: l'evento in corso, uno dello storico
/// salvato o una cartella evento trovata su disco, con i suoi conteggi.</summary>
public sealed partial class VoceEvento
{
    public string Nome { get; set; } = "";
    /// <summary>Data dell'evento gia' formattata per la lista.</summary>
    public string Data { get; set; } = "";
    /// <summary>L'evento aperto adesso: ha i conteggi vivi e non si puo' aprirne le info.</summary>
    public bool InCorso { get; set; }
    public int Foto { get; set; }
    public int Stampe { get; set; }
    public int Ai { get; set; }
    public int Sfondo { get; set; }
    public int Video { get; set; }
    public int Crediti { get; set; }
    /// <summary>Quante volte e' stato usato ciascun effetto, per nome.</summary>
    public Dictionary<string, int> Effetti { get; set; } = new();
    /// <summary>La cartella dell'evento su disco; null se non esiste.</summary>
    public string? Cartella { get; set; }
}
