using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Photobooth
{
    // ---------------- proiezione sulla TV: stato, giro del timer, casella ----------------
    public partial class MainWindow
    {
        /// <summary>Anteprima dello schermo TV nella pagina della proiezione: 16:9, alta 300.</summary>
        private const double ProTvH = 300;
        private const double ProTvW = ProTvH * 16 / 9;

        /// <summary>L'interruttore della proiezione ("1" = accesa), che resta acceso fra un avvio e l'altro.</summary>
        private static readonly string ProiezioneAttivaFile;
        /// <summary>Il valore delle preferenze della proiezione mai salvate.</summary>
        private static readonly Dictionary<string, string> ProPredefiniti;

        private bool? _proAttivaCache;
        private DispatcherTimer? _proTimer;
        /// <summary>Rinvio dell'invio delle preferenze alla TV (vedi PianificaInvioTv).</summary>
        private DispatcherTimer? _proTvInvio;
        private bool _proTvCaricando;
        /// <summary>Punto del logo afferrato nell'anteprima TV; null = nessun trascinamento.</summary>
        private Point? _proTvPresa;
        /// <summary>Il link di cui ImgProiezioneQr mostra il QR.</summary>
        private string _proQrMostrato = "";

        private async void ProiezioneTimer_Tick(object? sender, EventArgs e)
        {
            // Ogni giro apre la casella se serve e manda le foto nuove; poi il cartellino mostra
            // lo stato raggiunto.
            await ElaboraCodaProAsync();
            AggiornaCartellinoProiezione();
        }

        /// <summary>Pulsanti delle opzioni della TV: il Tag del pannello e' la preferenza, quello del pulsante il valore.</summary>
        private void OpzionePro_Click(object s, RoutedEventArgs e)
        {
            if (s is not Button { Parent: Panel { Tag: string chiave }, Tag: string valore }) return;
            SalvaImpostazione(chiave, valore);
            Sync_Opzioni();
            AggiornaAnteprimaTv();
            PianificaInvioTv();
        }

        /// <summary>Termina chiude la casella e spegne la proiezione.</summary>
        private async void BtnProiezioneTermina_Click(object s, RoutedEventArgs e)
        {
            await _TerminaProiezioneAsync();
            AggiornaCartellinoProiezione();
        }

        private async Task AggiornaQrCartellinoAsync()
        {
            // Senza casella il QR lo svuota AggiornaCartellinoProiezione; con una casella si
            // rigenera solo quando il link cambia.
            if (_proUrl == "")
            {
                _proQrMostrato = "";
                return;
            }
            if (_proUrl == _proQrMostrato) return;
            _proQrMostrato = _proUrl;
            await CaricaProiezioneQr(_proUrl);
        }

        private void ApriSchedeConsentite()
        {
            // La finestra in primo piano coprirebbe il browser con la casella.
            Topmost = false;
        }

        private string ValoreQrProiezione()
        {
            // "0" = nessun QR sulla TV; altrimenti grandezza e angolo, per esempio "M,BD". La
            // grandezza e' la chiave che l'anteprima legge (AG_proRicarica: P, M, G o "0"), e nel
            // modo "Cat" vale "0" come nelle opzioni.
            string dimensione = LeggiImpostazione("AG_proModo") == "Cat" ? "0" : LeggiImpostazione("AG_proRicarica");
            return dimensione == "" || dimensione == "0" ? "0" : dimensione + "," + LeggiImpostazione("AG_proQrPos");
        }

        private string? UltimaFotoScattata()
            => !string.IsNullOrEmpty(_session.PathFinale) && File.Exists(_session.PathFinale) ? _session.PathFinale : null;

        /// <summary>Il codice foto e' lo scatto del file stesso: la chiave di data e ora nel suo nome.</summary>
        private static bool CodiceAppartieneAFile(string file, string codice)
        {
            string chiave = Chiave(file);
            return chiave != "" && chiave.TrimStart('0') == codice.TrimStart('0');
        }

        private Dictionary<string, object?> CorpoAvvioProiezione(string cartella, string codiceSalvato, string logoUrl)
        {
            // L'avvio porta le preferenze della TV e l'ultima foto della cartella; il codice
            // salvato chiede al servizio di riprendere la stessa casella.
            string ultima = Directory.Exists(cartella)
                ? FotoProiezione(cartella, false).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault() ?? ""
                : "";
            return ParametriProiezione(ultima, codiceSalvato, logoUrl).ToDictionary(p => p.Key, p => (object?)p.Value);
        }

        /// <summary>Carica dei byte sullo storage; il tipo MIME da' l'estensione (image/jpeg → jpg).</summary>
        private Task<(string, string)> CaricaFileAsync(byte[] contenuto, string mime, bool firmato, bool segnalaReteLenta)
        {
            string tipo = mime[(mime.IndexOf('/') + 1)..].ToLowerInvariant();
            return CaricaSuStorageAsync(tipo == "jpeg" ? "jpg" : tipo, firmato, segnalaReteLenta, contenuto);
        }

        /// <summary>
        /// Rilascia sul servizio la casella del codice lasciato da una cartella precedente, come la
        /// chiusura (pro-close), dopo che la cartella nuova ha avuto il suo codice.
        /// </summary>
        private async Task RilasciaCodiceProAsync(string codice)
        {
            var risposta = await ProxyLicenzaAsync("pro-close", new Dictionary<string, object?>
            {
                ["license_key"] = _chiaveLicenza, ["code"] = codice
            }, 15);
            if (risposta == null) Services.AppLogger.Warn("DALREVEL casella " + codice + " non rilasciata");
            else Services.AppLogger.Info("DALREVEL casella " + codice + " rilasciata");
        }
    }
}
