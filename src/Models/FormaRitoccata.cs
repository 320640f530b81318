namespace Photobooth.Models;

/// <summary>Una forma pronta ritoccata e salvata in uno spazio delle forme personali: la forma
/// d'origine, le sue finestre spostate e quando e' stata salvata.</summary>
public sealed class FormaRitoccata
{
    /// <summary>L'Id della forma pronta da cui nasce.</summary>
    public string Forma { get; set; } = "";
    /// <summary>Le finestre come X, Y, larghezza, altezza.</summary>
    public int[][] Finestre { get; set; } = [];
    /// <summary>Il momento del salvataggio, in tick UTC.</summary>
    public long Quando { get; set; }
}
