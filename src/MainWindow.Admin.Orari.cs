using System.Windows.Threading;

namespace Photobooth;

// Gli orari della postazione: la chiusura e la riapertura programmate e la festa in corso.
public partial class MainWindow
{
    // I file della chiusura programmata, della festa in corso e dell'ultimo modo (assegnati nel
    // costruttore statico).
    private static readonly string ProgrammaChiudeFile;
    private static readonly string FestaInCorsoFile;
    private static readonly string UltimaModalitaFile;

    /// <summary>Gli orari scelti nel pannello del blocco, in minuti dalla mezzanotte.</summary>
    private int _blApre, _blChiude;
    /// <summary>Quando la postazione si chiude da sola; null = nessuna chiusura programmata.</summary>
    private DateTime? _progChiude;
    /// <summary>L'ora della chiusura e' passata: si chiude al primo momento libero.</summary>
    private bool _chiusuraInAttesa;
    /// <summary>Una festa e' stata avviata in questa apertura del programma.</summary>
    private bool _festaInQuestaApertura;
    /// <summary>Controlla ogni 15 s gli orari programmati.</summary>
    private DispatcherTimer? _orariTimer;

    /// <summary>Quanto manca a <paramref name="quando"/>, in ore e minuti (arrotondato al minuto in su).</summary>
    private string TestoTempoMancante(DateTime quando)
    {
        int minuti = Math.Max(0, (int)Math.Ceiling((quando - DateTime.Now).TotalMinutes));
        return string.Format(Traduci(Lingua.TraOreMinuti), minuti / 60, minuti % 60);
    }
}
