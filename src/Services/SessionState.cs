using OpenCvSharp; // for Mat
using System.Collections.Generic;

namespace Photobooth.Services
{
    /// <summary>
    /// Stato di una sessione di scatto.
    /// </summary>
    public sealed partial class SessionState
    {
        // -----------------------------------------------------------------------
        // Impostazioni evento
        // -----------------------------------------------------------------------
        public string NomeEvento { get; set; } = Costanti.VuotaStr();
        public string CartellaOut { get; set; } = Costanti.VuotaStr();
        public string ModelloIA { get; set; } = Costanti.StringaLanguage();

        // -----------------------------------------------------------------------
        // Sfondi e cornici
        // -----------------------------------------------------------------------
        public string[] SfondiPercorso { get; set; } = new string[NumSfondi];
        public string? PercorsoCornice { get; set; }
        /// <summary>
        /// Default frame canvas is 1800x1200 pixels, presumably overwritten when a frame is loaded.
        /// Holes are the rectangles inside it where poses are placed.
        /// </summary>
        public Size DimCornice { get; set; } = new Size(1800, 1200);
        public List<Rect> Holes { get; set; } = [];

        // -----------------------------------------------------------------------
        // Sfondo scelto dall'utente nel selettore
        // -----------------------------------------------------------------------
        public int SfondoScelto { get; set; } = 0;

        // -----------------------------------------------------------------------
        // Modalita' e conteggio pose
        // -----------------------------------------------------------------------
        public Modalita ModoAttuale { get; set; } = Modalita.Trad;
        public bool IsStripMode { get; set; } = false;
        public int NumPose { get; set; } = 1;
        public int PosaCorrente { get; set; } = 0;
        public int NumVolti { get; set; } = 0;
        /// <summary>
        /// true = usa Sony come fonte principale per la sessione corrente.
        /// </summary>
        public bool UsaSonyComeFonte { get; set; } = false;
        /// <summary>
        /// true = usa Canon come fonte per la sessione corrente.
        /// </summary>
        public bool UsaCanonComeFonte { get; set; } = false;

        /// <summary>
        /// Se true, una sequenza di scatti e' attualmente in corso.
        /// </summary>
        public bool IsCapturing { get; set; } = false;

        // -----------------------------------------------------------------------
        // Flag A/B/C
        // -----------------------------------------------------------------------

        /// <summary>
        /// Modalita A — true quando l'utente ha scelto "Applica dopo".
        /// Azzerato in ResetPerNuovoScatto().
        /// </summary>
        public bool IsApplicaDopo { get; set; } = false;

        /// <summary>
        /// Modalita B — true quando l'utente ha confermato un prompt.
        /// Azzerato in ResetPerNuovoScatto().
        /// </summary>
        public bool IsPromptSet { get; set; } = false;

        /// <summary>
        /// Modalita C — true quando l'utente ha scelto uno sfondo da sostituire.
        /// Azzerato in ResetPerNuovoScatto().
        /// </summary>
        public bool IsBgReplacementSelected { get; set; } = false;

        /// <summary>
        /// Effetti applicati durante questa sessione.
        /// Azzerato in ResetPerNuovoScatto().
        /// </summary>
        public int EffettiApplicati { get; set; } = 0;
        /// <summary>
        /// Conta quante volte la stampa è stata avviata in questa sessione.
        /// Azzerato in ResetPerNuovoScatto().
        /// </summary>
        public int StampeEseguite { get; set; } = 0;

        // -----------------------------------------------------------------------
        // Stato scatto corrente
        // -----------------------------------------------------------------------
        public List<Mat> PoseMats { get; set; } = [];
        public List<string> PoseTimestamps { get; set; } = [];
        public string? PathOriginale { get; set; } = Costanti.VuotaStr();
        public string? PathFinale { get; set; } = Costanti.VuotaStr();
        public string? UrlQR { get; set; } = Costanti.VuotaStr();

        // -----------------------------------------------------------------------
        // Stato prompt IA
        // -----------------------------------------------------------------------
        public int PromptScelto { get; set; } = 0;
        /// <summary>
        /// These seven arrays are parallel tables of 24 prompt slots. Slot i of each describes the
        /// same prompt, and PromptScelto indexes all of them, so a resize must change every array
        /// together.
        /// </summary>
        public string[] PromptNomi { get; set; } = new string[24];
        public string[] Prompts { get; set; } = new string[24];
        public string[] MotoriIA { get; set; } = new string[24];
        public string[] ProviderIA { get; set; } = new string[24];
        public string[] RisoluzioneIA { get; set; } = new string[24];
        public string[] QualitaIA { get; set; } = new string[24];
        /// <summary>
        /// Unfilled int slots stay 0 and unfilled string slots stay null until the table is loaded.
        /// </summary>
        public int[] MaxPersoneIA { get; set; } = new int[24];

        /// <summary>
        /// As a const, this is usable in the initializer of SfondiPercorso even though it is
        /// declared below it.
        /// </summary>
        public const int NumSfondi = 6;

        // -----------------------------------------------------------------------
        // Rotazione foto scattata (non cornice)
        // -----------------------------------------------------------------------
        /// <summary>
        /// Rotazione in gradi (0, 90, 180, 270) da applicare all'immagine scattata
        /// prima di elaborarla. 0 = nessuna rotazione.
        /// </summary>
        public int RotazioneScattoGradi { get; set; } = 0;


        // -----------------------------------------------------------------------
        // Reset
        // -----------------------------------------------------------------------
        /// <summary>
        /// Azzera lo stato di scatto per iniziare una nuova sessione.
        /// </summary>
        public void ResetPerNuovoScatto()
        {
            // Only per-shot state is cleared here. Event settings, backgrounds, frame, mode, pose
            // count and prompt tables survive so the next guest reuses them.
            PosaCorrente = 0;
            IsCapturing = false;
            IsApplicaDopo = false;
            IsPromptSet = false;
            IsBgReplacementSelected = false;
            PromptScelto = 0;
            UrlQR = Costanti.VuotaStr();
            PathOriginale = Costanti.VuotaStr();
            PathFinale = Costanti.VuotaStr();
            EffettiApplicati = 0;
            StampeEseguite = 0;
            // Each Mat owns native OpenCV memory. It has to be disposed before Clear drops the
            // references, or that memory stays held until finalization.
            foreach (var mat in PoseMats) mat.Dispose();
            PoseMats.Clear();
            PoseTimestamps.Clear();
        }

        /// <summary>
        /// Azzera solo una singola posa (usato se l'utente rifa' la foto).
        /// </summary>
        public void ResetPosa(int indicePosa)
        {
            // The Mat is disposed and then removed, so every later pose shifts down one slot. The
            // Mat list and the timestamp list must stay index-aligned for this to remove matching
            // entries.
            if (indicePosa < PoseMats.Count)
            {
                PoseMats[indicePosa].Dispose();
                PoseMats.RemoveAt(indicePosa);
            }
            // The timestamp list is checked on its own, so a pose whose timestamp was never added
            // still has its Mat removed.
            if (indicePosa < PoseTimestamps.Count)
                PoseTimestamps.RemoveAt(indicePosa);
            // Capture resumes at the retaken pose. An index past the end only moves PosaCorrente
            // and removes nothing.
            PosaCorrente = indicePosa;
        }

        /// <summary>
        /// The explicit numeric values make the mode stable when it is stored or compared as an
        /// integer.
        /// </summary>
        public enum Modalita
        {
            Trad = 0,
            AI = 1,
            CambioSfondo = 2,
            /// <summary>Fotocamera appoggiata sul tavolo: lo scatto non controlla la rete.</summary>
            Tabletop = 3,
            /// <summary>Ritratto con la fotocamera principale: dopo lo scatto l'anteprima del ritratto.</summary>
            PortraitPrimary = 4,
            /// <summary>Ritratto con la fotocamera posteriore.</summary>
            PortraitRetro = 5,
            /// <summary>Scatto libero, fuori dal Party ID (il certificato non vi si applica).</summary>
            Libera = 6,
        }
    }
}
