namespace Photobooth.Services;

/// <summary>
/// Limite alla lettura delle risposte del server licenze: un corpo oltre il massimo non viene
/// tenuto in memoria, cosi' una risposta anomala non puo' riempirla.
/// </summary>
public static class LicenseBodyLimits
{
    /// <summary>Massimo per le risposte piu' grandi (crediti con prezzi, token del trial): 1 MiB.</summary>
    public const int LargeBodyMaxBytes = 1024 * 1024;

    /// <summary>
    /// Legge tutto il flusso se non supera <paramref name="maxBytes"/>. Restituisce false, con
    /// l'errore e un corpo vuoto, se il limite viene superato o la lettura fallisce.
    /// </summary>
    public static bool TryReadAllBounded(Stream stream, int maxBytes, out byte[] body, out string? error)
    {
        body = Array.Empty<byte>();
        error = null;
        try
        {
            using var letti = new MemoryStream();
            var blocco = new byte[81920];
            int n;
            while ((n = stream.Read(blocco, 0, blocco.Length)) > 0)
            {
                // Il controllo viene prima della copia: un byte oltre il massimo basta a rifiutare.
                if (letti.Length + n > maxBytes)
                {
                    error = $"risposta oltre {maxBytes} byte";
                    return false;
                }
                letti.Write(blocco, 0, n);
            }
            body = letti.ToArray();
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
