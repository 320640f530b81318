namespace Photobooth;

// La scena d'attesa dell'elaborazione AI: le particelle della foto che si dissolve.
public partial class MainWindow
{
    /// <summary>Una cella della foto nella scena d'attesa AI: prima vola verso il centro mentre
    /// si dissolve, poi, al ritorno, dal centro alla sua casella nella foto nuova.</summary>
    private sealed class AttParticella
    {
        /// <summary>Posizione e velocita' in pixel della scena.</summary>
        public double X, Y, Vx, Vy;
        /// <summary>Al ritorno: la casella d'arrivo, il ritardo di partenza in secondi e
        /// l'avanzamento del viaggio da 0 a 1.</summary>
        public double Tx, Ty, Rit, K;
        /// <summary>L'eta' in secondi e la scala del quadratino (1 = un passo intero).</summary>
        public double Eta, S;
        /// <summary>L'indice della cella (riga * colonne + colonna), che ne da' il colore.</summary>
        public int Cella;
        /// <summary>Arrivata al centro o troppo vecchia: va tolta dopo il giro.</summary>
        public bool Morta;
    }
}
