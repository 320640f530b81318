namespace Photobooth;

// Il video "prima e dopo" costruito da MontaggioPrimaDopo.Render: la foto elaborata, il file d'uscita e la filigrana.
public partial class MainWindow
{
    private sealed partial class MontaggioPrimaDopo
    {
        /// <summary>La foto elaborata, il "dopo" del video; le misure del video seguono lei.</summary>
        internal string aiPath = "";
        /// <summary>Il file MP4 da scrivere (la cartella si crea se manca).</summary>
        internal string outMp4Path = "";
        /// <summary>La scritta sovrapposta a ogni fotogramma; vuota = nessuna.</summary>
        internal string? watermarkText;
    }
}
