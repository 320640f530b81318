using Photobooth.Services;

namespace Photobooth.Tests;

public class CamereScattoTests
{
    [Fact]
    public void LaSessioneSenzaWebcamNonApreLaCamera()
    {
        // Come l'apertura della sessione: un dispositivo che non c'e' da' false e lascia la
        // webcam chiusa, cosi' la sessione mostra l'avviso invece del live.
        var cam = new CameraService();

        bool aperta = CameraService.ApriLive(cam, false, false, false, 99,
            delayMs: CameraService.OpenWarmupDelayMs, targetResolution: (1280, 720), cameraName: "");

        Assert.False(aperta);
        Assert.False(cam.IsOpen);
        Assert.Equal(0, cam.LarghezzaConfigurata);
    }
}
