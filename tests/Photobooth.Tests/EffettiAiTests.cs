/*
 * Covers two parts of AI output handling. SessionState.FotoB64 turns the original photo on disk
 * into a base64 downscaled JPEG. AiContentMark keeps a registry file of paths marked as AI
 * content, which must survive a reload. The registry path is static and shared, so the second test
 * points it at a temp file and restores it afterwards.
 */
using OpenCvSharp;
using Photobooth.Services;

namespace Photobooth.Tests;

public class EffettiAiTests
{
    [Fact]
    public void LaFotoDiRiferimentoEIlJpegRidottoDellOriginaleSuDisco()
    {
        string cartella = Directory.CreateTempSubdirectory().FullName;
        string originale = Path.Combine(cartella, "raw_prova.png");
        using (var foto = new Mat(1500, 3000, MatType.CV_8UC3, new Scalar(30, 120, 210)))
            Cv2.ImWrite(originale, foto);
        var stato = new SessionState { PathOriginale = originale };

        byte[] jpg = Convert.FromBase64String(stato.FotoB64);
        using var letta = Cv2.ImDecode(jpg, ImreadModes.Color);

        // FF D8 are the JPEG start bytes; the 3000x1500 source comes back at 1920x960, keeping the
        // 2:1 ratio.
        Assert.Equal(new[] { 0xFF, 0xD8 }, jpg.Take(2).Select(b => (int)b));
        Assert.Equal(1920, letta.Width);
        Assert.Equal(960, letta.Height);
        // A missing original gives an empty string instead of throwing.
        Assert.Equal("", new SessionState { PathOriginale = Path.Combine(cartella, "manca.jpg") }.FotoB64);
    }

    [Fact]
    public void UnFileSegnatoComeAiResteSegnatoAncheRileggendoIlRegistro()
    {
        string cartella = Directory.CreateTempSubdirectory().FullName;
        string precedente = AiContentMark.FileRegistro;
        try
        {
            AiContentMark.FileRegistro = Path.Combine(cartella, "contenuti_ai.txt");
            AiContentMark.Ricarica();
            string finale = Path.Combine(cartella, "finale.jpg");

            AiContentMark.MarcaFile(finale);
            // Marking the same path twice must still leave a single line in the registry file.
            AiContentMark.MarcaFile(finale);
            AiContentMark.Ricarica();

            Assert.True(AiContentMark.Marcato(finale));
            Assert.False(AiContentMark.Marcato(Path.Combine(cartella, "originale.jpg")));
            Assert.Single(File.ReadAllLines(AiContentMark.FileRegistro));
        }
        finally
        {
            // Restoring the previous path and reloading leaves later tests on the registry they
            // had before.
            AiContentMark.FileRegistro = precedente;
            AiContentMark.Ricarica();
        }
    }
}
