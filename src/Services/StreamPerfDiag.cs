using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Photobooth.Servizi;

namespace Photobooth.Services;

/// <summary>
/// Diagnostica a finestre per una pipeline streaming.
/// <para>
/// Conta per ogni finestra: frame RICEVUTI, RENDERIZZATI, SCARTATI PER INGRESSO OCCUPATO (cadenza sorgente oltre il budget),
/// SCARTATI PER DECIMAZIONE (saltati di proposito per rispettare il budget), TEMPO DI CONVERSIONE MEDIO, TEMPO DI CONSEGNA UI MEDIO e ciclo max.
/// Ogni <see cref="_intervalSec"/> secondi chiude la finestra: la prima finestra sana viene loggata come riferimento, le finestre
/// anomale (almeno 10 frame con scarti &gt;= 25 %, oppure almeno 24 fps ricevuti e render &lt; 80 % della ricezione) come <b>WARN</b>.
/// Per le finestre anomale, al massimo ogni 30&#160;s, i processi piu' pesanti vengono campionati in un task di background.
/// Costo per-frame: contatori <see cref="Interlocked"/>, zero allocazioni, zero lock.
/// </para>
/// </summary>
public sealed class StreamPerfDiag
{
    private readonly string _tag;
    private readonly double _intervalSec;

    // Inizio della finestra corrente (azzerato anche da Reset()).
    private long _windowStart;

    // Accumulatori: scritti dal chiamante, letti+azzerati da MaybeEmit.
    // Interlocked.Increment / Exchange serializza l'accesso cross-thread.
    private int _recv;
    private int _render;
    private int _dropBusy;
    private int _dropDecim;
    private long _convUs;
    private long _uiUs;          // tempo di consegna UI per il frame.
    private long _cycleMaxUs;    // ricezione → consegna UI piu' lenta della finestra.

    // Campionamento CPU di processo.
    private readonly CpuSampler _cpu = new();

    /// <summary>
    /// Campiona in un task di background i processi piu' pesanti e li logga, senza bloccare il chiamante.
    /// </summary>
    private void CattureraFinestraDiProcesso()
    {
        string tag = _tag;
        // Fire-and-forget: nothing awaits the task, so exceptions are caught inside and logged
        // silently.
        _ = Task.Run(() =>
        {
            try { AppLogger.Warn(tag + " Top-CPU-processo (5s " + CpuSampler.Campiona(5, 1000)); }
            catch (Exception ex) { AppLogger.Silent("Top-CPU-processo", ex); }
        });
    }

    // Ultima finestra riassunta come tupla (formato, statistiche, istante UTC) per la diagnostica;
    // null finché non trascorre la prima finestra.
    public (string Format, WindowStats Stats, DateTime CapturedUtc)? UltimaFinestra { get; private set; }

    public StreamPerfDiag(string tag, double intervalSec = 5.0)
    {
        _tag = tag;
        _intervalSec = intervalSec;
        // The first window starts at construction, not when the first frame arrives.
        _windowStart = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Ticks attuali di <see cref="Stopwatch"/>, da cacheare a inizio produzione e passare a <see cref="Converted"/>.
    /// </summary>
    public static long Now() => Stopwatch.GetTimestamp();

    /// <summary>Azzera la finestra corrente e riattiva il log della prima finestra.</summary>
    public void Reset()
    {
        _primaFinestra = true;   // la prima finestra sana della sessione viene sempre loggata.
        _windowStart = Stopwatch.GetTimestamp();
        Interlocked.Exchange(ref _recv, 0);
        Interlocked.Exchange(ref _render, 0);
        Interlocked.Exchange(ref _dropBusy, 0);
        Interlocked.Exchange(ref _dropDecim, 0);
        Interlocked.Exchange(ref _convUs, 0);
        Interlocked.Exchange(ref _uiUs, 0);
        Interlocked.Exchange(ref _cycleMaxUs, 0);
    }

    /// <summary>Un frame nativo ricevuto (prima del salto di decimazione).</summary>
    public void Received() => Interlocked.Increment(ref _recv);

    /// <summary>
    /// Il frame arriva mentre l'ingresso del render path e' gia' occupato:
    /// la cadenza della sorgente supera la velocita' di elaborazione.
    /// </summary>
    public void DroppedBusy() => Interlocked.Increment(ref _dropBusy);

    /// <summary>
    /// Frame saltato di proposito per decimazione:
    /// non viene renderizzato, non e' un drop anomalo.
    /// </summary>
    public void DroppedDecim() => Interlocked.Increment(ref _dropDecim);

    /// <summary>
    /// Registra la durata del solo passo di conversione.
    /// </summary>
    /// <param name="startTicks">Inizio produzione (vedi <see cref="Now"/>).</param>
    public void Converted(long startTicks) => Interlocked.Add(ref _convUs, Microsecondi(Stopwatch.GetTimestamp() - startTicks));

    /// <summary>
    /// Un frame e' stato consegnato alla UI: registra il tempo di consegna UI e aggiorna il ciclo massimo
    /// (dalla ricezione alla consegna).
    /// </summary>
    public void Rendered(long cycleStartTicks, long uiStartTicks)
    {
        long now = Stopwatch.GetTimestamp();
        Interlocked.Increment(ref _render);
        Interlocked.Add(ref _uiUs, Microsecondi(now - uiStartTicks));

        long cycleUs = Microsecondi(now - cycleStartTicks);
        long prev;
        // CAS loop that keeps only the largest cycle. It retries only while this cycle is still
        // larger than the stored value. If another thread stores a larger value first, the
        // condition fails and the loop ends.
        while (cycleUs > (prev = Interlocked.Read(ref _cycleMaxUs)))
        {
            // If the swap fails, another thread changed the value, so the maximum is read again
            // before retrying.
            if (Interlocked.CompareExchange(ref _cycleMaxUs, cycleUs, prev) == prev) break;
        }
    }

    /// <summary>
    /// True finché non e' stata chiusa una finestra con frame ricevuti.
    /// </summary>
    private bool _primaFinestra = true;

    /// <summary>
    /// Se la finestra e' scaduta ne azzera gli accumulatori, logga se serve e ritorna i numeri della finestra;
    /// altrimenti ritorna null.
    /// </summary>
    /// <param name="fmtLabel">Etichetta del formato sorgente, riportata nel log.</param>
    public WindowStats? MaybeEmit(string fmtLabel)
    {
        long now = Stopwatch.GetTimestamp();
        double sec = (double)(now - _windowStart) / Stopwatch.Frequency;
        // Until the interval has elapsed nothing is reset, so the caller must keep polling.
        if (sec < _intervalSec) return null;

        int recv = Interlocked.Exchange(ref _recv, 0);
        int rend = Interlocked.Exchange(ref _render, 0);
        int dropBusy = Interlocked.Exchange(ref _dropBusy, 0);
        int dropDecim = Interlocked.Exchange(ref _dropDecim, 0);
        long convUs = Interlocked.Exchange(ref _convUs, 0);
        long uiUs = Interlocked.Exchange(ref _uiUs, 0);
        long cycleMax = Interlocked.Exchange(ref _cycleMaxUs, 0);

        // The next window starts at the same instant used to measure this one, so no time is lost
        // between windows.
        _windowStart = now;

        // Rates divide by the real elapsed seconds, not by _intervalSec, so a late call still
        // gives correct fps.
        double recvFps = recv / sec;
        double rendererFps = rend / sec;
        // Both averages divide by rendered frames and are 0 when nothing was rendered, which
        // avoids a division by zero.
        double convMs = rend > 0 ? convUs / 1000.0 / rend : 0;
        double uiMs = rend > 0 ? uiUs / 1000.0 / rend : 0;

        // Anomalia: troppi scarti rispetto ai frame non decimati,
        // OPPURE render sotto l'80 % della ricezione a cadenza piena.
        int recvFlat = recv - dropDecim;
        double recvFlatFps = recvFlat / sec;
        // This counts every non-decimated frame that was not rendered, busy drops included. It is
        // 0 when every frame in the window was decimated.
        double dropPct = recvFlat > 0 ? 100.0 * (recvFlat - rend) / recvFlat : 0;
        // Example in a 5 s window: 100 non-decimated frames and 70 rendered gives dropPct 30, so
        // the window is a WARN. With 150 frames (30 fps) and 115 rendered (23 fps), render is
        // below 24 fps (80% of 30), so it is also a WARN.
        bool anomalia = (recvFlat >= 10 && dropPct >= 25) || (recvFlatFps >= 24 && rendererFps < recvFlatFps * 0.8);

        string top = _cpu.Campiona(out int pid, out int cpu)
            ? $"(cpu sampling: {pid}/{cpu})"
            : "(nessun-processo)";

        // La prima finestra sana viene loggata come riferimento; le finestre anomale come WARN.
        if (_primaFinestra && !anomalia && recv > 0)
            AppLogger.Info($"{_tag} {fmtLabel} ricezione {recvFps:F1}/s renderizzato {rendererFps:F1}/s, "
                + $"conv media {convMs:F2} ms, UI media {uiMs:F2} ms");
        // The flag is cleared only by a window that received frames. Empty windows before the
        // stream starts do not use up the reference log. An anomalous first window also clears it,
        // so no reference line follows.
        if (recv > 0) _primaFinestra = false;

        if (anomalia)
        {
            AppLogger.Warn($"{_tag} {fmtLabel} ricezione {recvFps:F1}/s renderizzato {rendererFps:F1}/s, scartati {dropPct:F1}% (busy {dropBusy}, decim {dropDecim}), "
                + $"conv media {convMs:F2} ms, UI media {uiMs:F2} ms, ciclo max {cycleMax / 1000.0:F1} ms, {top}");
            // 30 * Frequency is 30 s in Stopwatch ticks. _ultimoTop starts at 0, so the first
            // anomaly after 30 s of uptime samples at once.
            if (now - _ultimoTop > 30 * Stopwatch.Frequency)   // al massimo un campionamento dei processi ogni 30 s.
            {
                _ultimoTop = now;
                CattureraFinestraDiProcesso();
            }
        }

        // The UI average and the maximum cycle go only to the log and are not returned.
        var w = new WindowStats(recv, recvFps, rendererFps, dropPct, convMs);
        // Ultima finestra, consultabile per diagnostica.
        UltimaFinestra = (fmtLabel, w, DateTime.UtcNow);
        return w;
    }

    private long _ultimoTop;

    /// <summary>
    /// Multiplying before dividing keeps precision below one tick. Example: with Frequency
    /// 10_000_000, 25_000 ticks gives 2_500 µs.
    /// </summary>
    private static long Microsecondi(long ticks) => ticks * 1_000_000L / Stopwatch.Frequency;

    /// <summary>
    /// Finestra di diagnostica: frame ricevuti, fps ricevuti e renderizzati, % scartati e tempo medio di conversione (ms).
    /// </summary>
    public readonly record struct WindowStats(int Recv, double RecvFps, double RenderFps, double DropPct, double ConvMs);
}
