/*
 * Checks the frame editor in EditorCornice. A shape's canvas, or a drawing, is read back into
 * window rectangles, and those windows are cut as transparent holes in a four-channel frame. A
 * miniature paints the windows and the caption area in fixed colors. Each test picks its shape
 * from EditorCornice.Forme by Id with Single, so forma-3, forma-5 and forma-6 must each exist
 * exactly once.
 */
using OpenCvSharp;
using Photobooth.Services;

namespace Photobooth.Tests;

public class EditorCorniceTests
{
    [Fact]
    public void LeFinestreDisegnateDiventanoBuchiTrasparentiDellaCornice()
    {
        var forma = EditorCornice.Forme.Single(f => f.Id == "forma-5");
        using var tela = EditorCornice.Tela(forma);

        var finestre = EditorCornice.FinestreDellAi(tela, forma);
        // An untouched canvas must give back exactly the shape's own windows.
        Assert.Equal(forma.Finestre, finestre);

        using var cornice = EditorCornice.Cornice(tela, finestre);
        Assert.Equal(MatType.CV_8UC4, cornice.Type());
        var dentro = finestre[1];
        // Channel 3 is alpha: 0 at the centre of the second window means a hole, and 255 five
        // pixels inside the caption box means opaque.
        Assert.Equal(0, cornice.At<Vec4b>(dentro.Y + dentro.Height / 2, dentro.X + dentro.Width / 2)[3]);
        Assert.Equal(255, cornice.At<Vec4b>(forma.Scritta.Y + 5, forma.Scritta.X + 5)[3]);
    }

    [Fact]
    public void UnaFinestraNonDisegnataRestaQuellaPrevista()
    {
        var forma = EditorCornice.Forme.Single(f => f.Id == "forma-6");
        using var disegno = new Mat(forma.H, forma.W, MatType.CV_8UC3, EditorCornice.Chiaro);
        // Only the first window is painted grey on the light background, yet the full list is
        // expected back, so undrawn windows keep the shape's own rectangles.
        Cv2.Rectangle(disegno, forma.Finestre[0], EditorCornice.Grigio, -1);

        var finestre = EditorCornice.FinestreDellAi(disegno, forma);

        Assert.Equal(forma.Finestre, finestre);
    }

    [Fact]
    public void LaMiniaturaDisegnaLeFinestreScureELaScritta()
    {
        var forma = EditorCornice.Forme.Single(f => f.Id == "forma-3");
        using var sagoma = EditorCornice.Miniatura(forma);
        var finestra = forma.Finestre[0];
        // Colors are BGR, sampled 10 pixels inside the first window.
        Assert.Equal(new Vec3b(70, 58, 50), sagoma.At<Vec3b>(finestra.Y + 10, finestra.X + 10));
        var s = forma.Scritta;
        Assert.Equal(new Vec3b(160, 100, 200), sagoma.At<Vec3b>(s.Y + s.Height / 2 - s.Height / 8, s.X + s.Width / 2));
    }
}
