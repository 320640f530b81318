namespace Photobooth;

/// <summary>
/// Testi, nomi di file e valori dello scatto e dell'editor cornice. I messaggi per l'utente
/// passano da Traduci: la chiave e' il testo italiano.
/// </summary>
internal static class Testi
{
    // ─── valori e Tag ────────────────────────────────────────────
    public static string Nessuno() => "";
    public static string ValoreSi() => "1";
    public static string ValoreNo() => "0";
    public static string TagIngrandisci() => "+";
    public static string TagVuotoMio() => "mio";
    public static string TagVuotoAuto() => "auto";
    public static string IdFormaPng() => "png";

    // ─── file ────────────────────────────────────────────────────
    public static string CartellaCornici() => "Cornici";
    public static string FormatoData() => "yyyyMMdd_HHmmss";
    /// <summary>
    /// Data e ora dello scatto nei nomi delle foto e degli originali, fino ai millesimi: 17 cifre
    /// di fila, le prime 14 aaaaMMgghhmmss, come le legge la chiave della proiezione.
    /// </summary>
    public static string FormatoTimestamp() => "yyyyMMddHHmmssfff";
    public static string PrefissoCornice() => "cornice_";
    /// <summary>Comincia con <see cref="PrefissoCornice"/>: le cornici da PNG si riconoscono da qui.</summary>
    public static string PrefissoCornicePng() => "cornice_png_";
    public static string SeparatoreData() => "_";
    public static string SeparatoreProposta() => "_p";
    public static string EstensionePng() => ".png";
    public static string EstensioneMeta() => ".meta.json";
    /// <summary>JPEG: OpenCV sceglie il formato dall'estensione.</summary>
    public static string EstensioneOriginale() => ".jpg";
    /// <summary>Tolto dal nome dell'originale, ne resta l'ora dello scatto.</summary>
    public static string PrefissoOriginale() => "raw_";

    // ─── statistiche ─────────────────────────────────────────────
    public static string StatisticaScatti() => "scatti";
    public static string StatisticaValore() => "1";

    // ─── messaggi per l'utente ───────────────────────────────────
    public static string ErroreFrameVuoto() => "Nessuna immagine dalla fotocamera. Riprova.";
    public static string ErroreBestShot() => "Best Shot non riuscito. Riprova.";
    public static string EtichettaDecorNo() => "Senza decoro";
    public static string EtichettaDecorSi() => "Con decoro";
    public static string PrefissoBadgeDecor() => "Decoro: ";
    public static string MsgCorniceSalvata() => "Cornice salvata.";
    public static string MsgSalvataggioFallito() => "Salvataggio della cornice non riuscito.";
    public static string MsgVeloPulito() => "Velo tolto dalle finestre.";
    public static string MsgContagocce() => "Tocca un punto colorato della cornice.";
    public static string MsgTroppeFinestre() => "Al massimo {0} finestre.";
    public static string MsgNessunoSpazio() => "Non c'e' spazio per un'altra finestra.";

    // ─── log ─────────────────────────────────────────────────────
    public static string ErroreSalvataggioRedo() => "Strip: originale della posa rifatta non salvato";
    public static string AvvisoRedoPrima() => "Strip: posa da rifare fuori intervallo (";
    public static string AvvisoRedoDopo() => "), scatto scartato";
    public static string LogErroreBestShot() => "Best Shot: errore";
    public static string LogCorniceSalvata() => "Editor cornice: salvata ";
    public static string LogCorniceLogo() => " (logo ";
    public static string LogChiusura() => ")";
    public static string LogSalvataggioFallito() => "Editor cornice: salvataggio non riuscito";
    public static string LogMetaIlleggibile() => "Editor cornice: dati della cornice PNG illeggibili";
    public static string LogMetaNonScritto() => "Editor cornice: dati della cornice PNG non scritti: ";
    public static string LogPngCaricato() => "Editor cornice: PNG caricato ";
    public static string LogPngBuchi() => " (finestre ";
    public static string LogPngMeta() => ", dati ";
    public static string LogPngConMeta() => "presenti";
    public static string LogPngNonCaricato() => "Editor cornice: PNG non caricato: ";
    public static string LogVeloPulito() => "Editor cornice: velo tolto";
}
