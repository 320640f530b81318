using System.Windows;

namespace Photobooth;

// La schermata di blocco: la scelta fra "tra quanti minuti" e "alle ore" e le cifre digitate.
public partial class MainWindow
{
    /// <summary>Vero = il blocco riapre a un'ora (hh:mm); falso = dopo un numero di minuti.</summary>
    private bool _bloccoAlleOre;

    /// <summary>
    /// Le cifre digitate per il blocco, lette secondo il modo scelto: "hh:mm" per l'ora, i minuti
    /// altrimenti; le posizioni ancora vuote restano trattini. L'errore di un valore precedente sparisce.
    /// </summary>
    private void AggiornaCifreBlocco()
    {
        TxtBloccoErrore.Visibility = Visibility.Collapsed;
        if (_bloccoAlleOre)
        {
            string cifre = _bloccoCifre.PadRight(4, '-');
            TxtBloccoCifre.Text = cifre[..2] + ":" + cifre[2..4];
        }
        else
        {
            TxtBloccoCifre.Text = (_bloccoCifre.Length > 0 ? _bloccoCifre : "--") + " min";
        }
    }
}
