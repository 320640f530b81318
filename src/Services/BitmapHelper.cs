using System.Collections.Concurrent;
using System.Windows.Media.Imaging;

namespace Photobooth.Services;

/// <summary>
/// Immagini per lo schermo: il file e' letto tutto in memoria (resta libero, si puo' spostare o
/// cancellare), l'immagine e' congelata (si usa da qualunque thread). Le miniature piccole restano
/// in cache finche' il file non cambia.
/// </summary>
public static class BitmapHelper
{
    /// <summary>Oltre questa larghezza una miniatura non entra in cache.</summary>
    private const int LarghezzaMaxCache = 400;
    private static readonly ConcurrentDictionary<string, (DateTime scritto, BitmapImage img)> _miniature =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>L'immagine intera, o null se il file manca o non si legge.</summary>
    public static BitmapImage? CaricaSafe(string? percorso) => Carica(percorso, 0);

    /// <summary>L'immagine ridotta alla larghezza data (le proporzioni restano), o null.</summary>
    public static BitmapImage? CaricaThumbnail(string? percorso, int larghezza)
    {
        if (string.IsNullOrEmpty(percorso) || !File.Exists(percorso)) return null;
        if (larghezza <= 0 || larghezza > LarghezzaMaxCache) return Carica(percorso, larghezza);
        string chiave = Path.GetFullPath(percorso) + "|" + larghezza;
        DateTime scritto = File.GetLastWriteTimeUtc(percorso);
        if (_miniature.TryGetValue(chiave, out var trovata) && trovata.scritto == scritto) return trovata.img;
        BitmapImage? img = Carica(percorso, larghezza);
        if (img != null) _miniature[chiave] = (scritto, img);
        return img;
    }

    /// <summary>Toglie dalla cache le miniature di un file (eliminato o sostituito).</summary>
    public static void RimuoviDaCache(string percorso)
    {
        string prefisso = Path.GetFullPath(percorso) + "|";
        foreach (string chiave in _miniature.Keys)
            if (chiave.StartsWith(prefisso, StringComparison.OrdinalIgnoreCase)) _miniature.TryRemove(chiave, out _);
    }

    private static BitmapImage? Carica(string? percorso, int larghezza)
    {
        if (string.IsNullOrEmpty(percorso) || !File.Exists(percorso)) return null;
        try { return DaDati(File.ReadAllBytes(percorso), larghezza); }
        catch (Exception ex)
        {
            AppLogger.Silent("Lettura immagine " + Path.GetFileName(percorso), ex);
            return null;
        }
    }

    /// <summary>L'immagine codificata in memoria (PNG, JPEG...), ridotta alla larghezza se maggiore di zero, congelata.</summary>
    public static BitmapImage DaDati(byte[] dati, int larghezza = 0)
    {
        var img = new BitmapImage();
        img.BeginInit();
        // OnLoad decodifica tutto subito: il flusso non serve piu' e nessun file resta bloccato.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        if (larghezza > 0) img.DecodePixelWidth = larghezza;
        img.StreamSource = new MemoryStream(dati);
        img.EndInit();
        img.Freeze();
        return img;
    }
}
