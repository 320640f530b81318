using System.Globalization;

namespace Photobooth;

/// <summary>
/// Testi fissi della finestra: nomi di file, chiavi di risorse e maniglie, messaggi di log e
/// testi brevi in due lingue con <see cref="L"/>.
/// </summary>
public static class Strings
{
    /// <summary>
    /// Lingua dei testi di <see cref="L"/> (codice a due lettere). Parte da quella del sistema;
    /// la finestra la aggiorna quando l'operatore cambia lingua.
    /// </summary>
    public static string Lingua { get; set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

    /// <summary>Il testo italiano se la lingua corrente e' l'italiano, altrimenti quello inglese.</summary>
    public static string L(string it, string en) =>
        string.Equals(Lingua, "it", StringComparison.OrdinalIgnoreCase) ? it : en;

    // ─── file della foto finale ──────────────────────────────────
    public const string PrefissoFoto = "foto_";
    public const string SuffissoStrip2 = "_strip2";
    public const string SuffissoStrip3 = "_strip3";
    public const string Estensione = ".jpg";
    /// <summary>I pulsanti "riusa sfondo" si chiamano così seguiti dal numero, da 1 a 6.</summary>
    public const string PrefissoBtnRiusaSfondo = "BtnRiusaSfondo";

    // ─── testi mostrati (chiavi di traduzione in italiano) ───────
    public const string QrMostraQr = "Mostra QR";
    public const string LimiteEffettiDefault = "Hai raggiunto il numero massimo di effetti per questa foto";
    public const string AICambioSfondoAnnullato = "Cambio sfondo annullato";
    public const string ToastFotoSalvata = "Foto salvata nella galleria";

    // ─── modelli AI: chiavi delle stime di durata ────────────────
    public const string ModelloNonIndicato = "";
    public const string ModelloVariante1 = "pro";
    public const string ModelloVariante2 = "flash";
    public const string ModelloPredefinito = "predefinito";

    // ─── log ─────────────────────────────────────────────────────
    public const string LogErroreCreazioneFoto = "Errore nella creazione della foto";
    public const string LogErroreCalcoloFori = "Errore nel calcolo delle finestre della cornice";
    public const string LogCaricaStimeModello = "Lettura delle stime dei modelli";
    public const string LogSalvaStimeModello = "Salvataggio delle stime dei modelli";
    public const string MsgCorniceApplicaIn = "Applicazione della cornice";
    public const string LogOffsetSeparator = ", ";

    public static string LogForiRilevati(int larghezza, int altezza, int fori) =>
        $"Cornice {larghezza}x{altezza}: {fori} finestre trasparenti: ";

    public static string LogSfondoTrasparente(int larghezza, int altezza) =>
        $"Cornice {larghezza}x{altezza} senza finestre chiuse: tutta la foto e' l'area di scatto";

    public static string LogForiCornice(int larghezza, int altezza, string rapporto, int fori) =>
        $"Cornice {larghezza}x{altezza} senza trasparenza (rapporto {rapporto}): {fori} finestre";

    // ─── editor della cornice: scritte, caratteri, logo ──────────
    public const string POST_EMPTY = "";
    public const string POST_RIBBON = "nastro";
    public const string POST_RIBBON_SOFT = "nastro_morbido";
    public const string POST_RIBBON_MODERN = "nastro_moderno";
    public const string FONT_GIGI = "Gigi";
    public const string FONT_DAWNING = "Dawning of a New Day";
    public const string FONT_CHEWY = "Chewy";
    public const string FONT_SEGOE_ICONS = "Segoe MDL2 Assets";
    /// <summary>Glifi di Segoe MDL2: matita e cestino.</summary>
    public const string EC_PENCIL = "\uE70F";
    public const string EC_DELETE = "\uE74D";
    public const string UI_EC_LOGO_FILE = "Scegli il logo";
    public const string EC_LOGO_FILTER = "Immagini|*.png;*.jpg;*.jpeg";
    public const string EC_LOGO_NAME = "logo_editor.png";
    public const string EC_LOGO_READ_ERROR = "Il logo non si riesce a leggere";
    public const string EC_LOGO_SAVE_FAILED = "Salvataggio della posizione del logo";
    public const string LOGO_EDITOR_FIELD_SEP = ";";
    public const string EC_FOTO_MAX = "Al massimo {0} foto per cornice";
    public const string EC_NO_SPACE = "Non c'e' spazio per un'altra foto";
    /// <summary>Chiave del pennello blu delle maniglie nelle risorse della finestra.</summary>
    public const string RES_CE_BLUE = "Accent.Blue";

    // Maniglie della finestra selezionata nell'editor: lati, spostamento, elimina, numero.
    public const string MANIGLIA = "sinistra";
    public const string MANIGLIA_DX = "destra";
    public const string MANIGLIA_TOP = "alto";
    public const string MANIGLIA_BASSO = "basso";
    public const string MANIGLIA_SPOSTA = "sposta";
    public const string MANIGLIA_DEL = "elimina";
    public const string MANIGLIA_NUM = "numero";

    // ─── riepilogo dell'evento confermato (chiavi di traduzione) ─
    public const string K_CACHE = "Evento ripreso";
    public const string K_NEW = "Nuovo evento";
    public const string K_PRESS = "Foto";
    public const string K_PRINT = "Stampe";
}
