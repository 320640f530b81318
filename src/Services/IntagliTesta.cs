using OpenCvSharp;

namespace Photobooth.Services;

/// <summary>Le persone di una foto, per centrarvi il ritaglio del certificato.</summary>
public static class IntagliTesta
{
    /// <summary>
    /// I riquadri delle persone: in una foto scontornata (con il canale alpha) le sagome con
    /// opacità almeno <paramref name="soglia"/> (0-1) e grandi almeno l'1% della foto, altrimenti
    /// i volti in primo piano.
    /// </summary>
    public static List<Rect> RiquadriPersone(Mat foto, double soglia = 0.5)
    {
        if (foto.Channels() < 4) return Vision.FaceCounter.RilevaVolti(foto);
        using var alfa = new Mat();
        Cv2.ExtractChannel(foto, alfa, 3);
        using var sagome = new Mat();
        Cv2.Threshold(alfa, sagome, Math.Clamp(soglia, 0, 1) * 255 - 1, 255, ThresholdTypes.Binary);
        Cv2.FindContours(sagome, out Point[][] contorni, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        long minima = (long)foto.Width * foto.Height / 100;
        return contorni.Select(Cv2.BoundingRect).Where(r => (long)r.Width * r.Height >= minima).ToList();
    }
}
