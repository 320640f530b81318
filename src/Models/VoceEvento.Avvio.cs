namespace Photobooth.Models;

// I video dell'evento con i dati di posizione (KLV): quale file, con che cosa leggerlo e se e'
// gia' stato letto.
public sealed partial class VoceEvento
{
    /// <summary>Il video dell'evento con i metadati di posizione; vuoto se non ce n'e'.</summary>
    public string path { get; set; } = "";
    /// <summary>Il programma (ffmpeg) che estrae i metadati dal video; vuoto = non si leggono.</summary>
    public string fx { get; set; } = "";
    /// <summary>I metadati del video sono gia' stati letti.</summary>
    public bool ok { get; set; }
}
