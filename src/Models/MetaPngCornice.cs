namespace Photobooth.Models;

/// <summary>Le impostazioni salvate accanto a una cornice PNG modificata, per riaprirla dal PNG
/// originale: finestre e rettangolo del logo come X, Y, larghezza, altezza; il colore del vuoto
/// scelto a mano in ordine OpenCV (blu, verde, rosso).</summary>
/// <param name="Pulito">Se al PNG e' stato tolto il velo nelle finestre.</param>
/// <param name="Logo">Il file del logo, se caricato.</param>
/// <param name="LogoAngolo">La rotazione del logo in gradi.</param>
public sealed record MetaPngCornice(int[][]? Finestre, int[]? Vuoto, bool Pulito, bool LogoOn, string? Logo,
                                    int[]? LogoPos, double LogoAngolo);
