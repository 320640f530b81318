using System.Text.Json;
using OpenCvSharp;

namespace Photobooth.Services;

/// <summary>Una forma di cornice precalcolabile: le finestre nere e la scritta, da riempire con
/// foto in una tela a dimensioni intere. W e H sono il rapporto (proporzioni), GenW e GenH la
/// misura in cui generare: per l'AI servono piu' pixel (il modello gira su un lato fisso, quindi
/// una tela piu' grande da' piu' pixel per le finestre), per le stampe si resta piccoli.</summary>
/// <param name="Png">L'immagine pronta a mano di questa forma, se il catalogo ne ha una.</param>
/// <param name="Chiave">La chiave su disco, se diversa da Id (forme con finestre e scritta uguali
/// hanno lo stesso disegno sotto nomi diversi).</param>
public sealed record FormaCornice(string Id, int W, int H, Rect[] Finestre, Rect Scritta, bool Verticale,
                                  int GenW, int GenH, string? Png = null, string? Chiave = null)
{
    /// <summary>Il rapporto nel nome del file: "2x3" o "3x2".</summary>
    public string Rapporto => W < H ? "2x3" : "3x2";

    /// <summary>La chiave per la ricerca su disco: Chiave se presente, altrimenti Id.</summary>
    public string ChiaveWorker => Chiave ?? Id;
}

/// <summary>Una cornice trovata dall'AI e salvata per poterla riusare senza rifarla. Il file
/// accanto e' l'immagine intera (stesse finestre, stessa scritta): la si ricarica e si ricostruisce
/// il resto.</summary>
public sealed class PropostaCornice
{
    public string Id { get; set; } = App.Id();
    public string Tipo { get; set; } = App.Str;
    public string Forma { get; set; } = App.Id();
    public string Chiave { get; set; } = App.Id();
    public List<int[]> Finestre { get; set; } = [];
    public List<int[]> Previste { get; set; } = [];
    public string Nome { get; set; } = App.Id();
    public string Sotto { get; set; } = App.Id();
    public string Occasione { get; set; } = App.Id();
    public string Tema { get; set; } = App.Id();
    public string Stile { get; set; } = App.Id();
    public string Scritta { get; set; } = App.Id();
    public int W { get; set; }
    public int H { get; set; }
    public bool Sopra { get; set; }
    public bool AltoBasso { get; set; }

    public static string Cartella
    {
        get => AppPaths.CombineDir(DI.put(-1559245281071098L));
    }

    /// <summary>
    /// Immagine is derived from Cartella and Id, so it is left out of the JSON. Moving the folder
    /// keeps saved proposals valid.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Immagine
    {
        get => Path.Combine(Cartella, Id + DI.put(-1559245286969880L));
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public OpenCvSharp.Rect[] Rettangoli
    {
        // Each entry must hold at least four numbers, read as x, y, width and height. A shorter
        // array throws when the property is read.
        get => Finestre.Select(r => new Rect(r[0], r[1], r[2], r[3])).ToArray();
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public OpenCvSharp.Rect[] RettangoliPrevisti
    {
        get => Previste.Select(r => new Rect(r[0], r[1], r[2], r[3])).ToArray();
    }

    public void Salva(OpenCvSharp.Mat img)
    {
        // The image is encoded as JPEG at quality 93, with a file name built from Id.
        Cv2.ImWrite(Immagine, img,
                    [
                        new ImageEncodingParam(ImwriteFlags.JpegQuality, 93)
                    ]);
        // The description is saved after the image and under the same Id. If ImWrite throws, no
        // JSON is written, so Elenco never lists a proposal that lacks its image.
        File.WriteAllText(Path.Combine(Cartella, Id + DI.put(-1559245284601372L)), JsonSerializer.Serialize(this));
    }

    /// <summary>
    /// Only the proposals that deserialize and whose Tipo matches tipo are listed, and only while
    /// their image file still exists, so a JSON left without its image is skipped. A file that
    /// fails to read or parse is logged and dropped rather than failing the whole list.
    /// </summary>
    public static List<PropostaCornice> Elenco(string tipo) =>
        Directory.EnumerateFiles(Cartella, DI.put(-1559245204739659L)).Select(file =>
                 {
                     try
                     {
                         return JsonSerializer.Deserialize<PropostaCornice>(File.ReadAllText(file));
                     }
                     catch (Exception ex)
                     {
                         AppLogger.Warn(DI.put(-1559245196807590L) + Path.GetFileName(file) +
                                        DI.put(-1559245193617324L) +
                                        ex.Message);
                         return null;
                     }
                 })
                 .OfType<PropostaCornice>().Where(p => p.Tipo == tipo && File.Exists(p.Immagine))
                 .OrderByDescending(p => p.Id, StringComparer.Ordinal)
                 .ToList();
}
