using Photobooth.Models;

namespace Photobooth.Services;

public static partial class UsbExportService
{
    /// <summary>Quando (UTC) l'ultima copia ha lasciato libera la chiavetta; default finche' nessuna copia e' finita.</summary>
    public static DateTime TokenScadutoUtc { get; private set; }

    /// <summary>
    /// I lavori di un evento per le statistiche: uno per gli originali e uno per le elaborate, con
    /// i file che <see cref="Pianifica"/> copierebbe (destinazione relativa alla chiavetta). Una
    /// foto il cui percorso ha un indirizzo pubblicato in <paramref name="pubblicate"/> lo porta
    /// con se'. I lavori senza file non ci sono.
    /// </summary>
    public static List<LavoroEvento> Lavori(EventStore.EventoMeta evento, IReadOnlyDictionary<string, string> pubblicate)
    {
        var lavori = new List<LavoroEvento>();
        foreach (bool originali in new[] { true, false })
        {
            var foto = Pianifica(evento, "", elaborate: !originali, originali: originali)
                .Select(l => new FotoLavoro
                {
                    Src = l.Src, Dest = l.Dest, Bytes = l.Bytes,
                    MediaAssets = pubblicate.TryGetValue(Path.GetFullPath(l.Src), out var url)
                        ? new List<MediaAsset> { new(url, Uri.TryCreate(url, UriKind.Absolute, out _)) }
                        : new List<MediaAsset>(),
                })
                .ToList();
            if (foto.Count > 0)
                lavori.Add(new LavoroEvento { Evento = evento.Nome, Cartella = evento.Cartella, Originali = originali, Foto = foto });
        }
        return lavori;
    }

    /// <summary>
    /// Copia sulla chiavetta i lavori del tipo scelto (elaborate e/o originali) e restituisce
    /// quanti eventi vi sono finiti. Se anche un solo file non si copia, lancia un errore.
    /// </summary>
    public static async Task<int> CopiaLavoriAsync(IEnumerable<LavoroEvento> lavori, string driveRoot, bool elaborate, bool originali)
    {
        var scelti = lavori.Where(l => l.Originali ? originali : elaborate).ToList();
        var piano = scelti.SelectMany(l => l.Foto).Select(f => new Lavoro(f.Src, Path.Combine(driveRoot, f.Dest), f.Bytes)).ToList();
        var esito = await CopiaAsync(piano, new Progress<int>(), CancellationToken.None);
        TokenScadutoUtc = DateTime.UtcNow;
        if (esito.Errori > 0) throw new IOException($"USB: {esito.Errori} file non copiati su {piano.Count}");
        return scelti.Select(l => l.Evento).Distinct(StringComparer.OrdinalIgnoreCase).Count();
    }
}
