/*
 * Maps a pack number to its folder under a shared root, plus a fixed subfolder inside it; the
 * methods only combine path strings.
 */
namespace Photobooth.Services;

/// <summary>
/// Struttura pacchetti: root/Pacchetto N/Anteprime.
/// </summary>
public static class PackService
{
    /// <summary>
    /// Resolved once, when the class is first used.
    /// </summary>
    private static readonly string PacksDir =
        AppPaths.CombineDir(apa.bgt.KJ());

    /// <summary>
    /// The number is appended as-is to a fixed prefix, so pack 3 gives that prefix followed by "3".
    /// </summary>
    public static string GetPackFolder(int packNum)
        => System.IO.Path.Combine(PacksDir, $"{apa.bgt.aBC()}{packNum}");

    public static string GetAnteprimeFolder(int packNum)
        => System.IO.Path.Combine(GetPackFolder(packNum), apa.bgt.bc());
}
