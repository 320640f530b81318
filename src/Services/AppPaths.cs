using System;
using System.IO;

namespace Photobooth.Services;

/// <summary>La cartella dati dell'app (impostazioni, log, cache, report) e i file che vi stanno.</summary>
public static class AppPaths
{
    private static readonly string Cartella = Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Photobooth")).FullName;

    /// <summary>Percorso di un file nella cartella dati.</summary>
    public static string Combine(string nome) => Path.Combine(Cartella, nome);

    /// <summary>Percorso di una sottocartella della cartella dati, creata se manca.</summary>
    public static string CombineDir(string nome) => Directory.CreateDirectory(Combine(nome)).FullName;

    /// <summary>
    /// Scrive il testo in un file temporaneo e poi lo rinomina sul file finale, così chi legge
    /// non trova mai un file scritto a meta'.
    /// </summary>
    public static void ScriviAtomico(string path, string contenuto)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, contenuto);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Il nome come lo scrive su disco la cartella di un evento.</summary>
    public static string NomeSicuro(string nome) => EventStore.Sanifica(nome);
}
