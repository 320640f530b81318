using OpenCvSharp;

namespace Photobooth.Services;

// La foto di riferimento che gli effetti AI mandano al worker.
public sealed partial class SessionState
{
    /// <summary>Lato lungo massimo della foto inviata al worker.</summary>
    private const int LatoMaxRiferimento = 1920;

    /// <summary>
    /// La foto della sessione in JPEG base64: la prima posa in memoria, altrimenti l'originale su
    /// disco; ridotta a 1920 px sul lato lungo. Vuota se non c'e' nessuna delle due.
    /// </summary>
    public string FotoB64
    {
        get
        {
            Mat? letta = null;
            try
            {
                Mat foto;
                if (PoseMats.Count > 0 && !PoseMats[0].Empty()) foto = PoseMats[0];
                else if (!string.IsNullOrEmpty(PathOriginale) && File.Exists(PathOriginale))
                    foto = letta = Cv2.ImRead(PathOriginale, ImreadModes.Color);
                else return Costanti.VuotaStr();
                if (foto.Empty()) return Costanti.VuotaStr();

                double scala = Math.Min(1.0, (double)LatoMaxRiferimento / Math.Max(foto.Width, foto.Height));
                using var ridotta = new Mat();
                if (scala < 1.0)
                    Cv2.Resize(foto, ridotta, new Size((int)Math.Round(foto.Width * scala), (int)Math.Round(foto.Height * scala)), 0, 0, InterpolationFlags.Area);
                else
                    foto.CopyTo(ridotta);
                Cv2.ImEncode(".jpg", ridotta, out byte[] jpg, new ImageEncodingParam(ImwriteFlags.JpegQuality, 92));
                return Convert.ToBase64String(jpg);
            }
            finally { letta?.Dispose(); }
        }
    }
}
