/*
 * Checks the reduced strip of frame shape forma-5: its area on the shape, its generation size, the
 * window and text box inside it, and how RiportaSuForma pastes a generated part back into a
 * full-size image.
 */
using OpenCvSharp;
using Photobooth.Services;

namespace Photobooth.Tests;

public class EditorCorniceEditorTests
{
    [Fact]
    public void LaStrisciaSiGeneraNellaParteConLaScrittaESiRiportaAlSuoPosto()
    {
        var forma = EditorCornice.Forme.Single(f => f.Id == "forma-5");

        var area = EditorCornice.AreaRidotta(forma)!.Value;
        Assert.Equal(new Rect(0, 900, 600, 900), area);
        Assert.Null(EditorCornice.AreaRidotta(EditorCornice.Forme.Single(f => f.Id == "forma-3")));

        var ridotta = EditorCornice.Ridotta(forma, area);
        // The generation size 592×896 is the largest multiple of 16 not above 600 and 900.
        Assert.Equal((600, 900, 592, 896), (ridotta.W, ridotta.H, ridotta.GenW, ridotta.GenH));
        // Only the window that reaches into the part stays, cut at its top edge.
        Assert.Equal(new[] { new Rect(30, 0, 540, 395) }, ridotta.Finestre);
        Assert.Equal(new Rect(30, 410, 540, 470), ridotta.Scritta);

        var parte = new Mat(ridotta.H, ridotta.W, MatType.CV_8UC3, new Scalar(10, 20, 30));
        using var intera = EditorCornice.RiportaSuForma(forma, area, parte);
        Assert.Equal((forma.W, forma.H), (intera.Width, intera.Height));
        Assert.Equal(new Vec3b(10, 20, 30), intera.At<Vec3b>(area.Y + 5, area.X + 5));
        // Outside the pasted area the image keeps another colour, here BGR 237, 243, 246.
        Assert.Equal(new Vec3b(237, 243, 246), intera.At<Vec3b>(10, 10));
        // RiportaSuForma disposes the part it is given, so the caller must not use it afterwards.
        Assert.True(parte.IsDisposed);
    }
}
