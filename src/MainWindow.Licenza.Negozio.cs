using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Photobooth.Services;

namespace Photobooth
{
    // Licenza: crediti, negozio, pagamento e portale cliente.
    public partial class MainWindow
    {
        /// <summary>Prezzi AI cambiati: costi sui tasti e conteggio dei crediti di nuovo a video.</summary>
        private void AggiornaUiPrezziIa()
        {
            AggiornaPrompterAiKaraoke();
            AggiornaCreditiUi();
        }

        /// <summary>
        /// Alla chiusura del negozio la finestra fa un'ultima verifica del saldo (fino a 10 s) che puo'
        /// confermare l'acquisto: la si aspetta prima di passare alla verifica in background.
        /// </summary>
        private async Task AttendiFinePagamentoAsync()
        {
            for (int i = 0; i < 24 && !_acquistoConfermatoCorrente; i++)
                await Task.Delay(500);
        }

        private void MostraVerificaPagamentoNonConclusa()
        {
            MostraOverlayErrore(Traduci("verifica_pagamento_non_conclusa"));
        }

        /// <summary>Un pacchetto dell'elenco del server che questa macchina non ha ancora.</summary>
        private bool PackNonAcquistato(JsonElement handle)
            => handle.ValueKind == JsonValueKind.String
               && PaccodiDaHandle(handle.GetString()!) is int codice
               && !_packPosseduti.Contains(codice);

        /// <summary>Rilegge la licenza dal server e ne applica i pacchetti posseduti.</summary>
        private async Task CaricaPacchettiDaServerAsync()
        {
            var dati = await OttieniLicenzaFresteAsync();
            if (dati == null) return;
            RinnovaCachePrima(dati);
        }

        // ── chiave pendente: quella offerta al negozio finche' non c'e' una licenza ──
        private static string LeggiLicenzaPendente()
        {
            try
            {
                return File.Exists(PendingKeyFile) ? File.ReadAllText(PendingKeyFile).Trim() : "";
            }
            catch (Exception ex)
            {
                AppLogger.Silent("Chiave pendente non leggibile", ex);
                return "";
            }
        }

        private static void CancellaLicenzaPendente()
        {
            try { if (File.Exists(PendingKeyFile)) File.Delete(PendingKeyFile); }
            catch (Exception ex) { AppLogger.Silent("Chiave pendente non cancellata", ex); }
        }

        /// <summary>Nuova licenza attiva: via la schermata di attivazione, scadenza e crediti a video.</summary>
        private void AggiornaUiLicenza()
        {
            OverlayAttivazione.Visibility = Visibility.Collapsed;
            AggiornaBadgeScadenza();
            AggiornaCreditiUi();
        }

        // ── avviso di acquisto: a fine dissolvenza sparisce ──
        private void ToastAcquisto_FadeCompletato(object? sender, EventArgs e) => NascondiToastAcquisto();

        private void ToastAcquistoInAttesa_FadeCompletato(object? sender, EventArgs e)
        {
            // Se nel frattempo e' arrivato l'avviso di acquisto completato, quello resta.
            if (TxtToastAcquisto?.Text == Traduci("toast_acquisto_in_attesa"))
                NascondiToastAcquisto();
        }

        private void NascondiToastAcquisto()
        {
            if (ToastAcquisto == null) return;
            ToastAcquisto.BeginAnimation(UIElement.OpacityProperty, null);
            ToastAcquisto.Visibility = Visibility.Collapsed;
            ToastAcquisto.Opacity = 1;
        }

        /// <summary>
        /// Prende i dati pubblicitari dalla schermata e aggiorna la vetrina online (il profilo sul
        /// server); con <paramref name="chiudi"/> chiude la schermata, con un avviso lo mostra.
        /// </summary>
        private void AggiornaVetrina(bool chiudi, string? avviso)
        {
            LeggiDatiPubDaUi();
            _ = InviaProfiloAsync();
            if (!string.IsNullOrEmpty(avviso)) MostraOverlayErrore(avviso);
            if (chiudi) PageDatiPubblicitari.Visibility = Visibility.Collapsed;
        }

        // ── portale cliente ──
        /// <summary>Indirizzo del portale cliente, sul server licenze.</summary>
        private static string ComUrlPortale() => API_URL + "/portale";

        private static async Task<SbloccaCreditoResult> SbloccaCreditoViaEmail(string portale, string email, string machineIdTarget, string machineName)
        {
            using var http = LicenseHttpClient();
            return await SbloccoCreditoPortale.SbloccaAsync(http, portale, email, machineIdTarget, machineName);
        }

        /// <summary>Invia al portale un passo dell'attivazione; gli errori restano nel log.</summary>
        private static async Task InviaPassoAlPortale(string passo, string dettaglio, string chiave, string trial)
        {
            try
            {
                string json = JsonSerializer.Serialize(new
                {
                    passo,
                    dettaglio,
                    chiave,
                    trial,
                    machine_id = CalcolaMachineID()
                });
                using var http = LicenseHttpClient();
                using var contenuto = new StringContent(json, Encoding.UTF8, "application/json");
                using var _ = await http.PostAsync(ComUrlPortale() + "/passo", contenuto);
            }
            catch (Exception ex) { AppLogger.Silent("Passo al portale non inviato: " + passo, ex); }
        }

        /// <summary>Invia al portale l'inventario hardware di questa macchina.</summary>
        private async Task ResportaDeviceProfile()
        {
            try
            {
                var hardware = await CrashReporter.RaccogliDiagnosticaAsync();
                string json = JsonSerializer.Serialize(new
                {
                    chiave = _chiaveLicenza ?? "",
                    machine_id = CalcolaMachineID(),
                    hardware
                });
                using var http = LicenseHttpClient();
                using var contenuto = new StringContent(json, Encoding.UTF8, "application/json");
                using var risposta = await http.PostAsync(ComUrlPortale() + "/profilo_dispositivo", contenuto);
                AppLogger.Info("Profilo hardware inviato: HTTP " + (int)risposta.StatusCode);
            }
            catch (Exception ex) { AppLogger.Silent("Profilo hardware non inviato", ex); }
        }

        /// <summary>La carta (il codice) risulta gia' usata.</summary>
        private void MostraUiCartaUsataCore()
        {
            MostraOverlayErrore(Traduci("carta_gia_usata"));
        }
    }
}
