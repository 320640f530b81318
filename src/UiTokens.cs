namespace Photobooth;

/// <summary>
/// Testi, chiavi di risorsa e valori della barra "pronto", dei tasti fotocamera e dei controlli
/// della pagina di scatto. I testi passano dalla traduzione della finestra: la chiave e' il testo
/// italiano.
/// </summary>
internal static class UiTokens
{
    // ─── pittogrammi della barra pronto (chiavi delle geometrie in Window.Resources) ──
    public const string BarraCamera = "PittoCamera";
    public const string BarraChromaKey = "PittoStampa";
    public const string BarraStampante = "PittoInternet";
    public const string BarraQr = "PittoCrediti";
    public const string BarraCornice = "PittoCornice";
    public const string BarraProiettore = "PittoProiettore";
    /// <summary>Stile del Control che disegna un pittogramma (Tag) col colore del Foreground.</summary>
    public const string StileIcona = "StileIcona";

    // ─── testi della barra pronto ────────────────────────────────
    public const string BarraCameraOk = "Fotocamera: {0}";
    public const string BarraCameraNo = "Nessuna fotocamera";
    public const string BarraChromaKeyOk = "Stampante: {0}";
    public const string BarraChromaKeyNo = "Nessuna stampante";
    public const string BarraChromaKeyOff = "Stampa disattivata";
    public const string BarraStampanteGiu = "La stampante {0} non risponde";
    public const string QrChromaKey = "Stampante ferma";
    public const string BarraInternetOk = "Internet collegato";
    public const string BarraInternetGiu = "Internet assente";
    public const string BarraCreditiOk = "Crediti AI: {0}";
    public const string BarraCreditiOff = "Nessun credito AI";
    public const string BarraCorniceOk = "Cornice attiva";
    public const string BarraCorniceOff = "Nessuna cornice";
    public const string BarraProiettoreOk = "Proiezione attiva";
    public const string BarraProiettoreOff = "Proiezione spenta";
    public const string ProntoTitolo = "Tutto pronto";
    public const string SegnoOk = "✓";
    public const string SegnoErrore = "!";
    /// <summary>Separatore della firma degli indicatori.</summary>
    public const string Sep = "|";

    // ─── tasti fotocamera della scelta modo ──────────────────────
    public const string BtnAvviaAISub = "Trasforma la foto con l'AI";
    public const string BtnAvviaTradSub = "La foto classica, con la cornice";
    public const string BtnAvviaSfondoSub = "Cambia lo sfondo dietro di te";
    public const string BtnAvviaAICredits = "{0} crediti · video {1}";
    public const string AvviaAiEfxFree = "Gratis";
    public const string AvviaAiCostoUno = "1 credito";
    public const string AvviaAiCosto = "{0} crediti";

    // ─── fotocamera SDK (Sony / Canon) ───────────────────────────
    public const string MarcaCanon = "Canon";
    public const string FallbackSdk = "Sony";
    public const string SdkTitolo = "FOTOCAMERA {0}";
    public const string OpScattoSonyTip = "Usa questo scatto";
    /// <summary>Orientamento EXIF (tag 274) nei metadati JPEG.</summary>
    public const string QueryOrientamentoExif = "/app1/ifd/{ushort=274}";
    /// <summary>Chiavi in Window.Resources: stile della miniatura nuova e bordo della scelta.</summary>
    public const string StileScattoNuovo = "StileScattoNuovo";
    public const string ScattoScattaSel = "ScattoScattaSel";
    /// <summary>Pennelli in Window.Resources dei pulsanti pillola spenti: testo, sfondo, bordo.</summary>
    public const string ToggleSessVicino = "ToggleSessVicino";
    public const string ToggleVicoRight = "ToggleVicoRight";
    public const string ToggleVicoLeft = "ToggleVicoLeft";

    // ─── file delle impostazioni della pagina di scatto ──────────
    public const string MarcaOk = "1";
    public const string MarcaOff = "0";

    // ─── applicazioni che tengono occupata la webcam ─────────────
    public const string ProcessoFotocamera1 = "WindowsCamera";
    public const string ProcessoFotocamera2 = "obs64";
    public const string ProcessoFotocamera3 = "Zoom";
    public const string ProcessoFotocamera4 = "ms-teams";

    // ─── log ─────────────────────────────────────────────────────
    public const string CaricaImpostazioniTastiera = "Impostazioni della pagina di scatto non lette";
    public const string OpProcessoChiuso = "Fotocamera: chiusa l'app concorrente ";
    public const string OpProcessoChiusoFine = ".";
    public const string OpErrChiusuraProcesso = "Fotocamera: chiusura non riuscita di ";
    public const string OpErrProcessi = "Fotocamera: elenco dei processi non letto";
    public const string OpErrDisconnessioneSony = "Sony: disconnessione";
    public const string OpEventoArrivato = "Sony: scatto arrivato ";
    public const string OpCamereError = "Fotocamera: ";
    public const string OpSavRotazione = "Rotazione dello scatto non salvata";
    public const string OpSavCornice = "Scelta della cornice live non salvata";
}
