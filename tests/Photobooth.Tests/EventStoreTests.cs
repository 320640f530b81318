/*
 * Exercises EventStore on real folders and JSON. It counts shots in an event folder and records
 * the event's frame graphic. It merges duplicate history entries by summing their counters. It
 * refuses to move paths outside the events root to the recycle bin. The first test uses a uniquely
 * named event and deletes its folder and frame file in finally.
 */
using System.Text.Json.Nodes;
using Photobooth.Services;

namespace Photobooth.Tests;

public class EventStoreTests
{
    [Fact]
    public void UnoScattoContaESalvaLaGraficaDellEvento()
    {
        var nome = "test-" + Guid.NewGuid().ToString("N");
        var cartella = EventStore.AssicuraCartellaEvento(nome);
        var cornice = Path.Combine(Path.GetTempPath(), nome + "-cornice.png");
        File.WriteAllBytes(cornice, [1, 2, 3]);
        try
        {
            // Two calls must bring the total to 2, and the frame's file name is stored in the
            // event metadata.
            EventStore.IncrementaScatto(cartella, cornice, [""]);
            EventStore.IncrementaScatto(cartella, cornice, [""]);

            var meta = EventStore.Meta(cartella)!;
            Assert.Equal(nome, meta.Nome);
            Assert.Equal(2, meta.TotaleScatti);
            Assert.Equal(Path.GetFileName(cornice), meta.Cornice);
            var (graficaCornice, sfondi) = EventStore.GraficaEvento(nome);
            Assert.True(File.Exists(graficaCornice));
            Assert.Equal(apa.bgt.J(), Assert.Single(sfondi!));
            // int.MaxValue as the limit lists the new event however many others exist.
            Assert.Contains(EventStore.UltimiEventi(int.MaxValue), e => e.Cartella == cartella);
        }
        finally
        {
            Directory.Delete(cartella, true);
            File.Delete(cornice);
        }
    }

    [Fact]
    public void LeVociDelloStessoTavoloSiFondonoSommandoIContatori()
    {
        string nome = apa.bgt.Fp(), scatti = apa.bgt.hm(), uso = apa.bgt.ec();
        var storia = new JsonArray(
            new JsonObject { [nome] = "Sala", [scatti] = 2, [uso] = new JsonObject { ["a"] = 2 } },
            new JsonObject { [nome] = "Altro", [scatti] = 7 },
            new JsonObject { [nome] = "sala", [scatti] = 3, [uso] = new JsonObject { ["a"] = 1, ["b"] = 4 } });

        // Sala and sala differ only in case and merge into one entry, so one merge is returned and
        // two entries remain. Traced: shots 2+3=5, a 2+1=3, b 0+4=4. Altro has no usage object and
        // stays separate.
        Assert.Equal(1, EventStore.UnisciDoppioni(storia));

        Assert.Equal(2, storia.Count);
        var sala = (JsonObject)storia[0]!;
        Assert.Equal(5, EventStore.NumeroVoce(sala, scatti));
        var gruppi = (JsonObject)sala[uso]!;
        Assert.Equal(3, EventStore.NumeroVoce(gruppi, "a"));
        Assert.Equal(4, EventStore.NumeroVoce(gruppi, "b"));
    }

    [Fact]
    public void SoloLeCartelleDentroLaRadiceEventiVannoNelCestino()
    {
        // A temp file lies outside the events root, so the call must fail, give an error text and
        // leave the file in place.
        var fuori = Path.GetTempFileName();
        try
        {
            Assert.False(EventStore.FileNelCestino([fuori], out var errore));
            Assert.NotEmpty(errore);
            Assert.True(File.Exists(fuori));
        }
        finally { File.Delete(fuori); }
    }
}
