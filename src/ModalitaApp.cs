namespace Photobooth;

/// <summary>Il modo dell'app rispetto agli eventi.</summary>
public enum ModalitaApp
{
    /// <summary>Un evento e' in corso: i suoi file sono in uso.</summary>
    Evento,
    /// <summary>Nessun evento in corso: l'evento e' stato chiuso e il prossimo non e' ancora confermato.</summary>
    Spegnimento,
}
