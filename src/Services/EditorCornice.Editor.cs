using System;
using System.Linq;
using OpenCvSharp;

namespace Photobooth.Services;

public static partial class EditorCornice
{
    /// <summary>Su un foglio più lungo di 3:2 l'AI lavora sulla parte 3:2 che contiene la
    /// fascia della scritta; null se il foglio va bene intero.</summary>
    public static Rect? AreaRidotta(FormaCornice forma)
    {
        bool alto = forma.H > forma.W;
        int lungo = alto ? forma.H : forma.W, corto = alto ? forma.W : forma.H;
        if (lungo * 2 <= corto * 3) return null;
        int parte = corto * 3 / 2;
        var s = forma.Scritta;
        // The part lies against the end of the sheet the band is nearer to. For example, the
        // 600x1800 strip with its band at the bottom gives the lower 600x900.
        bool inFondo = alto ? s.Y + s.Height / 2 >= forma.H / 2 : s.X + s.Width / 2 >= forma.W / 2;
        int inizio = inFondo ? lungo - parte : 0;
        return alto ? new Rect(0, inizio, forma.W, parte) : new Rect(inizio, 0, parte, forma.H);
    }

    /// <summary>La forma ridotta alla parte data: finestre e scritta spostate e tagliate.</summary>
    public static FormaCornice Ridotta(FormaCornice forma, Rect area)
    {
        Rect Dentro(Rect r)
        {
            var t = r & area;
            return new Rect(t.X - area.X, t.Y - area.Y, t.Width, t.Height);
        }
        var finestre = forma.Finestre.Select(Dentro).Where(r => r.Width > 0 && r.Height > 0).ToArray();
        return forma with
        {
            W = area.Width, H = area.Height, Finestre = finestre, Scritta = Dentro(forma.Scritta),
            GenW = area.Width / 16 * 16, GenH = area.Height / 16 * 16, Png = null
        };
    }

    /// <summary>La cornice intera dalla parte fatta dall'AI: il resto resta la tela chiara con
    /// le finestre grigie, che la regolazione poi riempie. La parte passata viene liberata.</summary>
    public static Mat RiportaSuForma(FormaCornice forma, Rect area, Mat parte)
    {
        var intera = Tela(forma);
        using var giusta = new Mat();
        Cv2.Resize(parte, giusta, area.Size, 0, 0, InterpolationFlags.Area);
        using (var dove = new Mat(intera, area)) giusta.CopyTo(dove);
        parte.Dispose();
        return intera;
    }
}
