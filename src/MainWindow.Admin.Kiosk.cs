using System.Windows;
using System.Windows.Controls;
using Photobooth.Services;

namespace Photobooth;

// La modalita' kiosk: la finestra a tutto schermo, senza bordi e sopra le altre.
public partial class MainWindow
{
    /// <summary>L'aspetto della finestra prima del kiosk, per rimetterlo com'era.</summary>
    private (WindowStyle Stile, ResizeMode Ridimensiona, WindowState Stato, bool Sopra)? _primaDelKiosk;

    /// <summary>
    /// Porta la finestra a tutto schermo sopra la barra delle applicazioni. Ripetuta, non
    /// sovrascrive l'aspetto salvato la prima volta.
    /// </summary>
    private void ApplyKiosk()
    {
        _primaDelKiosk ??= (WindowStyle, ResizeMode, WindowState, Topmost);
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        // Da massimizzata, senza passare per Normal la finestra non ricopre la barra delle applicazioni.
        WindowState = WindowState.Normal;
        WindowState = WindowState.Maximized;
        AppLogger.Info("Kiosk applicato alla finestra");
    }

    /// <summary>Rimette la finestra com'era prima del kiosk; senza kiosk applicato non fa nulla.</summary>
    private void Restore()
    {
        if (_primaDelKiosk is not { } prima) return;
        _primaDelKiosk = null;
        Topmost = prima.Sopra;
        WindowStyle = prima.Stile;
        ResizeMode = prima.Ridimensiona;
        WindowState = prima.Stato;
        AppLogger.Info("Kiosk tolto dalla finestra");
    }

    /// <summary>
    /// La finestra in kiosk o com'era, secondo <paramref name="attiva"/>, e la pillola del setup che
    /// lo mostra. All'avvio il Loaded ripassa comunque dal controllo della licenza e della guida.
    /// </summary>
    private void ApplicaModalitaKiosk(bool attiva)
    {
        if (attiva) ApplyKiosk();
        else Restore();
        AggiornaStilePillolaKiosk(attiva);
    }

    /// <summary>
    /// Per la durata del blocco using la finestra kiosk non sta piu' sopra le altre, cosi' un
    /// programma o una finestra di Windows aperti nel frattempo vengono davanti.
    /// </summary>
    private IDisposable SuspendKioskForModal()
    {
        bool sopra = Topmost;
        Topmost = false;
        return new SospensioneKiosk(() => Topmost = sopra);
    }

    /// <summary>L'inattivita' prima della schermata di attesa, scelta nel setup (Tag in minuti, 0 = mai).</summary>
    private void CmbStandby_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || CmbStandby.SelectedItem is not ComboBoxItem { Tag: string tag } || !int.TryParse(tag, out int minuti)) return;
        _idleTimeoutSeconds = minuti * 60;
        ResetIdleTimer();
        AppLogger.Info($"Standby dopo {minuti} min di inattivita' (0 = mai)");
    }

    /// <summary>Il setup mostra la durata dello standby in uso.</summary>
    private void MostraDurataStandby()
    {
        string minuti = (_idleTimeoutSeconds / 60).ToString();
        foreach (ComboBoxItem voce in CmbStandby.Items)
            if (voce.Tag as string == minuti) { voce.IsSelected = true; break; }
    }

    private sealed class SospensioneKiosk(Action ripristina) : IDisposable
    {
        private Action? _ripristina = ripristina;

        public void Dispose()
        {
            _ripristina?.Invoke();
            _ripristina = null;
        }
    }
}
