/*
 * Checks USB export of an event. Lavori builds one job for processed photos and one for originals,
 * and flags photos already published to the cloud. CopiaLavoriAsync copies only the selected kind.
 * Everything lives under a unique temp root that is deleted afterwards.
 */
using Photobooth.Services;

namespace Photobooth.Tests;

public class StatisticheTests
{
    [Fact]
    public async Task SullaChiavettaVannoSoloILavoriDelTipoScelto()
    {
        var radice = Path.Combine(Path.GetTempPath(), "stat-" + Guid.NewGuid().ToString("N"));
        var cartella = Directory.CreateDirectory(Path.Combine(radice, "evento")).FullName;
        var chiavetta = Directory.CreateDirectory(Path.Combine(radice, "usb")).FullName;
        try
        {
            var elaborata = Path.Combine(cartella, "a.jpg");
            File.WriteAllBytes(elaborata, [1, 2, 3]);
            var originali = Directory.CreateDirectory(EventStore.CartellaOriginali(cartella)).FullName;
            File.WriteAllBytes(Path.Combine(originali, "b.jpg"), [4, 5]);
            var evento = new EventStore.EventoMeta { Nome = "Festa", Cartella = cartella };
            // Keys are full paths, so the lookup matches the processed photo.
            var pubblicate = new Dictionary<string, string> { [Path.GetFullPath(elaborata)] = "https://galleria.test/a" };

            var lavori = UsbExportService.Lavori(evento, pubblicate);
            Assert.Equal(2, lavori.Count);
            var lavoroElaborate = Assert.Single(lavori, l => !l.Originali);
            // Dim is 3, the byte size of the single processed file.
            Assert.Equal(3, lavoroElaborate.Dim);
            Assert.True(Assert.Single(Assert.Single(lavoroElaborate.Foto).MediaAssets).IsCloudPublished);

            int eventi = await UsbExportService.CopiaLavoriAsync(lavori, chiavetta, elaborate: true, originali: false);

            // One event copied, and it holds only a.jpg because originals are off.
            Assert.Equal(1, eventi);
            var copiati = Directory.GetFiles(chiavetta, "*", SearchOption.AllDirectories);
            Assert.Equal("a.jpg", Path.GetFileName(Assert.Single(copiati)));
            // After copying, the static token expiry holds a value.
            Assert.NotEqual(default, UsbExportService.TokenScadutoUtc);
        }
        finally
        {
            Directory.Delete(radice, true);
        }
    }
}
