/*
 * Tests PartyID compositing of the final photo. The shot goes into the transparent black hole of
 * an event graphic, cropped around the people, with rounded corners, a logo and a QR code carrying
 * the party id. Without a graphic the whole shot is used, and a missing shot throws before
 * anything is written. It also checks IntagliTesta finding person boxes from the alpha of a
 * cut-out shot. Each test instance gets its own temp folder, removed in Dispose.
 */
using OpenCvSharp;
using Photobooth.Services;

namespace Photobooth.Tests;

public class PartyIdTests : IDisposable
{
    private readonly string _cartella = Directory.CreateTempSubdirectory("partyid-").FullName;

    public void Dispose() => Directory.Delete(_cartella, true);

    /// <summary>
    /// Writes the image into the test folder and disposes it, so callers can pass freshly made Mats
    /// without a using.
    /// </summary>
    private string Png(string nome, Mat img)
    {
        var percorso = Path.Combine(_cartella, nome);
        Cv2.ImWrite(percorso, img);
        img.Dispose();
        return percorso;
    }

    /// <summary>
    /// JPEG output shifts colors, so each BGR channel may be up to 39 away from the expected value.
    /// </summary>
    private static void Vicino(Vec3b px, byte b, byte g, byte r) =>
        Assert.True(Math.Abs(px.Item0 - b) < 40 && Math.Abs(px.Item1 - g) < 40 && Math.Abs(px.Item2 - r) < 40, px.ToString());

    [Fact]
    public void LoScattoVaNelBucoDellaGraficaConLogoEIlQrDelCodice()
    {
        var grafica = new Mat(600, 900, MatType.CV_8UC4, new Scalar(255, 0, 0, 255));
        // Scalar.All(0) also zeroes alpha, so this 300x300 square at (60,60) is the transparent
        // hole; the rest of the graphic is opaque blue in BGR.
        grafica.Rectangle(new Rect(60, 60, 300, 300), Scalar.All(0), -1);
        // Lo scatto: rosso a sinistra, verde a destra; le persone stanno a destra.
        var foto = new Mat(400, 800, MatType.CV_8UC3, new Scalar(0, 0, 255));
        foto.Rectangle(new Rect(400, 0, 400, 400), new Scalar(0, 255, 0), -1);
        using var pid = PartyID.Crea();
        var qr = Png("qr.png", Url.QrCodeMatrix(pid.PartyID, [0, 0, 0, 255], [255, 255, 255, 255], out _));
        var uscita = Path.Combine(_cartella, "finale.jpg");

        // The output keeps the graphic's 900x600 size; the logo check at row 45, column 750 falls
        // inside a logo placed from x 700, y 20.
        PartyID.ComponiCornice(qr, heldaImg: Png("foto.png", foto), composite: uscita, redOrange: true, cert: null, partyID: pid.PartyID,
            banner: 0, interni: 0, messaggi: null, logo: Png("logo.png", new Mat(50, 100, MatType.CV_8UC3, new Scalar(0, 0, 255))),
            logoPos: [700, 20, 100], hashtag: "#festa", logoEffetto: 0, raggioArrotondamento: 40, branca: true,
            figura: new Rect(250, 50, 100, 100), senzaSfondo: false, foglioBianco: true, cybenex: false,
            percorsoGrafica: Png("grafica.png", grafica));

        using var img = Cv2.ImRead(uscita);
        Assert.Equal((900, 600), (img.Width, img.Height));
        Vicino(img.At<Vec3b>(210, 80), 0, 255, 0);       // il buco, ritagliato sulle persone
        Vicino(img.At<Vec3b>(66, 66), 255, 255, 255);     // l'angolo arrotondato sul fondo bianco
        Vicino(img.At<Vec3b>(500, 30), 255, 0, 0);        // la grafica
        Vicino(img.At<Vec3b>(45, 750), 0, 0, 255);        // il logo
        using var lettore = new QRCodeDetector();
        Assert.Equal(pid.PartyID, lettore.DetectAndDecode(img, out _));
    }

    [Fact]
    public void SenzaGraficaLoScattoInteroPortaIlQrESenzaScattoNonSiScriveNulla()
    {
        using var pid = PartyID.Crea();
        var qr = Png("qr.png", Url.QrCodeMatrix(pid.PartyID, [0, 0, 0, 255], [255, 255, 255, 255], out _));
        var foto = Png("foto.png", new Mat(600, 800, MatType.CV_8UC3, new Scalar(0, 0, 255)));
        var uscita = Path.Combine(_cartella, "finale.jpg");
        // Positional call whose graphic path points to a file that does not exist, so the whole
        // shot is composed.
        void Componi(string scatto) => PartyID.ComponiCornice(qr, scatto, uscita, false, null, pid.PartyID, 0, 0, null, null, null,
            null, 0, 0, true, default, false, false, false, Path.Combine(_cartella, "manca.png"));

        Componi(foto);
        using var img = Cv2.ImRead(uscita);
        Assert.Equal((800, 600), (img.Width, img.Height));
        Vicino(img.At<Vec3b>(20, 20), 0, 0, 255);
        using var lettore = new QRCodeDetector();
        Assert.Equal(pid.PartyID, lettore.DetectAndDecode(img, out _));

        File.Delete(uscita);
        // A missing shot throws FileNotFoundException, and no output file may be left behind.
        Assert.Throws<FileNotFoundException>(() => Componi(Path.Combine(_cartella, "manca.jpg")));
        Assert.False(File.Exists(uscita));
    }

    [Fact]
    public void LePersoneDiUnoScattoScontornatoSonoLeSagomeAbbastanzaOpache()
    {
        // Transparent background with three red rectangles: one fully opaque, one at alpha 120,
        // and a 10x10 speck.
        using var foto = new Mat(400, 600, MatType.CV_8UC4, Scalar.All(0));
        foto.Rectangle(new Rect(50, 100, 100, 250), new Scalar(0, 0, 255, 255), -1);
        foto.Rectangle(new Rect(300, 80, 120, 300), new Scalar(0, 0, 255, 120), -1);
        foto.Rectangle(new Rect(500, 10, 10, 10), new Scalar(0, 0, 255, 255), -1);   // sotto l'1%: non è una persona

        // At threshold 0.30, alpha 120 (about 0.47 of 255) counts as a person, while at 0.5 only
        // the opaque one does. The 100-pixel speck is under 1% of the 240000-pixel image.
        Assert.Equal(new[] { new Rect(50, 100, 100, 250), new Rect(300, 80, 120, 300) }, IntagliTesta.RiquadriPersone(foto, 0.30).OrderBy(r => r.X));
        Assert.Equal(new[] { new Rect(50, 100, 100, 250) }, IntagliTesta.RiquadriPersone(foto, 0.5));
    }
}
