namespace Photobooth;

/// <summary>Testi dei servizi delle fotocamere: etichette del bilanciamento del bianco e chiavi degli errori.</summary>
public static class AppText
{
    // Bilanciamento del bianco Sony, come le etichette della tabella Canon.
    public const string SonyWbAuto = "AWB";
    public const string SonyWbDaylight = "☀";
    public const string SonyWbShade = "⛱";
    public const string SonyWbCloudy = "☁";
    public const string SonyWbTungsten = "💡";
    public const string SonyWbFluorescentWarm = "FL-W";
    public const string SonyWbFluorescentCool = "FL-C";
    public const string SonyWbFluorescentDay = "FL-D";
    public const string SonyWbFluorescentDaylight = "FL-DL";
    public const string SonyWbFlash = "⚡";
    public const string SonyWbColorTemp = "WB:K";
    public const string SonyKelvinUnit = "K";
    public const string SonyWbCustom1 = "WB:CUST1";
    public const string SonyWbCustom2 = "WB:CUST2";
    public const string SonyWbCustom3 = "WB:CUST3";

    // Errori: il titolo e' una chiave tradotta con AppConfig.Tr, il corpo va solo nel log.
    public const string SonyErrInitTitle = "sony_error";
    public const string SonyErrInitBody = "inizializzazione dell'SDK fallita (rc={0})";
    public const string SonyErrConnectTitle = "sony_connect_failed";
    public const string SonyErrConnectBody = "connessione alla fotocamera fallita ({0})";
    public const string SonyErrDllTitle = "sony_dll_missing";
    public const string SonyErrDllBody = "libreria dell'SDK Sony non trovata";
}
