using System.Windows;
using Photobooth.Services;

namespace Photobooth;

// I comandi della pagina di scatto e delle impostazioni camera: i passi dell'esposizione sull'SDK
// attivo (Canon o Sony), il bilanciamento automatico Sony, il pad dell'inquadratura e la lista
// delle webcam riletta.
public partial class MainWindow
{
    /// <summary>
    /// Un passo dell'esposizione sulla fotocamera SDK in uso. Il Tag del pulsante e' il valore
    /// (iso, tempo, diaframma, luce, bianco) seguito dal verso ("+" o "-"). La Canon rilegge e
    /// notifica i valori da sola dopo il passo; la Sony li fa arrivare col suo polling.
    /// </summary>
    private void BtnPassoEsposizione_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string tag } || tag.Length < 2) return;
        int verso = tag[^1] == '+' ? 1 : -1;
        string valore = tag[..^1];
        if (_session.UsaCanonComeFonte && _canonSdk != null)
        {
            switch (valore)
            {
                case "iso": _canonSdk.StepIso(verso); break;
                case "tempo": _canonSdk.StepShutter(verso); break;
                case "diaframma": _canonSdk.StepAperture(verso); break;
                case "luce": _canonSdk.StepEv(verso); break;
                case "bianco": _canonSdk.StepWb(verso); break;
            }
        }
        else if (_session.UsaSonyComeFonte && _sonySdk != null)
        {
            switch (valore)
            {
                case "iso": _sonySdk.StepIso(verso); break;
                case "tempo": _sonySdk.StepShutter(verso); break;
                case "diaframma": _sonySdk.StepAperture(verso); break;
                case "luce": _sonySdk.StepEvBias(verso); break;
                case "bianco": PassoBiancoSony(_sonySdk, verso); break;
            }
        }
    }

    /// <summary>
    /// Il bianco Sony si muove a passi di temperatura colore, che contano solo nel modo
    /// temperatura colore: fuori da quel modo il primo passo porta la fotocamera in quel modo
    /// (alla temperatura che ha impostata), i successivi la spostano.
    /// </summary>
    private static void PassoBiancoSony(SonySdkService sony, int verso)
    {
        var bianco = sony.GetWhiteBalance();
        if (bianco != null && bianco.WbMode != (int)SonySdkService.WhiteBalanceMode.ColorTemp)
            sony.SetWhiteBalance(SonySdkService.WhiteBalanceMode.ColorTemp);
        else
            sony.StepColorTemp(verso);
    }

    /// <summary>Bilanciamento del bianco automatico sulla Sony; il pulsante si accende col polling del bianco.</summary>
    private void BtnWbAuto_Click(object sender, RoutedEventArgs e)
    {
        _sonySdk?.SetWhiteBalance(SonySdkService.WhiteBalanceMode.Auto);
    }

    /// <summary>Mostra o nasconde il pad dell'inquadratura della camera motorizzata.</summary>
    private void BtnToggleInquadratura_Click(object sender, RoutedEventArgs e)
    {
        if (PnlInquadraturaPad == null) return;
        PnlInquadraturaPad.Visibility = PnlInquadraturaPad.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private void BtnInquadraChiudi_Click(object sender, RoutedEventArgs e)
    {
        if (PnlInquadraturaPad != null) PnlInquadraturaPad.Visibility = Visibility.Collapsed;
    }

    /// <summary>Rilegge le webcam collegate e ricompone la lista nelle impostazioni.</summary>
    private void BtnRefreshCamere_Click(object sender, RoutedEventArgs e) => RicaricaElencoCamere();
}
