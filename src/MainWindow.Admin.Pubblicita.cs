using System.IO;
using System.Windows;
using System.Windows.Threading;
using Photobooth.Services;

namespace Photobooth;

// La schermata dei dati pubblicitari e il portale della festa nel pannello di gestione.
public partial class MainWindow
{
    /// <summary>Presente quando il portale della festa e' pronto: la festa si puo' generare.</summary>
    private static readonly string PortaleFile = AppPaths.Combine("portale.json");

    /// <summary>Le caselle della schermata si stanno riempiendo dal codice, non dall'operatore.</summary>
    private bool _ospiteCaricando;
    /// <summary>Aspetta una pausa nelle modifiche prima di ricaricare l'anteprima per l'ospite.</summary>
    private DispatcherTimer? _ospiteTimer;
    /// <summary>Il registro delle verifiche del portale, di cui il pannello mostra le ultime.</summary>
    private readonly RegistroPortale _log = new(AppPaths.Combine("portale_verifiche.log"));

    /// <summary>Il logo che firma la foto condivisa (quello del QR), se il suo file c'e'; altrimenti null.</summary>
    private string? PercorsoLogoFirma()
    {
        try
        {
            string path = File.Exists(LastLogoFile) ? File.ReadAllText(LastLogoFile).Trim() : string.Empty;
            return path.Length > 0 && File.Exists(path) ? path : null;
        }
        catch (Exception ex)
        {
            AppLogger.Silent("Logo della firma", ex);
            return null;
        }
    }

    /// <summary>Il QR torna al logo predefinito: si dimentica il logo scelto.</summary>
    private void BtnResetLogoQr_Click(object sender, RoutedEventArgs e)
    {
        try { File.Delete(LastLogoFile); }
        catch (Exception ex) { AppLogger.Silent("Logo del QR", ex); }
        AggiornaAnteprimaLogoQr();
    }

    /// <summary>La lista delle ultime verifiche quando il registro non ne ha: una riga che lo dice.</summary>
    private List<CheckLine> ListaVerificheVuota() =>
        [new CheckLine { Icon = "•", TextKey = Lingua.NessunaVerifica, Time = string.Empty, IsSuccess = true }];
}
