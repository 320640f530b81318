using System.Windows;

namespace Photobooth;

public partial class MainWindow
{
    /// <summary>Mentre la guida e' aperta il velo si ritaglia di nuovo sul bersaglio, che puo' essersi mosso; la scheda resta dov'e'.</summary>
    private void GuidaVelo_Tick(object? sender, EventArgs e) => AggiornaVelostrip(false);

    /// <summary>L'avviso dei crediti in esaurimento, una volta per evento.</summary>
    private void MostraAvvisoCrediti(string chiave)
    {
        if (_avvisoCreditiEventoMostrato) return;
        _avvisoCreditiEventoMostrato = true;
        _ = ToastService.ExecOnUiThreadAsync(this, T(chiave), "avviso");
    }

    /// <summary>I pulsanti AI riflettono di nuovo se l'AI si puo' usare.</summary>
    private void AggiornaDisponibilitaAi() => AggiornaBottoniRiusaSfondo();

    /// <summary>
    /// Lo sfondo <paramref name="u"/> e' gia' in uno slot della sessione, identico: stesso nome,
    /// stessa dimensione e stessa data di modifica.
    /// </summary>
    private bool SfondoGiaInSessione(string u)
    {
        try
        {
            var src = new FileInfo(u);
            return src.Exists && _session.SfondiPercorso.Any(p => !string.IsNullOrEmpty(p)
                && new FileInfo(p) is { Exists: true } f && f.Name == src.Name
                && f.Length == src.Length && f.LastWriteTimeUtc == src.LastWriteTimeUtc);
        }
        catch (Exception ex)
        {
            Photobooth.Services.AppLogger.Silent("confronto sfondo evento", ex);
            return false;
        }
    }

    /// <summary>
    /// Stampa rapida: <paramref name="copie"/> copie della foto finale per la via della stampa,
    /// chiedendo prima conferma se richiesto. Nessuna copia: niente da stampare.
    /// </summary>
    private Task StampaRapida(int copie, bool conferma)
    {
        if (copie > 0) StampaCopie(copie, conferma);
        return Task.CompletedTask;
    }

    /// <summary>Ridisegna la galleria della scheda da cui e' stato tolto un file.</summary>
    private void RidisegnaGalleriaScheda(string scheda) => EcMostraGalleria(scheda == TagCert);
}
