// Sostituto di OpenCvSharp.WpfExtensions (pacchetto non disponibile qui): solo le conversioni che
// il programma chiama, tra Mat di OpenCV e BitmapSource di WPF, fatte copiando davvero i pixel.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.WpfExtensions;

public static class BitmapSourceConverter
{
    /// <summary>Mat a 8 bit con 1, 3 o 4 canali (grigio, BGR, BGRA) in una BitmapSource.</summary>
    public static BitmapSource ToBitmapSource(this Mat src)
    {
        if (src.Depth() != MatType.CV_8U)
            throw new ArgumentException("Mat a 8 bit richiesto", nameof(src));
        PixelFormat formato = src.Channels() switch
        {
            1 => PixelFormats.Gray8,
            3 => PixelFormats.Bgr24,
            4 => PixelFormats.Bgra32,
            _ => throw new ArgumentException("numero di canali non gestito: " + src.Channels(), nameof(src)),
        };
        int passo = (int)src.Step();
        return BitmapSource.Create(src.Width, src.Height, 96, 96, formato, null,
            src.Data, passo * src.Height, passo);
    }

    /// <summary>BitmapSource in un Mat: grigio, BGR o BGRA secondo il formato; gli altri formati passano per BGRA.</summary>
    public static Mat ToMat(this BitmapSource src)
    {
        MatType tipo;
        if (src.Format == PixelFormats.Gray8) tipo = MatType.CV_8UC1;
        else if (src.Format == PixelFormats.Bgr24) tipo = MatType.CV_8UC3;
        else if (src.Format == PixelFormats.Bgra32 || src.Format == PixelFormats.Bgr32) tipo = MatType.CV_8UC4;
        else
        {
            src = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            tipo = MatType.CV_8UC4;
        }
        var dst = new Mat(src.PixelHeight, src.PixelWidth, tipo);
        int passo = (int)dst.Step();
        src.CopyPixels(Int32Rect.Empty, dst.Data, passo * dst.Rows, passo);
        return dst;
    }
}
