/*
 * Checks camera frame processing. Preparing the live screen frame crops to the given aspect with
 * zoom and returns four channels. The sepia effect warms grey and returns a new image.
 */
using OpenCvSharp;
using Photobooth.Services;

namespace Photobooth.Tests;

public class FotocameraTests
{
    [Fact]
    public void IlFramePerLoSchermoRitagliaAlForoConLoZoom()
    {
        // Meta' sinistra nera e destra bianca: al centro, quadrato e con zoom 2, restano 540x540
        // divisi a meta'.
        using var frame = new Mat(1080, 1920, MatType.CV_8UC3, Scalar.Black);
        frame[new OpenCvSharp.Rect(960, 0, 960, 1080)].SetTo(Scalar.White);

        // With aspect 1.0 the square side is the frame height, 1080, and zoom 2 halves it to 540.
        using var schermo = CameraService.PreparaFrameSchermo(frame, 1.0, 2.0, LiveEffect.None);

        Assert.Equal(new OpenCvSharp.Size(540, 540), schermo.Size());
        Assert.Equal(4, schermo.Channels());
        Assert.Equal(0, schermo.At<Vec4b>(270, 100).Item0);
        Assert.Equal(255, schermo.At<Vec4b>(270, 440).Item0);
    }

    [Fact]
    public void LEffettoSeppiaScaldaIlGrigio()
    {
        using var grigio = new Mat(2, 2, MatType.CV_8UC3, new Scalar(100, 100, 100));

        using var seppia = CameraService.ApplyLiveEffect(grigio, LiveEffect.Sepia);

        var px = seppia.At<Vec3b>(0, 0);
        Assert.True(px.Item2 > px.Item1 && px.Item1 > px.Item0, $"B={px.Item0} G={px.Item1} R={px.Item2}");
        // The input must stay unchanged, so the effect writes to a separate Mat.
        Assert.Equal(new Vec3b(100, 100, 100), grigio.At<Vec3b>(0, 0));
    }
}
