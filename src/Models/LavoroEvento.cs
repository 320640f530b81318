namespace Photobooth.Models;

/// <summary>
/// Un lavoro delle statistiche: le foto di un evento di un solo tipo (originali oppure elaborate,
/// con le storie e i video), pronte da copiare sulla chiavetta o da eliminare. Due lavori sono lo
/// stesso lavoro quando sono della stessa cartella e dello stesso tipo, qualunque foto abbiano ora.
/// </summary>
public sealed record LavoroEvento
{
    public string Evento { get; init; } = "";
    /// <summary>La cartella dell'evento su questo PC.</summary>
    public string Cartella { get; init; } = "";
    /// <summary>Vero per gli originali, falso per le elaborate.</summary>
    public bool Originali { get; init; }
    public List<FotoLavoro> Foto { get; init; } = new();
    /// <summary>Byte di tutte le foto del lavoro.</summary>
    public long Dim => Foto.Sum(f => f.Bytes);

    public bool Equals(LavoroEvento? altro)
        => altro is not null && Originali == altro.Originali
           && string.Equals(Cartella, altro.Cartella, StringComparison.OrdinalIgnoreCase);

    public override int GetHashCode() => HashCode.Combine(Originali, Cartella.ToUpperInvariant());
}

/// <summary>Una foto di un lavoro: il file, dove va sulla chiavetta e le sue copie pubblicate.</summary>
public sealed class FotoLavoro
{
    public string Src { get; init; } = "";
    /// <summary>Percorso relativo alla radice della chiavetta.</summary>
    public string Dest { get; init; } = "";
    public long Bytes { get; init; }
    public List<MediaAsset> MediaAssets { get; init; } = new();
}

/// <summary>Una copia della foto fuori da questo PC: l'indirizzo a cui l'ospite la scarica.</summary>
public sealed record MediaAsset(string Url, bool IsCloudPublished);
