/*
 * Checks MontaggioVideo.Confeziona end to end on real files. A small clip is scaled to 4K height,
 * a logo with a transparent border is overlaid, and the ending screen is appended for the
 * configured seconds. The output is read back with VideoCapture to check size, frame count and
 * pixel colors, and the temp folder is deleted afterwards.
 */
using OpenCvSharp;
using Photobooth.Models;
using Photobooth.Services;

namespace Photobooth.Tests;

public class ProiezioneMontaggioVideoTests
{
    [Fact]
    public void IlVideoAiDiventa4kColLogoEFinisceConLaSchermataFinale()
    {
        string cartella = Directory.CreateTempSubdirectory("montaggio-").FullName;
        string clip = Path.Combine(cartella, "clip.mp4"), logo = Path.Combine(cartella, "logo.png"), fuori = Path.Combine(cartella, "video.mp4");
        try
        {
            // Dieci fotogrammi grigi 128×72 a 10 fps: un secondo di video scaricato.
            using (var scrittore = new VideoWriter(clip, FourCC.MP4V, 10, new Size(128, 72)))
            using (var grigio = new Mat(72, 128, MatType.CV_8UC3, new Scalar(128, 128, 128)))
                for (int i = 0; i < 10; i++) scrittore.Write(grigio);
            // Logo rosso pieno con un bordo trasparente.
            using (var immagine = new Mat(40, 40, MatType.CV_8UC4, new Scalar(0, 0, 255, 0)))
            {
                immagine[new Rect(5, 5, 30, 30)].SetTo(new Scalar(0, 0, 255, 255));
                Cv2.ImWrite(logo, immagine);
            }
            // Logo a quarter of the height, at the top left corner, with one second of ending
            // screen.
            var vp = new VideoPersonalizzato { LogoGrandezza = 0.25, LogoX = 0, LogoY = 0, FinaleSecondi = 1 };
            using var finale = new Mat(70, 88, MatType.CV_8UC3, Scalar.White);

            Assert.True(MontaggioVideo.Confeziona(clip, fuori, logo, vp, finale));

            using var letto = new VideoCapture(fuori);
            Assert.Equal(MontaggioVideo.Altezza4k, letto.FrameHeight);
            Assert.Equal(3840, letto.FrameWidth);
            // 20 frames: the clip's 10, plus 10 for the one-second ending at the clip's 10 fps.
            Assert.Equal(20, letto.FrameCount);
            using var primo = new Mat();
            Assert.True(letto.Read(primo));
            // Logo alto 540 a 216 px dal bordo (margine 36/640 di 3840): il suo centro e' rosso,
            // fuori dal logo resta il grigio del video.
            var centroLogo = primo.At<Vec3b>(216 + 270, 216 + 270);
            Assert.True(centroLogo.Item2 > 200 && centroLogo.Item0 < 60, $"centro del logo {centroLogo}");
            var fuoriLogo = primo.At<Vec3b>(1800, 3000);
            // Encoding may move the grey 128, so 110 to 146 is accepted.
            Assert.InRange(fuoriLogo.Item2, 110, 146);
            // Frame index 19 is the last, and its centre must be the white ending screen.
            letto.Set(VideoCaptureProperties.PosFrames, 19);
            using var ultimo = new Mat();
            Assert.True(letto.Read(ultimo));
            Assert.True(ultimo.At<Vec3b>(1080, 1920).Item0 > 230, "l'ultimo fotogramma e' la schermata finale bianca");
        }
        finally
        {
            Directory.Delete(cartella, true);
        }
    }
}
