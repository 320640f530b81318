namespace Photobooth;

/// <summary>
/// Testi della galleria, del PIN per e-mail e della proiezione: nomi dei file di una foto, campi
/// dei moduli inviati al server, chiavi dei testi tradotti (in italiano) e righe di log.
/// </summary>
public static class UiStrings
{
    public const string Empty = "";

    // ─── file di una foto nella cartella dell'evento ─────────────
    public const string CartellaMiniature = "miniature";
    /// <summary>File accanto alla foto con i suoi dati (stesso nome più questo suffisso).</summary>
    public const string SuffissoSidecar = ".json";
    /// <summary>Parte del nome delle versioni modificate, tolta per il nome della miniatura.</summary>
    public const string SuffissoVersione = "_v";
    public const string PrefissoMiniatura = "mini_";
    public const string EstensioneMiniatura = ".jpg";
    /// <summary>Miniature delle versioni: stesso nome base seguito da altro.</summary>
    public const string PatternMiniatura = "_*.jpg";
    public const string PrefissoAnteprima = "anteprima_";
    public const string EstensioneAnteprima = ".jpg";
    public const string PatternAnteprima = "*.jpg";
    public const string PrefissoOriginale = "raw_";
    public const string PrefissoOriginaleAlt = "orig_";
    public const string PatternOriginale = "*.*";

    // ─── video della foto ────────────────────────────────────────
    /// <summary>Inizio del testo del badge quando mostra il video.</summary>
    public const string BadgeVideoPrefisso = "▶";
    /// <summary>Nel link salvato l'indirizzo del video segue quello della foto come parametro "v=", dopo il punto di domanda o la e commerciale.</summary>
    public const string QrSeparatoreVideo = "v=";

    // ─── PIN admin per e-mail ────────────────────────────────────
    public static string UrlPinViaEmail => Urls.PinViaEmail;
    public const string CampoAzione = "action";
    public const string AzioneInviaPin = "invia_pin";
    public const string CampoLicenza = "licenza";
    public const string CampoMacchina = "macchina";
    public const string CampoPin = "pin";
    public const string CampoOk = "ok";
    public const string CampoEmail = "email";
    public const string CampoErrore = "errore";
    /// <summary>Errore del server quando la licenza non ha un indirizzo registrato.</summary>
    public const string ErroreNessunaEmail = "nessuna_email";

    // ─── chiavi dei testi tradotti ───────────────────────────────
    public const string KeyAnnulla = "Annulla";
    public const string KeyElimina = "Elimina";
    public const string KeyEliminaVideoTitolo = "Eliminare il video?";
    public const string KeyEliminaVideoMessaggio = "Il video di questa foto va nel Cestino; la foto resta.";
    public const string KeyEliminaFotoTitolo = "Eliminare la foto?";
    public const string KeyEliminaFotoMessaggio = "La foto, l'originale e tutte le sue versioni vanno nel Cestino.";
    public const string KeyEliminaVersioneMessaggio = "Questa versione della foto va nel Cestino; le altre restano.";
    public const string KeyErroreCestinoVideo = "Il video non si puo' spostare nel Cestino";
    public const string KeyErroreCestinoFoto = "La foto non si puo' spostare nel Cestino";
    public const string KeyOriginaleMancante = "La foto originale non c'e' piu'";
    public const string KeyInvioPinInCorso = "Invio del PIN in corso...";
    public const string KeyPinInviato = "PIN inviato a {0}";
    public const string KeyNessunaEmail = "Nessun indirizzo e-mail registrato per questa licenza";
    public const string KeyErroreInvioPin = "Invio del PIN non riuscito";
    public const string KeyPinTitolo = "Nessun PIN impostato";
    public const string KeyPinMessaggio = "Chiunque puo' aprire le impostazioni. Vuoi impostare un PIN?";
    public const string KeyPinConferma = "Imposta PIN";
    public const string KeyCopia = "Copia";
    public const string KeyCopiato = "Copiato!";

    // ─── prova, recupero della chiave, QR della prova ────────────
    public const string EmailNonValida = "Indirizzo e-mail non valido";
    public const string GdprNonChecked = "Per continuare accetta il trattamento dei dati";
    public const string InvioCodiceCorsoStato = "Invio in corso...";
    public const string ProvaEmailInviata = "Controlla la posta: ti abbiamo mandato un'e-mail con il link per attivare la prova";
    public const string ProvaEmailInviataTitolo = "E-mail inviata";
    public const string KeyRecoveryEmailNonValida = "Scrivi l'indirizzo e-mail usato per l'acquisto";
    public const string KeyRecoveryEmailSent = "Se l'indirizzo ha una licenza, ti abbiamo mandato la chiave per e-mail";
    public const string KeyRecoveryOffline = "Nessuna connessione: riprova quando sei online";
    public const string KeyRecoveryRateLimit = "Troppe richieste: riprova fra qualche minuto";
    public const string KeyRecoveryErroreGenerico = "Recupero della chiave non riuscito";
    public const string QrProvaCaricamento = "Preparazione del QR...";
    public const string QrProvaTitolo = "Inquadra il QR per provare";

    // ─── log ─────────────────────────────────────────────────────
    public const string LogSeparatore = ": ";
    public const string LogVideoCestinoFallito = "Video non spostato nel Cestino: ";
    public const string LogVideoCestinoOk = "Video spostato nel Cestino: ";
    public const string LogFotoCestinoFallito = "Foto non spostata nel Cestino: ";
    public const string LogFotoCestinoOk = "Foto spostata nel Cestino: ";
    public const string LogSuffissoTutteVersioni = " (con tutte le versioni)";
    public const string LogPinInviato = "PIN admin inviato a ";
    public const string LogPinFallitoStato = "Invio PIN fallito (HTTP ";
    public const string LogPinFallitoErrore = ", errore ";
    public const string LogPinFallitoFine = ")";
    public const string LogPinEccezione = "Invio PIN: ";
    public const string LogClipboardFallito = "Copia del link negli appunti non riuscita: ";
}
