// Stand-in delle stringhe nascoste indicizzate per numero: il testo vero non e' in questo
// sorgente, quindi ogni voce restituisce il nome del membro (nameof), non il testo.
namespace Photobooth;

internal static partial class Loc
{
    public static string? C(int indice) => nameof(C);

    /// <summary>La festa di una grafica che non ne ha una.</summary>
    public static string Not => nameof(Not);
}
