/*
 * Checks that changing a copy of the shared video settings leaves them untouched, and that saving
 * the live settings writes them to config.json under Video.
 */
using System.Text.Json;
using Photobooth.Models;
using Photobooth.Services;

namespace Photobooth.Tests;

public class VideoPersonalizzatoTests
{
    [Fact]
    public void LaCopiaNonToccaIlSalvatoESalvaVideoLoScriveInConfig()
    {
        var video = AppConfig.Video;
        // Holds the starting values so the finally block can restore these two fields and save
        // again.
        var prima = video.Copia();
        var copia = video.Copia();
        copia.ScrittaMia = video.ScrittaMia + " (copia)";
        Assert.NotEqual(copia.ScrittaMia, AppConfig.Video.ScrittaMia);

        // The random Guid makes the caption unique, so a match in the file can only come from this
        // save.
        var prova = "Festa " + Guid.NewGuid().ToString("N");
        video.ScrittaMia = prova;
        video.FinaleLogoX = 0.3;
        try
        {
            AppConfig.SalvaVideo();
            AppConfig.FlushPending();
            using var config = JsonDocument.Parse(File.ReadAllText(AppPaths.Combine("config.json")));
            var scritto = config.RootElement.GetProperty("Video").Deserialize<VideoPersonalizzato>()!;
            Assert.Equal(prova, scritto.ScrittaMia);
            Assert.Equal(0.3, scritto.FinaleLogoX);
            // Saving must keep the same shared instance.
            Assert.Same(video, AppConfig.Video);
        }
        finally
        {
            (video.ScrittaMia, video.FinaleLogoX) = (prima.ScrittaMia, prima.FinaleLogoX);
            AppConfig.SalvaVideo();
        }
    }
}
