using OpenCvSharp;
using Photobooth.Services;

namespace Photobooth.Tests;

public class AvvioTests
{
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
