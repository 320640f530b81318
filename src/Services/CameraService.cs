using OpenCvSharp;

namespace Photobooth.Services;

/// <summary>
/// La webcam letta con VideoCapture di OpenCV, e gli effetti live che ogni sorgente applica al
/// frame prima di mostrarlo.
/// </summary>
public sealed partial class CameraService
{
    // Seppia sui canali in ordine B, G, R: ogni riga da' un canale d'uscita.
    private static readonly Mat Seppia = Mat.FromPixelData(3, 3, MatType.CV_32FC1, new float[]
    {
        0.131f, 0.534f, 0.272f,
        0.168f, 0.686f, 0.349f,
        0.189f, 0.769f, 0.393f,
    });

    /// <summary>L'effetto live su una copia del frame BGR; il Mat restituito e' del chiamante.</summary>
    public static Mat ApplyLiveEffect(Mat bgr, LiveEffect effect)
    {
        var esito = bgr.Clone();
        using var tmp = new Mat();
        A(esito, tmp, effect);
        return esito;
    }

    /// <summary>L'effetto live sul frame BGR stesso; <paramref name="tmp"/> e' un buffer di lavoro riusato tra i frame.</summary>
    public static void A(Mat bgr, Mat tmp, LiveEffect effect)
    {
        switch (effect)
        {
            case LiveEffect.BW:
                Cv2.CvtColor(bgr, tmp, ColorConversionCodes.BGR2GRAY);
                Cv2.CvtColor(tmp, bgr, ColorConversionCodes.GRAY2BGR);
                break;
            case LiveEffect.SoftBW:
                // Bianco e nero morbido: contrasto ridotto e neri sollevati.
                Cv2.CvtColor(bgr, tmp, ColorConversionCodes.BGR2GRAY);
                tmp.ConvertTo(tmp, MatType.CV_8UC1, 0.8, 32);
                Cv2.CvtColor(tmp, bgr, ColorConversionCodes.GRAY2BGR);
                break;
            case LiveEffect.Sepia:
                Cv2.Transform(bgr, tmp, Seppia);
                tmp.CopyTo(bgr);
                break;
            case LiveEffect.HiContrast:
                // Contrasto 1.5 attorno al grigio medio: 128 resta 128.
                bgr.ConvertTo(bgr, MatType.CV_8UC3, 1.5, -64);
                break;
            case LiveEffect.FilmWarm:
                Cv2.Add(bgr, new Scalar(-12, 4, 18), bgr);
                break;
            case LiveEffect.FilmCool:
                Cv2.Add(bgr, new Scalar(18, 4, -12), bgr);
                break;
        }
    }
}
