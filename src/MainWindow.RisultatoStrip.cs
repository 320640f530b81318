using System.Windows;
using System.Windows.Controls;
using OpenCvSharp.WpfExtensions;
using Photobooth.Services;

namespace Photobooth;

// -----------------------------------------------------------------------------
// MainWindow.RisultatoStrip
// I comandi della strip: la posa candidata messa nella striscia e la posa rifatta.
// -----------------------------------------------------------------------------
public partial class MainWindow
{
    /// <summary>
    /// La posa candidata entra nella strip: si passa alla posa seguente o, all'ultima, la strip
    /// si compone (come il tasto di scatto con una candidata in attesa).
    /// </summary>
    private void BtnCompletaStrip_Click(object sender, RoutedEventArgs e) => _ = PosaEFoto();

    /// <summary>
    /// Rifai la foto: durante la strip l'ultima posa tenuta si toglie e si torna a scattarla;
    /// sulla strip composta (pose tenute per la riprova) si sceglie quale posa rifare.
    /// </summary>
    private void BtnRifaiFoto_Click(object sender, RoutedEventArgs e)
    {
        if (!_session.IsStripMode || _session.IsCapturing || _aiInCorso) return;
        if (_session.PoseMats.Count == 0 && _stripPoseRedo.Count > 0)
        {
            MostraSceltaPosaRedo();
            return;
        }
        if (_session.PoseMats.Count == 0) return;
        ResetSlot();
        _session.ResetPosa(_session.PoseMats.Count - 1);
        AppLogger.Info($"Strip: posa {_session.PosaCorrente + 1} da rifare");
        PreparaProssimaPosa();
    }

    /// <summary>Le pose della strip composta, una per tasto: il tocco sceglie quella da rifare.</summary>
    private void MostraSceltaPosaRedo()
    {
        _stripRedoSelezione = true;
        PnlPoseRedo.Children.Clear();
        for (int i = 0; i < _stripPoseRedo.Count; i++)
        {
            var tasto = new Button { Tag = i, Margin = new Thickness(8), Content = new Image { Source = _stripPoseRedo[i].ToBitmapSource(), Height = 200 } };
            tasto.Click += BtnPosaRedo_Click;
            PnlPoseRedo.Children.Add(tasto);
        }
        OverlayRedo.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// La posa scelta si rifa': le pose tenute tornano nella sessione e lo scatto sostituisce
    /// quella posa, poi la strip si ricompone.
    /// </summary>
    private void BtnPosaRedo_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: int posa }) return;
        _session.PoseMats.AddRange(_stripPoseRedo);
        _session.PoseTimestamps.AddRange(_stripTsRedo);
        _stripPoseRedo.Clear();
        _stripTsRedo.Clear();
        _stripRedoSelezione = false;
        _stripRedoAttivo = true;
        _stripRedoPosa = posa;
        _session.PosaCorrente = posa;
        OverlayRedo.Visibility = Visibility.Collapsed;
        BtnRedoLarge.Visibility = Visibility.Collapsed;
        AppLogger.Info($"Strip: posa {posa + 1} da rifare");
        AvviaAnteprima();
        IniziaScatto(PageScatto);
    }

    /// <summary>Nessuna posa da rifare: la strip composta resta com'e'.</summary>
    private void BtnAnnullaRedo_Click(object sender, RoutedEventArgs e)
    {
        _stripRedoSelezione = false;
        OverlayRedo.Visibility = Visibility.Collapsed;
    }
}
