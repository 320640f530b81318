using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Photobooth.Services;

namespace Photobooth;

// I passi dell'avvio che si appoggiano ad altre parti della finestra: licenza, lingua, kiosk,
// blocco dello standby, telecomando e proiezione.
public partial class MainWindow
{
    /// <summary>Quante volte il blocco della licenza e' stato ricontrollato (i primi giri sono piu' fitti).</summary>
    private int _ricontrolliBlocco;
    private DispatcherTimer? _timerRicontrolloBlocco;
    /// <summary>Quando il telecomando ha preso l'ultima anteprima (Environment.TickCount64).</summary>
    private long _teleAnteprimaTick;
    /// <summary>La generazione della lista dei preferiti: una lista rifatta scarta i clic della vecchia.</summary>
    private int _gestPrefGen;

    /// <summary>La chiave della licenza letta dal file cifrato; null se manca o non si decifra.</summary>
    private static string? LeggiCifrato(string percorso) => LeggiFileDpapi(percorso);

    /// <summary>La scritta della licenza (scadenza o prova) in alto.</summary>
    private void AggiornaEtichettaLicenza() => AggiornaBadgeScadenza();

    /// <summary>I testi della prova (crediti e scadenza) nella lingua appena scelta.</summary>
    private void RinnovaTraduzioniPopupTrial() => AggiornaDisplayTrial();

    /// <summary>
    /// Avvia la modalita' scelta e la ricorda come festa in corso; come il tocco dell'ospite, lascia
    /// la schermata di attesa (anche quella mostrata all'avvio, quando si riprende la festa).
    /// </summary>
    private Task AvviaModalitaAsync(SessionState.Modalita modalita)
    {
        SegnaFestaAvviata(modalita);
        AvviaSessione(modalita);
        return Task.CompletedTask;
    }

    /// <summary>Il normale della finestra quando il kiosk non si applica: a schermo intero, con la barra.</summary>
    private void ApplicaFinestraNormale()
    {
        Restore();
        WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// Rilegge il blocco dello standby scritto prima della chiusura: l'ora di riapertura (prima
    /// riga, vuota = blocco senza scadenza) e la nota per gli ospiti.
    /// </summary>
    private void LeggiBloccoStandby()
    {
        try
        {
            string[] righe = File.ReadAllLines(StandbyBloccatoFile);
            _bloccoRiapre = righe.Length > 0 && DateTime.TryParse(righe[0].Trim(), null, DateTimeStyles.RoundtripKind, out var riapre)
                ? riapre : null;
            _bloccoNota = righe.Length > 1 ? string.Join(Environment.NewLine, righe.Skip(1)).Trim() : "";
            // Un'ora di riapertura gia' passata non blocca piu'.
            if (_bloccoRiapre is DateTime ora && ora <= DateTime.Now) _bloccoRiapre = null;
        }
        catch (Exception ex) { AppLogger.Silent("blocco standby: lettura", ex); }
    }

    /// <summary>Dopo l'avvio parte il ricontrollo periodico della licenza bloccata.</summary>
    private void AvviaRicontrolloBlocco()
    {
        _ricontrolliBlocco = 0;
        _timerRicontrolloBlocco?.Stop();
        _timerRicontrolloBlocco = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        _timerRicontrolloBlocco.Tick += TimerRicontrolloBlocco_Tick;
        _timerRicontrolloBlocco.Start();
    }

    /// <summary>La tastiera virtuale sui campi di testo e il telecomando dei telefoni.</summary>
    private void CollegaTastieraETelecomando()
    {
        CollegaTastiera();
        CollegaTelecomando();
    }

    /// <summary>Windows si spegne o l'utente esce: lo stato si salva subito, la chiusura non si ferma.</summary>
    private void App_SessionEnding(object? sender, SessionEndingCancelEventArgs e)
    {
        AppLogger.Info("Fine della sessione di Windows: " + e.ReasonSessionEnding);
        try { SalvaStatoCorrente(); }
        catch (Exception ex) { AppLogger.Silent("fine sessione Windows", ex); }
    }

    /// <summary>
    /// L'anteprima per il telefono: quello che mostra lo schermo dello scatto, in JPEG largo al
    /// massimo 480 px; vuota se non c'e' ancora un'immagine.
    /// </summary>
    private byte[] CatturaAnteprimaTelefono()
    {
        _teleAnteprimaTick = Environment.TickCount64;
        if (SchermoVideo.Source is not BitmapSource fonte || fonte.PixelWidth == 0) return Array.Empty<byte>();
        double scala = Math.Min(1.0, 480.0 / fonte.PixelWidth);
        BitmapSource piccola = scala < 1 ? new TransformedBitmap(fonte, new ScaleTransform(scala, scala)) : fonte;
        var codifica = new JpegBitmapEncoder { QualityLevel = 70 };
        codifica.Frames.Add(BitmapFrame.Create(piccola));
        using var memoria = new MemoryStream();
        codifica.Save(memoria);
        return memoria.ToArray();
    }

    /// <summary>I crediti sono arrivati: l'avviso dei crediti finiti sparisce e i contatori si aggiornano.</summary>
    private void OnCreditsAvailable()
    {
        OverlayCreditiEsauriti.Visibility = Visibility.Collapsed;
        AggiornaCreditiUi();
    }

    /// <summary>Le preferenze della proiezione vanno alla TV collegata alla casella.</summary>
    private async Task SendProTvAsync()
    {
        if (_proCode == "") return;
        var corpo = ParametriProiezione(UltimaFotoScattata() ?? "", _proCode, _adLogoUrl)
            .ToDictionary(p => p.Key, p => (object?)p.Value);
        corpo["code"] = _proCode;
        if (await ProxyLicenzaAsync("pro-settings", corpo, 10) == null)
            AppLogger.Warn("Proiezione: preferenze non arrivate alla TV");
    }

    /// <summary>Un posto dei preferiti in modifica scelto dalla lista.</summary>
    private void SelezionaSlotGestione(int indice)
    {
        _gestSelSlot = indice;
        AggiornaStatoGestioneUI();
    }

    /// <summary>Sceglie il video d'anteprima al posto <paramref name="indice"/> ed evidenzia il suo tasto.</summary>
    private void SelezionaVideoAnteprima(int indice)
    {
        if (indice < 0 || indice >= _antVideoSlot.Count) return;
        _antVideoIdx = indice;
        for (int n = 0; n < _antVideoTasti.Count; n++)
            _antVideoTasti[n].BorderBrush = n == indice ? Brushes.White : Brushes.Transparent;
    }
}
