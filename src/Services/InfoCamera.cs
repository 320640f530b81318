namespace Photobooth.Services;

/// <summary>
/// Descrittore di una videocamera rilevata.
/// </summary>
public sealed class InfoCamera
{
    /// <summary>Nome del dispositivo.</summary>
    public string Nome { get; init; } = "";

    /// <summary>Identificativo del dispositivo.</summary>
    public string DeviceId { get; init; } = "";

    /// <summary>Vero se il dispositivo è una Pocket 3.</summary>
    public bool IsPocket3 { get; init; }

    /// <summary>Vero se il dispositivo è una BRIO.</summary>
    public bool IsBrio { get; init; }

    /// <summary>Vero se il dispositivo è un'Insta360.</summary>
    public bool IsInsta360 { get; init; }
}
