using System.Windows;

namespace Photobooth.Dialogs;

/// <summary>Le domande e gli avvisi della gestione eventi, sopra la finestra che li apre.</summary>
public static class CamDialog
{
    public static void Info(Window owner, string messaggio, string titolo)
        => MessageBox.Show(owner, messaggio, titolo, MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Vero solo con un si'. Un'azione distruttiva propone il no; una domanda posticipabile si puo'
    /// anche lasciare per dopo (Annulla).
    /// </summary>
    public static bool Confirm(Window owner, string messaggio, string titolo, bool destructive = false, bool posticipabile = true)
        => MessageBox.Show(owner, messaggio, titolo,
               posticipabile ? MessageBoxButton.YesNoCancel : MessageBoxButton.YesNo,
               destructive ? MessageBoxImage.Warning : MessageBoxImage.Question,
               destructive ? MessageBoxResult.No : MessageBoxResult.Yes) == MessageBoxResult.Yes;

    /// <summary>Prima di toccare gli eventi si chiude quello in corso: lo si chiede all'operatore.</summary>
    public static bool PreChiediConferma(Window owner)
        => Confirm(owner, AppConfig.Tr("Per procedere si chiude l'evento in corso e si prepara il prossimo. Continuare?"),
                   AppConfig.Tr("Chiudi evento"));
}
