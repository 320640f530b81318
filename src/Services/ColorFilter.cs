using OpenCvSharp;

namespace Photobooth.Services;

/// <summary>
/// Applicazione software di tinta, temp, saturazione, contrasto e esposizione
/// sul frame della camera.
/// </summary>
public static class ColorFilter
{
    public static void Applica(Mat bgr)
    {
        if (bgr is null || bgr.Empty()) return;
        if (!AppConfig.FiltroColoreAttivo()) return;

        int tint = AppConfig.ColorTint;
        int temp = AppConfig.ColorTemp;
        int sat = AppConfig.ColorSaturazione;
        int cont = AppConfig.ContrastoHardware ? 0 : AppConfig.ColorContrasto;
        int esp = AppConfig.EsposizioneHardware ? 0 : AppConfig.ColorEsposizione;

        // Esposizione: fattore 2^(v/25)
        if (esp != 0)
        {
            // Each 25 steps of exposure doubles brightness: 25 gives scale 2, -25 gives 0.5, 50
            // gives 4. ConvertTo to CV_8UC3 saturates, so bright pixels clip at 255.
            double scale = Math.Pow(2, esp / 25.0);
            bgr.ConvertTo(bgr, MatType.CV_8UC3, scale);
        }

        // Tinta/temperatura: temp caldo-freddo sui canali b e r, tinta verde-magenta sul canale g
        if (tint != 0 || temp != 0)
        {
            // Positive temp adds half its value to blue and subtracts it from red; temp 20 gives
            // +10 blue, -10 red. Positive tint lowers green by half its value.
            double b = temp * 0.5;
            double g = -tint * 0.5;
            double r = -temp * 0.5;
            Cv2.Add(bgr, new Scalar(b, g, r), bgr);
        }

        // Saturazione rispetto alla versione in scala di grigi
        if (sat != 0)
        {
            // Positive values scale up to double at 100; negative ones fall faster, so -50 gives
            // factor 0 and full grey. Below -50 the factor turns negative.
            double f = sat >= 0 ? 1.0 + sat / 100.0 : 1.0 + sat / 50.0;
            using var gray = new Mat();
            using var desat = new Mat();
            Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
            Cv2.CvtColor(gray, desat, ColorConversionCodes.GRAY2BGR);
            Cv2.AddWeighted(bgr, f, desat, 1.0 - f, 0, bgr);
        }

        // Contrasto intorno al mezzo.
        if (cont != 0)
        {
            // Offset keeps 128 fixed: cont 125 gives c=2, offset -128, so 128 maps to 128 and 200
            // to 255.
            double c = 1.0 + cont / 125.0;
            double offset = 128.0 * (1.0 - c);
            bgr.ConvertTo(bgr, MatType.CV_8UC3, c, offset);
        }
    }
}
