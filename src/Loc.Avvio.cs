using System.Collections.Generic;

namespace Photobooth;

// Le scritte dell'avvio per chiave: tradotte con la tabella della finestra (AppConfig.Tr) e, dove
// la tabella non ha la chiave, col testo italiano di riserva.
internal static partial class Loc
{
    private static readonly Dictionary<string, string> Riserva = new()
    {
        ["boot.loaded_in"] = "[BOOT] Finestra caricata in ",
        ["boot.ready_in"] = "[BOOT] Pronta in ",
        ["boot.ms"] = " ms",
        ["boot.blocco_attivato"] = "[BOOT] Blocco dello standby ripreso",
        ["boot.blocco_riapre_at"] = "HH:mm",
        ["boot.blocco_permanente"] = " (senza ora di riapertura)",
        ["boot.trial_title"] = "Versione di prova",
    };

    /// <summary>Il testo della chiave: la traduzione se c'e', altrimenti quello di riserva, altrimenti la chiave.</summary>
    public static string Get(string chiave)
    {
        string tradotto = AppConfig.Tr(chiave);
        if (!string.IsNullOrEmpty(tradotto) && tradotto != chiave) return tradotto;
        return Riserva.TryGetValue(chiave, out var testo) ? testo : chiave;
    }
}
