using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Photobooth;

public partial class MainWindow
{
    // ===== Nomi brevi usati da altre parti della finestra =====

    /// <summary>«Senza logo» nel logo del certificato.</summary>
    private void CertSenzaLogo_Click(object sender, RoutedEventArgs e) => CertImpostaLogo(false);

    // ===== Statistiche degli eventi =====

    /// <summary>Legge in background lo spazio e gli orari delle cartelle degli eventi e
    /// aggiorna totale e dettaglio, se le statistiche sono ancora aperte.</summary>
    private async void AvviaAggiornamentoStatistiche()
    {
        try
        {
            var cartelle = _evVoci.Where(v => v.Cartella != null).Select(v => (v.Nome, Cartella: v.Cartella!)).ToList();
            var letti = await Task.Run(() => cartelle.Select(c => (c.Nome, Info: LeggiDisco(c.Cartella))).ToList());
            if (OverlayStatistiche.Visibility != Visibility.Visible) return;
            foreach (var (nome, info) in letti) _evDisco[nome] = info;
            RefreshEvTotale();
            RefreshEvDetail();
        }
        catch (Exception ex) { Services.AppLogger.Silent("statistiche degli eventi", ex); }
    }
}
