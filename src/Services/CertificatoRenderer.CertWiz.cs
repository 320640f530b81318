namespace Photobooth.Services;

public static partial class CertificatoRenderer
{
    /// <summary>Il carattere dei campi nuovi e quello che si usa al posto di un nome sconosciuto: il primo dei <see cref="Caratteri"/>.</summary>
    public static string CarattereDefault => Caratteri[0];
}
