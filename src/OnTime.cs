namespace Photobooth;

/// <summary>Campi della risposta al controllo periodico della licenza e testi del suo log.</summary>
internal static class OnTime
{
    public const string LicenseValid = "valid";
    public const string Messaggio = "message";
    public const string Msg_DeviceInactive = "device_inactive";
    public const string Msg_IndirizzoNonCoincide = "address_mismatch";

    public const string Log_LicenzaControlloScudoRisposta = "LICENZA[CONTROLLO] valida: scudo=";
    public const string LogUtenteNomeUno = " utente=";
    public const string Log_LicenzaControlloAttivazione = "LICENZA[RIATTIVAZIONE] motivo=";
    public const string LogSeguita = " esito=";

    /// <summary>Dove vanno le richieste di supporto rimaste in attesa: l'indirizzo dell'assistenza della finestra.</summary>
    public static string Labcc => apa.bgt.aKz();
}
