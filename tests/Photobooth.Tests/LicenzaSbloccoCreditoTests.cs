/*
 * Checks unlocking a credit through the portal: SbloccoCreditoPortale posts JSON to the portal's
 * sblocca_credito path and maps an ok reply into an Ok result with the credits left. A local
 * listener plays the portal, capturing the path and the parsed request body.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Photobooth.Services;

namespace Photobooth.Tests;

public class LicenzaSbloccoCreditoTests
{
    [Fact]
    public async Task IlPortaleSbloccaIlCreditoEDiceQuantiNeRestano()
    {
        // Un portale finto su questa macchina: risponde ok con 7 crediti rimasti.
        var libera = new TcpListener(IPAddress.Loopback, 0);
        libera.Start();
        int porta = ((IPEndPoint)libera.LocalEndpoint).Port;
        libera.Stop();
        string portale = $"http://127.0.0.1:{porta}/portale";
        using var server = new HttpListener();
        server.Prefixes.Add(portale + "/");
        server.Start();
        string? percorso = null;
        JsonElement richiesta = default;
        var risposta = Task.Run(async () =>
        {
            var ctx = await server.GetContextAsync();
            percorso = ctx.Request.Url!.AbsolutePath;
            using (var lettore = new StreamReader(ctx.Request.InputStream))
                richiesta = JsonDocument.Parse(await lettore.ReadToEndAsync()).RootElement.Clone();
            byte[] corpo = Encoding.UTF8.GetBytes("{\"ok\":true,\"crediti\":7}");
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(corpo);
            ctx.Response.Close();
        });

        using var http = new HttpClient();
        var esito = await SbloccoCreditoPortale.SbloccaAsync(http, portale, "cliente@example.com", "MAC1", "PC-Sala");
        // Awaiting the listener task makes sure the path and request body were captured.
        await risposta;

        Assert.Equal(new SbloccaCreditoResult(SbloccaCreditoEsito.Ok, 7), esito);
        Assert.Equal("/portale/sblocca_credito", percorso);
        Assert.Equal("cliente@example.com", richiesta.GetProperty("email").GetString());
        // The PC name is sent too but is not checked here.
        Assert.Equal("MAC1", richiesta.GetProperty("machine_id").GetString());
    }
}
