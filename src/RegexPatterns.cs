namespace Photobooth;

public static class RegexPatterns
{
    /// <summary>Una chiave di prodotto: lettere e cifre, a gruppi separati da trattini.</summary>
    public const string ProductKey = @"^[A-Za-z0-9]+(-[A-Za-z0-9]+)*$";
}
