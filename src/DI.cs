namespace Photobooth;

/// <summary>
/// Stand-in delle stringhe nascoste indicizzate per chiave: il testo vero non e' in questo
/// sorgente, quindi ogni chiave restituisce il nome del membro (nameof), non il testo.
/// </summary>
internal static class DI
{
    public static string put(long chiave) => nameof(put);
}
