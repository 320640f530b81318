using OpenCvSharp;
using Photobooth.Services;

namespace Photobooth.Tests;

public class AvvioTests
{
    /// <summary>Un pacchetto KLV del Local Set UAS con latitudine (tag 13) e longitudine (tag 14).</summary>
    private static byte[] Pacchetto(double lat, double lon)
    {
        static byte[] Valore(int tag, double gradi, double ampiezza)
        {
            int grezzo = (int)Math.Round(gradi / (ampiezza / 4294967294.0));
            return new[] { (byte)tag, (byte)4, (byte)(grezzo >> 24), (byte)(grezzo >> 16), (byte)(grezzo >> 8), (byte)grezzo };
        }
        byte[] corpo = Valore(13, lat, 180).Concat(Valore(14, lon, 360)).ToArray();
        byte[] chiave = { 0x06, 0x0E, 0x2B, 0x34, 0x02, 0x0B, 0x01, 0x01, 0x0E, 0x01, 0x03, 0x01, 0x01, 0x00, 0x00, 0x00 };
        return chiave.Append((byte)corpo.Length).Concat(corpo).ToArray();
    }

    [Fact]
    public void LePosizioniDelVideoDannoPartenzaArrivoEStrada()
    {
        // Un grado di latitudine lungo lo stesso meridiano e' circa 111,2 km.
        byte[] flusso = new byte[] { 0xFF, 0x00 }.Concat(Pacchetto(45.0, 9.0)).Concat(Pacchetto(46.0, 9.0)).ToArray();
        var klv = GpsVideoService.DaPacchetti(flusso);
        Assert.True(klv.hasGps);
        Assert.Equal(45.0, klv.latIniziale, 4);
        Assert.Equal(46.0, klv.latFinale, 4);
        Assert.Equal(9.0, klv.lonFinale, 4);
        Assert.InRange(klv.km, 111.0, 111.4);
        Assert.False(GpsVideoService.DaPacchetti(new byte[] { 1, 2, 3 }).hasGps);
    }

    [Fact]
    public void IlQrDellaProiezioneHaIlColoreDAccentoSeScuroAbbastanza()
    {
        var (scuro, chiaro) = WebServer.AccentPairFor("#102080");
        Assert.Equal(new byte[] { 0x10, 0x20, 0x80, 255 }, scuro);
        Assert.Equal(new byte[] { 0, 0, 0, 255 }, WebServer.AccentPairFor("#FFEE00").scuro);

        using Mat qr = Url.QrCodeMatrix("https://esempio.example/q/abc", scuro, chiaro, out int lato);
        Assert.Equal(qr.Width, lato);
        Assert.Equal(qr.Width, qr.Height);
        // L'angolo in alto a sinistra e' la zona bianca attorno al codice; poco dentro c'e' il
        // quadrato di riferimento, nel colore d'accento (BGR(A) in OpenCV).
        var margine = qr.Get<Vec4b>(2, 2);
        Assert.Equal(255, margine.Item0);
        var modulo = qr.Get<Vec4b>(45, 45);
        Assert.Equal((0x80, 0x20, 0x10), (modulo.Item0, modulo.Item1, modulo.Item2));
    }
}
