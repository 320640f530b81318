namespace Photobooth.Services;

/// <summary>
/// Live camera preview effects.
/// </summary>
public enum LiveEffect
{
    /// <summary>
    /// Zero, so a default LiveEffect value applies no filter.
    /// </summary>
    None      = 0,
    BW        = 1,
    Sepia     = 2,
    SoftBW    = 3,
    HiContrast = 4,
    FilmWarm   = 5,
    FilmCool   = 6,
}
