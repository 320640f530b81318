namespace Photobooth.Services
{
    public sealed partial class SessionState
    {
        /// <summary>L'originale dell'ultimo scatto, null se non ce n'è ancora uno.</summary>
        public string? UltimoOriginale => string.IsNullOrEmpty(PathOriginale) ? null : PathOriginale;
    }
}
