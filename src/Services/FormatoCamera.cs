namespace Photobooth.Services;

/// <summary>
/// Formato video supportato dalla camera.
/// </summary>
public sealed class FormatoCamera
{
    /// <summary>Sotto-tipo del formato.</summary>
    public string Sottotipo { get; init; } = "";
    public uint Larghezza { get; init; }
    public uint Altezza { get; init; }
    public double Fps { get; init; }

    /// <summary>
    /// Fps keeps up to two decimals and drops trailing zeros, so 29.97 shows as "29.97" and 30.0 as
    /// "30".
    /// </summary>
    public string Etichetta => $"{Larghezza}x{Altezza} @ {Fps:0.##} fps  ({Sottotipo})";

    public override string ToString() => Etichetta;
}
