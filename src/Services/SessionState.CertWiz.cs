namespace Photobooth.Services
{
    public sealed partial class SessionState
    {
        /// <summary>L'originale dell'ultimo scatto, null se non ce n'è ancora uno.</summary>
        public string? UltimoOriginale => string.IsNullOrEmpty(PathOriginale) ? null : PathOriginale;
        /// <summary>Il QR di un Party ID composto senza certificato (un file temporaneo, gia' tolto).</summary>
        public string QRFintoPath { get; set; } = "";
    }
}
