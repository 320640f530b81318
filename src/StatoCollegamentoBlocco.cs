namespace Photobooth;

/// <summary>Il collegamento col server licenze mostrato nella schermata di blocco.</summary>
public enum StatoCollegamentoBlocco
{
    /// <summary>Il server ha risposto (o la schermata e' chiusa).</summary>
    Ok,
    /// <summary>Controllo in corso.</summary>
    Controllo,
    /// <summary>In linea ma il controllo non ha avuto risposta.</summary>
    OnLineControlloFallito,
    /// <summary>Controllo rimandato: manca la connessione.</summary>
    OnLineRitardato,
    ServerIrraggiungibile,
    SenzaInternet,
}
