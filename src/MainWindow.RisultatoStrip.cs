using System.Windows;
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
    /// Rifai la foto: l'ultima posa della strip si toglie e si torna a scattarla. Dopo la strip
    /// composta le pose tenute per la riprova tornano nella sessione, cosi' la strip si
    /// ricompone con le altre.
    /// </summary>
    private void BtnRifaiFoto_Click(object sender, RoutedEventArgs e)
    {
        if (!_session.IsStripMode || _session.IsCapturing || _aiInCorso) return;
        _autoContinueTimer.Stop();
        _postSecondTimer.Stop();
        if (_session.PoseMats.Count == 0 && _stripPoseRedo.Count > 0)
        {
            _session.PoseMats.AddRange(_stripPoseRedo);
            _session.PoseTimestamps.AddRange(_stripTsRedo);
            _stripPoseRedo.Clear();
            _stripTsRedo.Clear();
        }
        if (_session.PoseMats.Count == 0) return;
        ResetSlot();
        _session.ResetPosa(_session.PoseMats.Count - 1);
        AppLogger.Info($"Strip: posa {_session.PosaCorrente + 1} da rifare");
        PreparaProssimaPosa();
    }
}
