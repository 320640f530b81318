namespace Photobooth.Services;

/// <summary>Tempi della webcam condivisi fra le sue parti.</summary>
public static class CameraConstants
{
    /// <summary>Pausa fra la chiusura di una webcam bloccata e la riapertura: il dispositivo si libera.</summary>
    public const int RestartDelayMs = 800;
}
