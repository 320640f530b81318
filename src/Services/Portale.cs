using System.IO;

namespace Photobooth.Services;

/// <summary>Il portale della festa: i tempi dei suoi controlli.</summary>
public static class Portale
{
    /// <summary>
    /// Quanto puo' durare un controllo veloce sul disco (la cartella dati puo' stare su
    /// un'unita' lenta): oltre, il controllo vale "assente" e la finestra non resta ferma.
    /// </summary>
    public static readonly TimeSpan CheckTimeoutFast = TimeSpan.FromMilliseconds(800);
}

/// <summary>
/// Il registro delle verifiche del portale: una riga per verifica, con la data
/// ("yyyy-MM-dd HH:mm:ss"), un separatore e il testo.
/// </summary>
public sealed class RegistroPortale(string path)
{
    public string Path { get; } = path;

    /// <summary>Vero se il file c'e'; un controllo che non finisce entro <paramref name="attesaMassima"/> vale falso.</summary>
    public bool Exists(TimeSpan attesaMassima)
    {
        var controllo = Task.Run(() => File.Exists(Path));
        return controllo.Wait(attesaMassima) && controllo.Result;
    }
}

/// <summary>Una riga della lista delle ultime verifiche.</summary>
public sealed class CheckLine
{
    public string Icon { get; init; } = "";
    /// <summary>La chiave del testo; <see cref="Testo"/> e' la sua traduzione.</summary>
    public string TextKey { get; init; } = "";
    public string Time { get; init; } = "";
    public bool IsSuccess { get; init; }
    public string Testo => AppConfig.Tr(TextKey);
}
