using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Photobooth.Models;
using Photobooth.Services;

namespace Photobooth;

// Il QR della foto sul risultato (caricamento, link accorciato, registro dei QR gia' fatti) e i
// dati dei video dell'evento nelle statistiche.
public partial class MainWindow
{
    /// <summary>Un QR senza scadenza nel link resta buono per questo tempo dalla sua creazione.</summary>
    private static readonly TimeSpan ValiditaQrSenzaScadenza = TimeSpan.FromDays(7);
    /// <summary>Un link che scade entro questo margine si rifa': l'ospite deve fare in tempo ad aprirlo.</summary>
    private static readonly TimeSpan MargineScadenzaQr = TimeSpan.FromMinutes(30);
    /// <summary>Lo schema di colori della proiezione: il colore d'accento (#RRGGBB) dei QR; vuoto = nero.</summary>
    private string _schemaAttivo = "";
    /// <summary>I dati di posizione letti dai video dell'evento, per percorso.</summary>
    private readonly Dictionary<string, DatiVideoGps> _evGps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Conta le riletture dei video: i risultati di un giro superato si scartano.</summary>
    private int _evGiro;

    /// <summary>Un testo breve in italiano o in inglese, secondo la lingua della finestra.</summary>
    private static string T(string it, string en) => Strings.L(it, en);

    /// <summary>Il file che il QR condivide: il video dell'ultimo scatto se c'e', altrimenti la foto.</summary>
    private string PercorsoVideoCondiviso()
        => !string.IsNullOrEmpty(_ultimoVideoLocale) && File.Exists(_ultimoVideoLocale) ? _ultimoVideoLocale : _session.PathFinale ?? "";

    /// <summary>
    /// Vero se il QR registrato per il file e' ancora apribile: la scadenza firmata nel link, o in
    /// sua mancanza l'eta' del QR.
    /// </summary>
    private bool QrAncoraValido(string percorso)
    {
        if (!_qrDB.TryGetValue(percorso, out var url) || string.IsNullOrEmpty(url)) return false;
        if (LinkFirmato.Scadenza(url) is DateTime scadenza) return scadenza - MargineScadenzaQr > DateTime.UtcNow;
        return _qrDBTime.TryGetValue(percorso, out var creato) && DateTime.UtcNow - creato < ValiditaQrSenzaScadenza;
    }

    /// <summary>Il QR del link compare sulla foto con una breve dissolvenza.</summary>
    private void AvviaAnimazioneQR(string url)
    {
        try
        {
            QrContainer.Child = new Image { Source = GeneraQrBitmap(url), Width = 360, Height = 360 };
            QrContainer.Opacity = 0;
            QrContainer.Visibility = Visibility.Visible;
            QrContainer.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.4)));
        }
        catch (Exception ex)
        {
            AppLogger.Error("QR non mostrato", ex);
            QrContainer.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Carica il file condiviso e restituisce il link del QR, accorciato quando si puo'.</summary>
    private async Task<string> PreparaTestoQrAsync(string percorso)
    {
        string lungo = await CaricaFileAsync(percorso);
        return await QRLungo(lungo);
    }

    /// <summary>
    /// Il link finale del QR: quello della foto, con il video caricato (se c'e') e il segno dei
    /// contenuti fatti con l'AI.
    /// </summary>
    private static string CostruisciUrlQr(string testo, string urlVideo, bool marcatoAi)
    {
        var parametri = new List<string>();
        if (!string.IsNullOrEmpty(urlVideo)) parametri.Add("video=" + Uri.EscapeDataString(urlVideo));
        if (marcatoAi) parametri.Add("ai=1");
        if (parametri.Count == 0) return testo;
        return testo + (testo.Contains('?') ? "&" : "?") + string.Join("&", parametri);
    }

    /// <summary>I QR gia' fatti (file, link, quando) restano fra un avvio e l'altro.</summary>
    private void SalvaQrDB()
    {
        try
        {
            Dictionary<string, (string url, DateTime quando)> copia;
            lock (_qrDbLock)
                copia = _qrDB.ToDictionary(v => v.Key, v => (v.Value, _qrDBTime.TryGetValue(v.Key, out var t) ? t : DateTime.UtcNow));
            var righe = copia.Select(v => new Dictionary<string, string>
            {
                ["file"] = v.Key,
                ["url"] = v.Value.url,
                ["quando"] = v.Value.quando.ToString("o"),
            });
            AppPaths.ScriviAtomico(QrDatabaseFile, JsonSerializer.Serialize(righe));
        }
        catch (Exception ex) { AppLogger.Silent("registro QR: scrittura", ex); }
    }

    /// <summary>Rilegge il registro dei QR; i file che non ci sono piu' si lasciano fuori.</summary>
    private void CaricaQrDB()
    {
        try
        {
            if (!File.Exists(QrDatabaseFile)) return;
            var righe = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(File.ReadAllText(QrDatabaseFile));
            if (righe == null) return;
            lock (_qrDbLock)
            {
                foreach (var riga in righe)
                {
                    if (!riga.TryGetValue("file", out var file) || !riga.TryGetValue("url", out var url) || !File.Exists(file)) continue;
                    _qrDB[file] = url;
                    _qrDBTime[file] = riga.TryGetValue("quando", out var quando) && DateTime.TryParse(quando, null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t : DateTime.UtcNow;
                }
            }
        }
        catch (Exception ex) { AppLogger.Silent("registro QR: lettura", ex); }
    }

    /// <summary>A fine rilettura la lista delle statistiche appare con una breve dissolvenza.</summary>
    private void AvviaFiocchi()
        => OverlayStatistiche.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.6, 1, TimeSpan.FromSeconds(0.4)));
}
