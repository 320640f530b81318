using System.Windows;
using Photobooth.Services;

namespace Photobooth;

public partial class App : Application
{
    // Cartelle dell'esportazione di un evento su chiavetta.
    public const string NomeEventiCloud = "Eventi";
    public const string SottoStory = "Story";
    /// <summary>I video dell'evento: il lavoro del video li scrive in "c" (vedi MainWindow.38).</summary>
    public const string SottoGif = "c";
    public const string NomeGif = "GIF";
    public const string NomeOriginali = "Originali";
    /// <summary>Radice di riferimento per contare i file di un evento senza una chiavetta.</summary>
    public const string CartellaRichiesteCloud = "RichiesteCloud";

    // Stand-in di stringhe nascoste: restituiscono il proprio nome.
    public const string Str = nameof(Str);
    public static string Id() => nameof(Id);

    protected override void OnStartup(StartupEventArgs e)
    {
        CrashReporter.RegistraHandler(this);
        // Prima si guarda se la sessione precedente e' morta senza chiusura pulita, poi si
        // riparte con il proprio heartbeat.
        SilentCrashWatchdog.RilevaCrashSilenzioso();
        SilentCrashWatchdog.Avvia();
        base.OnStartup(e);
    }
}
