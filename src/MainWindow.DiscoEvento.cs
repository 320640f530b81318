namespace Photobooth;

public partial class MainWindow
{
    /// <summary>Quello che la cartella di un evento occupa su disco: i file del primo livello, i
    /// byte di tutte le sottocartelle, il primo e l'ultimo scatto, gli ultimi file scritti.</summary>
    private sealed partial record InfoDiscoEvento
    {
        public int Foto { get; init; }
        public long Bytes { get; init; }

        public InfoDiscoEvento(int foto, long bytes, DateTime? prima, DateTime? ultima, List<string> ultime)
        {
            Foto = foto;
            Bytes = bytes;
            Prima = prima;
            Ultima = ultima;
            Ultime = ultime;
        }
    }
}
