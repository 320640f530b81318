namespace Photobooth;

/// <summary>
/// La traduzione chiamata come <c>this.T(chiave)</c>: la finestra ha gia' un metodo statico T
/// (il nome dell'evento per i file), quindi quella sui testi e' un'estensione.
/// </summary>
internal static class EstensioniFinestra
{
    public static string T(this MainWindow finestra, string chiave) => finestra.aG(chiave);
}
