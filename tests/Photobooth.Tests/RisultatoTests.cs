using Photobooth.Services;

namespace Photobooth.Tests;

public class RisultatoStringsTests
{
    [Fact]
    public void IlTestoSegueLaLinguaScelta()
    {
        string prima = Strings.Lingua;
        try
        {
            Strings.Lingua = "IT";
            Assert.Equal("Conferma", Strings.L("Conferma", "Confirm"));
            Strings.Lingua = "de";
            Assert.Equal("Confirm", Strings.L("Conferma", "Confirm"));
        }
        finally { Strings.Lingua = prima; }
    }
}

public class RisultatoCameraServiceTests
{
    [Fact]
    public void LIndiceOpenCvSiTrovaPerNomeNelBackendGiusto()
    {
        CameraService.ImpostaNomiDispositivi(
            new[] { "Integrated Camera", "Insta360 Link", "OBS Virtual Camera" },
            new[] { "Insta360 Link" });

        Assert.Equal(3, CameraService.DShowDeviceCount);
        Assert.Equal(1, CameraService.MsmfDeviceCount);
        Assert.Equal(1, CameraService.GetOpenCvIndexPerNome("insta360 link", isDShow: true));
        // Senza il nome esatto vale il primo dispositivo che lo contiene.
        Assert.Equal(2, CameraService.GetOpenCvIndexPerNome("OBS", isDShow: true));
        Assert.Equal(0, CameraService.GetOpenCvIndexPerNome("Insta360", isDShow: false));
        Assert.Equal(-1, CameraService.GetOpenCvIndexPerNome("Brio", isDShow: false));
    }
}
