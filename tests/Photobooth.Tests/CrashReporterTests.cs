/*
 * Checks the pending crash report. Cattura stores one JSON report with the message, the last
 * action and the fatal flag. ConsumaCrashPendente returns that report once and then clears it.
 * SilentCrashWatchdog turns a heartbeat file left on disk into a pending report only when the
 * heartbeat is recent.
 */
using System.Text.Json;
using Photobooth.Services;

namespace Photobooth.Tests;

// Il report in attesa e' uno solo nella cartella dati: questi test non girano in parallelo tra loro.
public class CrashReporterTests
{
    private static readonly string Heartbeat = AppPaths.Combine(Costanti.FILE_HEARTBEAT_SILENT_CR);

    [Fact]
    public void UnCrashRestaInAttesaFinoAQuandoVieneLetto()
    {
        // Reading first discards any report left by an earlier test.
        CrashReporter.ConsumaCrashPendente();
        CrashReporter.UltimaAzione = "scatto";

        CrashReporter.Cattura(new InvalidOperationException("camera persa"), "test", fatal: true);

        Assert.True(CrashReporter.HaCrashInAttesa);
        var report = JsonDocument.Parse(CrashReporter.ConsumaCrashPendente()!).RootElement;
        Assert.Equal("camera persa", report.GetProperty("exception_message").GetString());
        Assert.Equal("scatto", report.GetProperty("ultima_azione").GetString());
        Assert.True(report.GetProperty("fatal").GetBoolean());
        Assert.False(CrashReporter.HaCrashInAttesa);
        Assert.Null(CrashReporter.ConsumaCrashPendente());
    }

    [Fact]
    public void UnHeartbeatRecenteRimastoSulDiscoEUnCrashSilenzioso()
    {
        CrashReporter.ConsumaCrashPendente();
        // A heartbeat 20 minutes old is deleted without producing a report; one a minute old
        // yields a report that mentions a silent crash.
        File.WriteAllText(Heartbeat, DateTimeOffset.UtcNow.AddMinutes(-20).ToUnixTimeSeconds().ToString());
        SilentCrashWatchdog.RilevaCrashSilenzioso();
        Assert.False(CrashReporter.HaCrashInAttesa);
        Assert.False(File.Exists(Heartbeat));

        File.WriteAllText(Heartbeat, DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds().ToString());
        SilentCrashWatchdog.RilevaCrashSilenzioso();
        Assert.Contains("Crash silenzioso", CrashReporter.ConsumaCrashPendente());
    }
}
