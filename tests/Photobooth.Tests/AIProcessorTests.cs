/*
 * Runs AIProcessor.TrasformaImmagine against an HttpListener on a free loopback port that answers
 * through a per-test function of request path and body and records every path it receives.
 * ConWorker points AppConfig.WorkerUrl and LicenzaKey at that worker for one call, then puts the
 * earlier values back. The cases are a job that is queued and then fetched as done, a refusal
 * whose error code and message are exposed, and a call with neither key nor trial that never
 * contacts the worker.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Photobooth.Tests;

// Le impostazioni (indirizzo del worker, chiave) sono globali: i test del worker non girano in parallelo.
public class AIProcessorTests
{
    /// <summary>Un worker locale su 127.0.0.1 che risponde a ogni richiesta con la risposta data per il suo percorso.</summary>
    internal sealed class WorkerLocale : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly List<string> Richieste = new();
        public string Url { get; }

        public WorkerLocale(Func<string, string, (int stato, string json)> risposta)
        {
            // Binding port 0 lets the OS choose an unused port; stopping it frees that port so the
            // HttpListener can take it.
            var libera = new TcpListener(IPAddress.Loopback, 0);
            libera.Start();
            int porta = ((IPEndPoint)libera.LocalEndpoint).Port;
            libera.Stop();
            Url = $"http://127.0.0.1:{porta}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // Dispose closes the listener, which makes the pending GetContextAsync throw;
                    // returning here ends the loop task.
                    try { ctx = await _listener.GetContextAsync(); } catch { return; }
                    var corpo = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    var percorso = ctx.Request.Url!.AbsolutePath;
                    // The list is filled on this background task while the test thread reads it,
                    // hence the lock.
                    lock (Richieste) Richieste.Add(percorso);
                    var (stato, json) = risposta(percorso, corpo);
                    var byteRisposta = Encoding.UTF8.GetBytes(json);
                    ctx.Response.StatusCode = stato;
                    ctx.Response.OutputStream.Write(byteRisposta);
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    private static async Task<T> ConWorker<T>(WorkerLocale worker, Func<Task<T>> chiamata)
    {
        // Both settings are global, so they are saved first and restored in finally even when the
        // call throws.
        var (url, chiave) = (AppConfig.WorkerUrl, AppConfig.LicenzaKey);
        AppConfig.WorkerUrl = worker.Url;
        AppConfig.LicenzaKey = "chiave-di-prova";
        try { return await chiamata(); }
        finally { (AppConfig.WorkerUrl, AppConfig.LicenzaKey) = (url, chiave); }
    }

    [Fact]
    public async Task UnEffettoVaAlWorkerETornaLImmagineGenerata()
    {
        const string immagine = "data:image/jpeg;base64,/9j/AAAA";
        // start-image succeeds only when the JSON body carries the prompt written exactly as
        // "prompt":"anni 80"; any other path or body gets 400 and the test fails.
        using var worker = new WorkerLocale((percorso, corpo) => percorso switch
        {
            "/ai/start-image" when corpo.Contains("\"prompt\":\"anni 80\"") => (200, """{"status":"queued","job_id":"j1"}"""),
            "/ai/output_get" => (200, $$"""{"status":"done","result":"{{immagine}}","provider":"locale"}"""),
            _ => (400, "{}"),
        });

        var esito = await ConWorker(worker, () => AIProcessor.Instance.TrasformaImmagine("AAAA", "anni 80", "3:2", "modello"));

        Assert.Equal(immagine, esito);
        Assert.Equal("locale", AIProcessor.UltimoProviderEffettivo);
        // Exactly one poll is expected: a first output_get that answers done ends the wait.
        Assert.Equal(["/ai/start-image", "/ai/output_get"], worker.Richieste);
    }

    [Fact]
    public async Task IlRifiutoDelWorkerSiLeggeNelCodiceENelMessaggio()
    {
        using var worker = new WorkerLocale((_, _) => (402, """{"error":"crediti","message":"Crediti esauriti"}"""));

        var esito = await ConWorker(worker, () => AIProcessor.Instance.TrasformaImmagine("AAAA", "neon", "1:1", "modello"));

        Assert.Null(esito);
        Assert.Equal("crediti", AIProcessor.UltimoErrorCode);
        Assert.Equal("Crediti esauriti", AIProcessor.UltimoErrorMessage);
    }

    [Fact]
    public async Task SenzaLicenzaNeProvaNullaVaAlWorker()
    {
        using var worker = new WorkerLocale((_, _) => (200, "{}"));
        // IsTrial is cleared as well, so that neither a key nor a trial permits the call.
        var (url, chiave, prova) = (AppConfig.WorkerUrl, AppConfig.LicenzaKey, AppConfig.IsTrial);
        (AppConfig.WorkerUrl, AppConfig.LicenzaKey, AppConfig.IsTrial) = (worker.Url, "", false);
        try { Assert.Null(await AIProcessor.Instance.TrasformaImmagine("AAAA", "neon", "1:1", "modello")); }
        finally { (AppConfig.WorkerUrl, AppConfig.LicenzaKey, AppConfig.IsTrial) = (url, chiave, prova); }
        Assert.Empty(worker.Richieste);
    }
}
