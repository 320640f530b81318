// Stand-in della galleria cloud (il servizio che pubblica le foto degli ospiti e i loro elenchi),
// qui non raggiungibile: solo i membri che la finestra chiama. Non c'e' nulla di pubblicato da
// togliere, quindi ogni richiesta finisce subito senza rete; il token non e' mai stato letto.
namespace Photobooth.Services;

public static class SupabaseUploader
{
    /// <summary>Toglie dal cloud le foto pubbliche indicate.</summary>
    public static Task ApplicaPurgeAsync(IReadOnlyList<string> indirizzi) => Task.CompletedTask;
}

public static class VercelSupabaseUploader
{
    /// <summary>Scadenza (UTC) del token di caricamento; default finche' non e' stato letto.</summary>
    public static DateTime TokenScadenzaUtc { get; private set; }

    /// <summary>Stacca le foto indicate dagli elenchi degli ospiti.</summary>
    public static Task ElengApplicaDetachAsync(IReadOnlyList<string> indirizzi) => Task.CompletedTask;
}
