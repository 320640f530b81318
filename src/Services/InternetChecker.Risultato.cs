namespace Photobooth.Services;

public sealed partial class InternetChecker
{
    private int _trasferimenti;

    /// <summary>Un caricamento e' in corso: la linea e' occupata, un controllo lento o fallito non conta.</summary>
    public bool TrasferimentoInCorso => Volatile.Read(ref _trasferimenti) > 0;

    public void InizioTrasferimento() => Interlocked.Increment(ref _trasferimenti);

    public void FineTrasferimento()
    {
        // Mai sotto zero, anche se una fine arriva senza il suo inizio.
        if (Interlocked.Decrement(ref _trasferimenti) < 0) Interlocked.Exchange(ref _trasferimenti, 0);
    }

    /// <summary>Un trasferimento e' riuscito: la rete c'e', anche se l'ultimo controllo diceva di no.</summary>
    public void SegnalaTrafficoRiuscito()
    {
        if (IsOnline) return;
        IsOnline = true;
        AppLogger.Info("Rete: tornata (trasferimento riuscito)");
        StatoCambiato?.Invoke(true);
    }
}
