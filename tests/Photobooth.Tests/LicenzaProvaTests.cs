/*
 * Runs the trial license request against a one-shot HTTP listener on loopback, with
 * AppConfig.ServizioUrl pointed at it and restored afterwards. The listener records the path and
 * form body, then answers with the given status and JSON. This checks that both a refusal and an
 * ok reply lacking expiry and credits are not valid.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Photobooth.Services.Licensing;

namespace Photobooth.Tests;

public class LicenzaProvaTests
{
    // Il servizio della prova su questa macchina (AppConfig.ServizioUrl) risponde con lo stato e il
    // corpo dati: una prova rifiutata, o "ok" senza scadenza e crediti, non vale.
    [Theory]
    [InlineData(403, "{\"ok\":false,\"errore\":\"email_gia_usata\"}", "email_gia_usata")]
    [InlineData(200, "{\"ok\":true}", "HTTP 200")]
    public async Task LaProvaNonConcessaNonVale(int stato, string json, string erroreAtteso)
    {
        // Binding port 0 lets the OS pick a free port; the listener is stopped right away so
        // HttpListener can take that port.
        var libera = new TcpListener(IPAddress.Loopback, 0);
        libera.Start();
        int porta = ((IPEndPoint)libera.LocalEndpoint).Port;
        libera.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{porta}/");
        server.Start();
        string? percorso = null, corpoRichiesta = null;
        // Serves one request only; awaiting it below makes sure the path and body are recorded
        // before the asserts.
        var risposta = Task.Run(async () =>
        {
            var ctx = await server.GetContextAsync();
            percorso = ctx.Request.Url!.AbsolutePath;
            using (var lettore = new StreamReader(ctx.Request.InputStream)) corpoRichiesta = await lettore.ReadToEndAsync();
            ctx.Response.StatusCode = stato;
            await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json));
            ctx.Response.Close();
        });

        string servizio = AppConfig.ServizioUrl;
        AppConfig.ServizioUrl = $"http://127.0.0.1:{porta}";
        try
        {
            using var http = new HttpClient();
            // A 403 reply reports the server's errore field, while a bare 200 reports HTTP 200 as
            // the error.
            var (valida, _, _, errore) = await EsitoLicenzaEstensioni.ChiediProvaAsync(http,
                new Dictionary<string, string> { ["email"] = "ospite@example.com", ["macchina"] = "MAC1" }, CancellationToken.None);
            await risposta;

            Assert.False(valida);
            Assert.Equal(erroreAtteso, errore);
            Assert.Equal("/api/prova", percorso);
            // The form body is URL-encoded, so the @ appears as %40.
            Assert.Contains("email=ospite%40example.com", corpoRichiesta);
        }
        finally { AppConfig.ServizioUrl = servizio; }
    }
}
