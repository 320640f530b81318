/*
 * Tests event data leaving the machine. USB export planning picks up event videos from a subfolder
 * of the event. Purge, detach and the event summary are sent to a local service in a fixed order.
 * The service answers 200 only when the path and the form body match, and 403 otherwise, so a
 * wrong body shows up as a failed call.
 */
using Photobooth.Services;

// Gli indirizzi dei servizi (AppConfig.ServizioUrl, WorkerUrl) sono impostazioni globali che i test
// puntano ciascuno al proprio server locale: i test non girano insieme.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Photobooth.Tests;

public class EventiCloudTests
{
    [Fact]
    public void IVideoDellEventoVannoSullaChiavetta()
    {
        var cartella = Directory.CreateTempSubdirectory("evento-").FullName;
        try
        {
            // La cartella dove il lavoro del video scrive i video dell'evento.
            var video = Path.Combine(Directory.CreateDirectory(Path.Combine(cartella, "c")).FullName, "video_a.mp4");
            File.WriteAllBytes(video, [1]);
            var evento = new EventStore.EventoMeta { Nome = "Festa", Cartella = cartella };
            // With processed photos on and originals off, the plan holds exactly one item, and its
            // source is the video.
            Assert.Equal(video, Assert.Single(UsbExportService.Pianifica(evento, "usb", elaborate: true, originali: false)).Src);
        }
        finally { Directory.Delete(cartella, true); }
    }

    // L'indirizzo del servizio e' un'impostazione globale: si rimette com'era.
    [Fact]
    public async Task LeFotoEliminateLascianoIlCloudEIlRiepilogoDellEventoArrivaAlServizio()
    {
        string[] foto = ["https://cdn.example/e/a.jpg", "https://cdn.example/e/b.jpg"];
        const string campiFoto = "url=https%3A%2F%2Fcdn.example%2Fe%2Fa.jpg&url=https%3A%2F%2Fcdn.example%2Fe%2Fb.jpg";
        // Purge and detach match only when both URL-encoded url fields appear together in this
        // order.
        using var servizio = new AIProcessorTests.WorkerLocale((percorso, corpo) => percorso switch
        {
            "/api/purge" when corpo.Contains(campiFoto) => (200, """{"ok":true}"""),
            "/api/detach" when corpo.Contains(campiFoto) => (200, """{"ok":true,"scadenza":"2030-01-02T03:04:05Z"}"""),
            "/api/evento" when corpo.Contains("nome=Festa&data_inizio=2030-01-01&foto=12&stampe=3") => (200, """{"ok":true}"""),
            _ => (403, """{"ok":false,"errore":"licenza"}"""),
        });
        var url = AppConfig.ServizioUrl;
        AppConfig.ServizioUrl = servizio.Url;
        try
        {
            // Nothing is asserted on these two calls directly; their effect shows in the recorded
            // requests and in the token expiry checked after finally.
            await SupabaseUploader.ApplicaPurgeAsync(foto);
            await VercelSupabaseUploader.ElengApplicaDetachAsync(foto);
            // Only name, start date, photo count and print count are matched in the body; the
            // other numeric arguments are not checked by this service.
            Assert.True(await MenuWebSync.AggiornaEventoAsync("chiave", "festa-20300101", "Festa", "2030-01-01", 12, 3, 2, 60, 1));
            // Il servizio rifiuta: l'aggiornamento non e' riuscito.
            Assert.False(await MenuWebSync.AggiornaEventoAsync("chiave", "altra-20300101", "Altra", "2030-01-01", 1, 0, 0, 0, 0));
        }
        finally { AppConfig.ServizioUrl = url; }

        // The expiry from the detach reply is kept in a static property of VercelSupabaseUploader.
        Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 5), VercelSupabaseUploader.TokenScadenzaUtc);
        // Four requests in call order; the second evento call is the refused one.
        Assert.Equal(["/api/purge", "/api/detach", "/api/evento", "/api/evento"], servizio.Richieste);
    }
}
