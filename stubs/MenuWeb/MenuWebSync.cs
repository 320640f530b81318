// Stand-in del servizio web che tiene il riepilogo degli eventi del cliente, qui non raggiungibile:
// solo il membro che la finestra chiama. Non invia nulla e risponde che l'aggiornamento non e'
// riuscito, come farebbe senza rete.
namespace Photobooth.Services;

public static class MenuWebSync
{
    /// <summary>Aggiorna online il riepilogo dell'evento; vero se il servizio l'ha accettato.</summary>
    public static Task<bool> AggiornaEventoAsync(string chiaveLicenza, string idEvento, string nome, string dataInizio,
        int foto, int stampe, int ai, int durataSecondi, int video) => Task.FromResult(false);
}
