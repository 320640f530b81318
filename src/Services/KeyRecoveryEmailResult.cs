namespace Photobooth.Services;

/// <summary>Esito della richiesta della chiave di licenza per e-mail.</summary>
public enum KeyRecoveryEmailResult
{
    /// <summary>Il server non ha una licenza per questo indirizzo.</summary>
    NonTrovata,
    /// <summary>Il server ha dato la chiave, salvata in locale.</summary>
    Recuperata,
    /// <summary>La chiave e' stata mandata all'indirizzo: nulla e' salvato.</summary>
    EmailInviata,
    /// <summary>Il server non si raggiunge.</summary>
    Offline,
    /// <summary>Troppe richieste per questo indirizzo: il server chiede di aspettare.</summary>
    TroppiTentativi,
    /// <summary>Risposta inattesa o errore del server.</summary>
    Errore,
}
