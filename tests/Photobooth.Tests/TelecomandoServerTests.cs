/*
 * Drives the phone remote server over real HTTP on its fixed local port. Pairing needs the right
 * key and PIN and returns a session id, which must be sent in the X-Sessione header for the stato
 * and comando calls. A wrong PIN answers 401 with the attempts left. A second test starts the
 * server with a key kept in a file and the page taken from embedded resources. A third test checks
 * which addresses count as local network.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Photobooth.Services;

namespace Photobooth.Tests;

public class TelecomandoServerTests
{
    /// <summary>
    /// All tests share this fixed port, which works only because the assembly disables parallel
    /// runs.
    /// </summary>
    private static readonly string Base = $"http://127.0.0.1:{TelecomandoServer.Porta}";

    [Fact]
    public async Task UnTelefonoConChiaveEPinGiustiSiCollegaEComanda()
    {
        // State and command handlers are delegates; here the command echoes its own name back.
        var server = new TelecomandoServer
        {
            LeggiPin = () => "1234",
            StatoJson = () => Task.FromResult("{\"fase\":\"attesa\"}"),
            Comando = (c, _) => Task.FromResult("{\"eseguito\":\"" + c + "\"}"),
        };
        server.Avvia("chiave");
        Assert.True(server.Attivo);
        try
        {
            using var http = new HttpClient();
            using var sbagliato = await http.PostAsJsonAsync(Base + "/collega", new { id = "chiave", pin = "0000" });
            Assert.Equal(HttpStatusCode.Unauthorized, sbagliato.StatusCode);
            // One wrong PIN leaves MaxPinSbagliati minus one attempts.
            Assert.Equal(TelecomandoServer.MaxPinSbagliati - 1,
                JsonDocument.Parse(await sbagliato.Content.ReadAsStringAsync()).RootElement.GetProperty("rimasti").GetInt32());

            using var collega = await http.PostAsJsonAsync(Base + "/collega", new { id = "chiave", pin = "1234" });
            var sessione = JsonDocument.Parse(await collega.Content.ReadAsStringAsync()).RootElement.GetProperty("sessione").GetString();
            // A successful pairing counts as one connected phone.
            Assert.Equal(1, server.TelefoniCollegati);

            using var senza = await http.GetAsync(Base + "/stato");
            // Without the session header the request is refused with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, senza.StatusCode);

            http.DefaultRequestHeaders.Add("X-Sessione", sessione);
            Assert.Equal("{\"fase\":\"attesa\"}", await http.GetStringAsync(Base + "/stato"));
            using var comando = await http.PostAsJsonAsync(Base + "/comando", new { comando = "scatta" });
            Assert.Equal("{\"eseguito\":\"scatta\"}", await comando.Content.ReadAsStringAsync());
        }
        finally { server.Ferma(); }
        // After Ferma the server reports itself inactive.
        Assert.False(server.Attivo);
    }

    [Fact]
    public async Task AvviatoComeDallaFinestraServeLaPaginaEColleganoChiaveTenutaEPin()
    {
        // Come m(false) e CollegaTelecomando: la chiave tenuta nel suo file, la pagina dalle risorse.
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // Calling twice with the same file gives the same key, so it is created once and then read
        // back.
        string chiave = TelecomandoServer.ChiaveTenuta(file, false);
        Assert.Equal(chiave, TelecomandoServer.ChiaveTenuta(file, false));
        using var risorsa = typeof(TelecomandoServer).Assembly.GetManifestResourceStream("Photobooth.Telecomando.tel_page.htm");
        using var memoria = new MemoryStream();
        risorsa!.CopyTo(memoria);
        var server = new TelecomandoServer { LeggiPin = () => "4321", Pagina = memoria.ToArray() };
        server.Avvia(chiave);
        try
        {
            using var http = new HttpClient();
            // The page served at the root contains the pairing path, showing the embedded page is
            // used.
            Assert.Contains("'/collega'", await http.GetStringAsync(Base + "/"));
            // The id sent is the file's contents, which must match the key the server was started
            // with.
            using var collega = await http.PostAsJsonAsync(Base + "/collega", new { id = File.ReadAllText(file), pin = "4321" });
            Assert.Equal(HttpStatusCode.OK, collega.StatusCode);
        }
        finally { server.Ferma(); File.Delete(file); }
    }

    [Fact]
    public void SoloGliIndirizziDellaReteLocaleSonoAmmessi()
    {
        // A private address in IPv4-mapped IPv6 form counts as local. The 172.16 private block
        // ends at 172.31, so 172.32 is outside, as is the public address.
        Assert.True(TelecomandoServer.Locale(IPAddress.Parse("::ffff:192.168.1.20")));
        Assert.True(TelecomandoServer.Locale(IPAddress.Parse("172.31.0.1")));
        Assert.False(TelecomandoServer.Locale(IPAddress.Parse("172.32.0.1")));
        Assert.False(TelecomandoServer.Locale(IPAddress.Parse("203.0.113.5")));
    }
}
