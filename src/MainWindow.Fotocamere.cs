using Photobooth.Services;

namespace Photobooth;

// L'elenco delle fotocamere nell'impostazione: l'esito del controllo d'accesso fatto quando
// l'elenco risulta vuoto.
public partial class MainWindow
{
    private sealed partial class EsitoAccessoCamera
    {
        /// <summary>Sul thread della UI: l'elenco vuoto dice se la fotocamera manca o se e'
        /// Windows (privacy) a negarne l'accesso.</summary>
        internal void MostraEsitoAccesso()
        {
            if (!denied)
            {
                Loader.ShowNoCameras();
                return;
            }
            MainWindow owner = Loader.Owner;
            AppLogger.Warn("SetupCameraAccessDenied");
            owner._cameraDisponibile = false;
            owner.CmbFotocamere.Items.Clear();
            owner.CmbFotocamere.Items.Add(owner.Traduci("SetupCameraAccessDenied"));
            owner.CmbFotocamere.SelectedIndex = 0;
            owner.AggiornaBarraPronto();
        }
    }
}
