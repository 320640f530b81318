using OpenCvSharp;
using OpenCvSharp.Dnn;

namespace Photobooth.Vision
{
    /// <summary>Conta i volti presenti in un’immagine — usato per impaginare le stampe.</summary>
    internal static class FaceCounter
    {
        /// <summary>
        /// Frames are reduced so their longest side is at most 640 before detection.
        /// </summary>
        const int DetectMaxSide = 640;   // ridimensiono prima → velocissimo
        // Sotto questa quota dell'altezza del volto più grande il volto è
        // considerato di sfondo (quinta di legno, pubblico in fondo) e non
        // attiva lo scatto diviso a 2.
        const double PrimoPianoMin = 0.45;
        static FaceDetectorYN? _detector;
        static bool _initFallita;

        /// <summary>
        /// FaceDetectorYN è leggero e veloce (pochi ms), ideale per il conteggio
        /// in tempo reale. Caricato una sola volta.
        /// </summary>
        static FaceDetectorYN? Rilevatore()
        {
            // After a failed initialization this returns quickly without taking the lock, and
            // loading is never retried.
            if (_initFallita) return null;
            lock (_lock)
            {
                // This is checked again inside the lock so that only one thread creates the
                // detector.
                if (_detector != null || _initFallita) return _detector;
                try
                {
                    var root = System.IO.Path.Combine(AppContext.BaseDirectory, apa.bgt.bs(), apa.bgt.aav());
                    if (!System.IO.File.Exists(root))
                    {
                        Photobooth.Services.AppLogger.Warn(apa.bgt.aaW() + root + apa.bgt.DY());
                        _initFallita = true;
                        return null;
                    }
                    // The score threshold is 0.6, the NMS threshold 0.3 and top-k 5000, for a
                    // fixed input size of 640x640.
                    _detector = FaceDetectorYN.Create(
                        root,
                        "",
                        new Size(DetectMaxSide, DetectMaxSide),
                        0.6f,
                        0.3f,
                        5000);
                }
                catch (Exception ex)
                {
                    Photobooth.Services.AppLogger.Error(apa.bgt.aaw(), ex);
                    _initFallita = true;
                }
                return _detector;
            }
        }
        static readonly object _lock = new();

        /// <summary>
        /// Rilevamento a stampa-singola.
        /// </summary>
        public static List<Rect> RilevaVolti(Mat immagine)
        {
            var risultato = new List<Rect>();
            try
            {
                if (immagine is null || immagine.Empty()) return risultato;
                var det = Rilevatore();
                if (det is null) return risultato;

                // The scale is at most 1, so small images are never enlarged; for example
                // 1920x1080 gives a scale of 1/3, so the image becomes 640x360.
                var scala = System.Math.Min(1.0, DetectMaxSide / (double)System.Math.Max(immagine.Width, immagine.Height));
                var w = (int)System.Math.Round(immagine.Width * scala);
                var h = (int)System.Math.Round(immagine.Height * scala);

                // Il rilevatore lavora sulla dimensione fissa dichiarata all'init:
                // l'immagine ridotta va nell'angolo in alto a sinistra di un
                // riquadro nero di quella dimensione.
                using var reducedApp = new Mat(new Size(DetectMaxSide, DetectMaxSide), immagine.Type(), Scalar.Black);
                // The ROI shares memory with reducedApp, so Resize writes straight into the padded
                // frame.
                using var reducedRoi = new Mat(reducedApp, new Rect(0, 0, w, h));
                Cv2.Resize(immagine, reducedRoi, new Size(w, h), 0, 0, InterpolationFlags.Area);
                using var faces = new Mat();
                // Detect runs under the same lock, because the single detector instance is shared
                // between threads.
                lock (_lock) det.Detect(reducedApp, faces);

                for (int i = 0; i < faces.Rows; i++)
                {
                    // Boxes are mapped back by dividing by the scale, then clipped to the image;
                    // boxes with no area are dropped.
                    int x = (int)(faces.At<float>(i, 0) / scala);
                    int y = (int)(faces.At<float>(i, 1) / scala);
                    int fw = (int)(faces.At<float>(i, 2) / scala);
                    int fh = (int)(faces.At<float>(i, 3) / scala);
                    var r = new Rect(x, y, fw, fh) & new Rect(0, 0, immagine.Width, immagine.Height);
                    if (r.Width > 0 && r.Height > 0) risultato.Add(r);
                }
            }
            catch (Exception ex)
            {
                Photobooth.Services.AppLogger.Silent(apa.bgt.aaX(), ex);
            }
            // Considera solo i volti da primo piano: volti molto più piccoli del più
            // grande fra quelli rilevati nella stessa inquadratura sono ignorati.
            // Con un solo volto non si scarta nulla, perché non c'è un volto
            // principale a cui confrontarlo.
            if (risultato.Count < 2) return risultato;
            var altoMaggiore = 0;
            foreach (var v in risultato) altoMaggiore = System.Math.Max(altoMaggiore, v.Height);
            // With faces 200 and 80 pixels tall, the limit is 90, so the 80-pixel face is dropped.
            return risultato.FindAll(v => v.Height >= altoMaggiore * PrimoPianoMin);
        }

        /// <summary>Numero di volti da primo piano nell'immagine.</summary>
        public static int ContaVolti(Mat immagine) => RilevaVolti(immagine).Count;
    }
}
