namespace Photobooth.Services.Licensing;

/// <summary>Come e' finita la richiesta della licenza di questo PC al server.</summary>
public enum EsitoLicenza
{
    /// <summary>Il server non ha una licenza per questo PC (o la risposta non era valida).</summary>
    NonTrovata,
    /// <summary>Il server ha dato la chiave, salvata in locale.</summary>
    Recuperata,
    /// <summary>Il server ha mandato il codice per e-mail invece della chiave: nulla e' salvato.</summary>
    EmailInviata,
    /// <summary>Il server non conosce questo PC.</summary>
    DevImeiSconosciuto,
    /// <summary>Il server non ha risposto (rete assente o errore della richiesta).</summary>
    Offline,
}

public static class EsitoLicenzaEstensioni
{
    /// <summary>L'esito come (valida, errore): valida solo se la chiave e' stata recuperata;
    /// l'errore e' "rete" quando il server non ha risposto, cosi' chi chiama puo' riprovare piu'
    /// tardi invece di scartare la chiave.</summary>
    public static void Deconstruct(this EsitoLicenza esito, out bool valida, out string errore)
    {
        valida = esito == EsitoLicenza.Recuperata;
        errore = esito switch
        {
            EsitoLicenza.Recuperata => "",
            EsitoLicenza.Offline => "rete",
            EsitoLicenza.EmailInviata => "email inviata",
            EsitoLicenza.DevImeiSconosciuto => "pc sconosciuto",
            _ => "non trovata",
        };
    }
}
