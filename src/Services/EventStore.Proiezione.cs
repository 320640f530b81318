namespace Photobooth.Services
{
    public static partial class EventStore
    {
        public sealed partial class EventoMeta
        {
            /// <summary>Link della casella di proiezione aperta per l'evento; null = nessuna.</summary>
            public string? ProUrl { get; set; }
            /// <summary>Foto mandate alla casella, una per invio riuscito o no.</summary>
            public int ProInviate { get; set; }
            /// <summary>Scatto piu' recente mandato alla casella (dal nome del file); avanza soltanto.</summary>
            public DateTime ProUltimaFoto { get; set; }
        }
    }
}
