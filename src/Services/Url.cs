using OpenCvSharp;
using QRCoder;

namespace Photobooth.Services;

/// <summary>I link dei QR: quelli accorciati dal servizio e l'immagine del codice con i suoi colori.</summary>
public static class Url
{
    /// <summary>Un link accorciato e' buono solo se inizia cosi': il telefono lo apre in modo sicuro.</summary>
    public const string QrBridgeScheme = "https://";

    /// <summary>Pixel per modulo del codice disegnato.</summary>
    private const int PixelPerModulo = 10;

    /// <summary>
    /// Il QR del testo come immagine BGRA, scuro su chiaro nei colori dati (RGBA).
    /// <paramref name="sources"/> e' il lato dell'immagine in pixel; senza <paramref name="margine"/>
    /// il codice non ha la sua zona chiara attorno.
    /// </summary>
    public static Mat QrCodeMatrix(string testo, byte[] scuro, byte[] chiaro, out int sources, bool margine = true)
    {
        using var generatore = new QRCodeGenerator();
        using QRCodeData dati = generatore.CreateQrCode(testo, QRCodeGenerator.ECCLevel.M);
        byte[] png = new PngByteQRCode(dati).GetGraphic(PixelPerModulo, scuro, chiaro, margine);
        Mat immagine = Cv2.ImDecode(png, ImreadModes.Unchanged);
        if (immagine.Empty())
        {
            immagine.Dispose();
            throw new InvalidOperationException("QR non disegnato");
        }
        sources = immagine.Width;
        return immagine;
    }
}

/// <summary>I colori delle pagine e dei QR della proiezione, secondo lo schema scelto.</summary>
public static class WebServer
{
    private static readonly byte[] Nero = { 0, 0, 0, 255 };
    private static readonly byte[] Bianco = { 255, 255, 255, 255 };

    /// <summary>
    /// La coppia (scuro, chiaro) in RGBA per lo schema: il suo colore d'accento (#RRGGBB) su
    /// bianco; senza schema, o con un accento troppo chiaro per essere letto, nero su bianco.
    /// </summary>
    public static (byte[] scuro, byte[] chiaro) AccentPairFor(string? schema)
    {
        string esadecimale = (schema ?? "").Trim().TrimStart('#');
        if (esadecimale.Length != 6 || !int.TryParse(esadecimale, System.Globalization.NumberStyles.HexNumber, null, out int rgb))
            return (Nero, Bianco);
        byte r = (byte)(rgb >> 16), g = (byte)(rgb >> 8), b = (byte)rgb;
        // Luminanza percepita: sopra meta' il contrasto col bianco non basta a un lettore di QR.
        double luminanza = (0.299 * r + 0.587 * g + 0.114 * b) / 255.0;
        return luminanza > 0.5 ? (Nero, Bianco) : (new[] { r, g, b, (byte)255 }, Bianco);
    }
}
