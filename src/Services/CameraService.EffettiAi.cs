using OpenCvSharp;

namespace Photobooth.Services;

// Il ritaglio suggerito dalla cornice per la webcam OpenCV.
public sealed partial class CameraService
{
    /// <summary>Rapporto larghezza/altezza del foro della cornice per la posa; 0 = nessun ritaglio.</summary>
    public double CropHintRatio { get; private set; }

    /// <summary>Il foro della posa: la cattura si ritaglia alle sue proporzioni (un foro vuoto toglie il ritaglio).</summary>
    public void SetCropHint(Rect hole) => CropHintRatio = hole.Width > 0 && hole.Height > 0 ? (double)hole.Width / hole.Height : 0;
}
