using System.Diagnostics;
using System.Net.Http;

namespace Photobooth.Services;

/// <summary>
/// Tiene d'occhio la connessione: ogni 30 s, o subito con <see cref="ControllaOra"/>, prova a
/// raggiungere il worker e avvisa quando la rete va e viene e quando diventa lenta.
/// </summary>
public sealed partial class InternetChecker
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>Oltre questa attesa la connessione conta come lenta.</summary>
    private static readonly TimeSpan SogliaLenta = TimeSpan.FromSeconds(2);
    private readonly Timer _timer;
    private int _inCorso;

    public bool IsOnline { get; private set; } = true;
    public bool Lenta { get; private set; }

    /// <summary>La rete e' andata (false) o tornata (true).</summary>
    public event Action<bool>? StatoCambiato;
    /// <summary>La connessione e' diventata lenta (true) o e' tornata normale (false).</summary>
    public event Action<bool>? LentezzaCambiata;

    public InternetChecker() => _timer = new Timer(_ => ControllaOra(), null, TimeSpan.Zero, TimeSpan.FromSeconds(30));

    public void ControllaOra() => _ = ControllaAsync();

    private async Task ControllaAsync()
    {
        // Un controllo alla volta: quello chiesto mentre un altro e' in corso si perde.
        if (Interlocked.Exchange(ref _inCorso, 1) == 1) return;
        try
        {
            var tempo = Stopwatch.StartNew();
            bool online;
            // Qualunque risposta, anche un errore HTTP, vuol dire che il worker si raggiunge.
            try
            {
                using var risposta = await _http.GetAsync(AppConfig.WorkerUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                online = true;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { online = false; }
            bool lenta = online && tempo.Elapsed > SogliaLenta;
            // Durante un caricamento la linea e' occupata: un controllo fallito o lento non cambia lo stato.
            if (TrasferimentoInCorso) { online = online || IsOnline; lenta = lenta && Lenta; }

            if (online != IsOnline)
            {
                IsOnline = online;
                AppLogger.Info(online ? "Rete: tornata" : "Rete: assente");
                StatoCambiato?.Invoke(online);
            }
            if (lenta != Lenta)
            {
                Lenta = lenta;
                LentezzaCambiata?.Invoke(lenta);
            }
        }
        catch (Exception ex) { AppLogger.Silent("InternetChecker", ex); }
        finally { Interlocked.Exchange(ref _inCorso, 0); }
    }
}
