using OpenCvSharp;
using Photobooth.Models;

namespace Photobooth.Services;

/// <summary>
/// Il video AI scaricato diventa quello dell'evento: ingrandito a 4K (2160 righe), con il logo del
/// video personalizzato sopra ogni fotogramma e la sua schermata finale in coda.
/// </summary>
public static class MontaggioVideo
{
    /// <summary>Altezza dell'esportazione 4K.</summary>
    public const int Altezza4k = 2160;

    /// <summary>
    /// Margine del logo rispetto alla larghezza, come nell'anteprima dell'editor (36 su 640): la
    /// posizione 0..1 del logo corre nello spazio libero fra i due margini.
    /// </summary>
    private const double MargineRelativo = 36.0 / 640;

    /// <summary>
    /// Scrive in <paramref name="outMp4"/> il video <paramref name="clip"/> a 4K con il logo
    /// (<paramref name="logo"/>, null = nessuno) e la schermata <paramref name="finale"/> (null =
    /// nessuna) tenuta per <see cref="VideoPersonalizzato.FinaleSecondi"/>. False se il video non si
    /// legge o non si scrive.
    /// </summary>
    public static bool Confeziona(string clip, string outMp4, string? logo, VideoPersonalizzato vp, Mat? finale,
                                  IProgress<int>? avanzamento = null)
    {
        using var cattura = new VideoCapture(clip);
        if (!cattura.IsOpened()) return false;
        double fps = cattura.Fps > 0 ? cattura.Fps : 30;
        int totali = Math.Max(1, cattura.FrameCount);
        using var fotogramma = new Mat();
        if (!cattura.Read(fotogramma) || fotogramma.Empty()) return false;

        // Larghezza pari, come vogliono i codificatori: 1280×720 diventa 3840×2160.
        int larghezza = (int)Math.Round(fotogramma.Width * (double)Altezza4k / fotogramma.Height / 2) * 2;
        var dim = new Size(larghezza, Altezza4k);
        using var firma = vp.LogoAcceso && logo != null ? Logo.Prepara(logo, vp, dim) : null;
        using var scrittore = ApriScrittore(outMp4, fps, dim);
        if (scrittore == null) return false;

        using var grande = new Mat();
        int scritti = 0;
        do
        {
            Cv2.Resize(fotogramma, grande, dim, 0, 0, InterpolationFlags.Cubic);
            firma?.Applica(grande);
            scrittore.Write(grande);
            avanzamento?.Report(Math.Min(99, ++scritti * 100 / totali));
        }
        while (cattura.Read(fotogramma) && !fotogramma.Empty());

        if (finale != null && !finale.Empty())
        {
            using var coda = Adatta(finale, dim);
            int quanti = (int)Math.Round(vp.FinaleSecondi * fps);
            for (int i = 0; i < quanti; i++) scrittore.Write(coda);
        }
        scrittore.Release();
        avanzamento?.Report(100);
        return true;
    }

    /// <summary>
    /// Lo scrittore col primo codec che si apre, nell'ordine del primo scrittore video
    /// (MainWindow.26): avc1 e H264, che i browser leggono, poi MP4V. Null se nessuno si apre.
    /// </summary>
    private static VideoWriter? ApriScrittore(string outMp4, double fps, Size dim)
    {
        foreach (int codec in new[] { VideoWriter.FourCC('a', 'v', 'c', '1'), VideoWriter.FourCC('H', '2', '6', '4'), VideoWriter.FourCC('m', 'p', '4', 'v') })
        {
            var tentativo = new VideoWriter(outMp4, (FourCC)codec, fps, dim);
            if (tentativo.IsOpened()) return tentativo;
            tentativo.Dispose();
            // Un tentativo fallito puo' lasciare un file vuoto.
            try { if (File.Exists(outMp4)) File.Delete(outMp4); } catch { }
        }
        return null;
    }

    /// <summary>
    /// La schermata finale portata alla misura del video senza deformarla: le bande che restano
    /// hanno il colore del suo angolo, cioe' il suo sfondo.
    /// </summary>
    private static Mat Adatta(Mat finale, Size dim)
    {
        using var bgr = new Mat();
        if (finale.Channels() == 4) Cv2.CvtColor(finale, bgr, ColorConversionCodes.BGRA2BGR);
        else finale.CopyTo(bgr);
        double scala = Math.Min((double)dim.Width / bgr.Width, (double)dim.Height / bgr.Height);
        var misura = new Size((int)(bgr.Width * scala), (int)(bgr.Height * scala));
        using var ridotta = new Mat();
        Cv2.Resize(bgr, ridotta, misura, 0, 0, InterpolationFlags.Cubic);
        var tela = new Mat(dim, MatType.CV_8UC3, new Scalar(bgr.At<Vec3b>(0, 0).Item0, bgr.At<Vec3b>(0, 0).Item1, bgr.At<Vec3b>(0, 0).Item2));
        ridotta.CopyTo(tela[new Rect((dim.Width - misura.Width) / 2, (dim.Height - misura.Height) / 2, misura.Width, misura.Height)]);
        return tela;
    }

    /// <summary>Il logo gia' scalato e premoltiplicato, da fondere su ogni fotogramma.</summary>
    private sealed class Logo : IDisposable
    {
        private readonly Rect _dove;
        private readonly Mat _colore = new();   // logo × opacita', in virgola mobile
        private readonly Mat _resto = new();    // 1 − opacita' per ogni pixel

        private Logo(Rect dove) => _dove = dove;

        /// <summary>Null se l'immagine non si legge.</summary>
        public static Logo? Prepara(string file, VideoPersonalizzato vp, Size dim)
        {
            using var letto = Cv2.ImRead(file, ImreadModes.Unchanged);
            if (letto.Empty()) return null;
            // Altezza dal cursore Grandezza, larghezza dalle proporzioni del logo.
            int alto = Math.Max(1, (int)(dim.Height * vp.LogoGrandezza));
            int largo = Math.Max(1, letto.Width * alto / letto.Height);
            int margine = (int)(dim.Width * MargineRelativo);
            int x = margine + (int)(vp.LogoX * Math.Max(0, dim.Width - largo - 2 * margine));
            int y = margine + (int)(vp.LogoY * Math.Max(0, dim.Height - alto - 2 * margine));
            var dove = new Rect(x, y, largo, alto).Intersect(new Rect(0, 0, dim.Width, dim.Height));
            if (dove.Width <= 0 || dove.Height <= 0) return null;

            using var scalato = new Mat();
            Cv2.Resize(letto, scalato, new Size(largo, alto), 0, 0, InterpolationFlags.Area);
            using var ritaglio = new Mat(scalato, new Rect(0, 0, dove.Width, dove.Height));
            var logo = new Logo(dove);
            using var bgr = new Mat();
            using var alfa = new Mat();
            if (ritaglio.Channels() == 4)
            {
                Cv2.CvtColor(ritaglio, bgr, ColorConversionCodes.BGRA2BGR);
                using var a = ritaglio.ExtractChannel(3);
                a.ConvertTo(alfa, MatType.CV_32F, 1.0 / 255);
            }
            else
            {
                if (ritaglio.Channels() == 1) Cv2.CvtColor(ritaglio, bgr, ColorConversionCodes.GRAY2BGR);
                else ritaglio.CopyTo(bgr);
                alfa.Create(ritaglio.Size(), MatType.CV_32F);
                alfa.SetTo(new Scalar(1));
            }
            // La trasparenza del video vale su tutto il logo, sopra la sua trasparenza propria.
            using Mat opaco = (alfa * (1 - vp.LogoTrasparenza)).ToMat();
            using Mat resto = (new Scalar(1) - opaco).ToMat();
            using var opaco3 = new Mat();
            Cv2.Merge([opaco, opaco, opaco], opaco3);
            Cv2.Merge([resto, resto, resto], logo._resto);
            using var bgrF = new Mat();
            bgr.ConvertTo(bgrF, MatType.CV_32FC3);
            Cv2.Multiply(bgrF, opaco3, logo._colore);
            return logo;
        }

        public void Applica(Mat fotogramma)
        {
            using var zona = new Mat(fotogramma, _dove);
            using var f = new Mat();
            zona.ConvertTo(f, MatType.CV_32FC3);
            Cv2.Multiply(f, _resto, f);
            Cv2.Add(f, _colore, f);
            f.ConvertTo(zona, MatType.CV_8UC3);
        }

        public void Dispose()
        {
            _colore.Dispose();
            _resto.Dispose();
        }
    }
}
