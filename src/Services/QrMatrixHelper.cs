using System.Windows.Media.Imaging;
using OpenCvSharp;

namespace Photobooth.Services;

/// <summary>L'immagine di un QR pronta per la finestra.</summary>
public static class QrMatrixHelper
{
    /// <summary>Sotto questo lato il QR si ingrandisce prima di passare alla finestra.</summary>
    private const int LatoMinimo = 1000;

    /// <summary>
    /// Il QR come immagine congelata (si crea anche fuori dal thread della finestra). Con
    /// <paramref name="nearestScaling"/> un codice piccolo si ingrandisce a moduli pieni, cosi'
    /// i bordi restano netti quando la finestra lo scala.
    /// </summary>
    public static BitmapImage ToBitmapImage(Mat matrice, bool nearestScaling)
    {
        int fattore = nearestScaling && matrice.Width > 0 ? Math.Max(1, (LatoMinimo + matrice.Width - 1) / matrice.Width) : 1;
        using var grande = new Mat();
        if (fattore > 1)
            Cv2.Resize(matrice, grande, new OpenCvSharp.Size(matrice.Width * fattore, matrice.Height * fattore), 0, 0, InterpolationFlags.Nearest);
        Cv2.ImEncode(".png", fattore > 1 ? grande : matrice, out byte[] png);
        return BitmapHelper.DaDati(png);
    }
}
