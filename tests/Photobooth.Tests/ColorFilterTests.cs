/*
 * Checks that ColorFilter.Applica leaves a grey frame unchanged at ColorTemp 0. At 20 it raises
 * blue by 10 and lowers red by 10 (BGR order), and the global setting is reset afterwards.
 */
using OpenCvSharp;
using Photobooth.Services;

namespace Photobooth.Tests;

public class ColorFilterTests
{
    [Fact]
    public void LaTemperaturaScaldaIlBluERaffreddaIlRosso()
    {
        using var frame = new Mat(4, 4, MatType.CV_8UC3, new Scalar(100, 100, 100));
        ColorFilter.Applica(frame);
        Assert.Equal(new Vec3b(100, 100, 100), frame.At<Vec3b>(0, 0));

        AppConfig.ColorTemp = 20;
        try { ColorFilter.Applica(frame); }
        finally { AppConfig.ColorTemp = 0; }

        Assert.Equal(new Vec3b(110, 100, 90), frame.At<Vec3b>(2, 2));
    }
}
