using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Photobooth.Services;

namespace Photobooth
{
    // Licenza: esito del controllo online, blocco, recupero e sessione.
    public partial class MainWindow
    {
        /// <summary>Il server dice che la licenza e' attiva: toglie il blocco, se c'era.</summary>
        private void ClearLicenzaBloccata(Dictionary<string, JsonElement> datiServer)
        {
            // La risposta resta a disposizione delle notifiche mostrate subito dopo.
            _ultimaRispostaLicenza = datiServer;
            if (!_licenzaBloccata) return;
            _licenzaBloccata = false;
            AppLogger.Info("Licenza di nuovo attiva: blocco tolto.");
            Dispatcher.Invoke(() => OverlayScaduta.Visibility = Visibility.Collapsed);
        }

        /// <summary>Mette in atto il blocco della licenza: la schermata di licenza scaduta resta sopra l'app.</summary>
        private void CtrlLicenzaBlocc()
        {
            _licenzaBloccata = true;
            AppLogger.Warn("Licenza bloccata dal server: app bloccata.");
            Dispatcher.Invoke(() => OverlayScaduta.Visibility = Visibility.Visible);
        }

        /// <summary>Il blocco della licenza e' gia' in atto (il popup e' gia' stato mostrato).</summary>
        private bool ResetProtezionePresente() => _licenzaBloccata;

        private string TestoLicenzaPromoTerminata => Traduci("licenza_promo_terminata");

        /// <summary>Avvisa che la licenza e' bloccata, con i giorni al recupero e alla rimozione se noti.</summary>
        private void MostraPopupLicenzaBloccata(string stato, string messaggio, int? giorniRecupero = null, int? giorniRimozione = null)
        {
            var testo = new StringBuilder(string.IsNullOrEmpty(messaggio)
                ? string.Format(Traduci("licenza_bloccata_stato"), stato)
                : messaggio);
            if (giorniRecupero is int recupero)
                testo.Append('\n').Append(string.Format(Traduci("licenza_giorni_recupero"), recupero));
            if (giorniRimozione is int rimozione)
                testo.Append('\n').Append(string.Format(Traduci("licenza_giorni_rimozione"), rimozione));
            AppLogger.Warn($"Licenza bloccata ({stato})");
            MessageBox.Show(this, testo.ToString(), Traduci("licenza_titolo"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// La licenza risulta su un'altra installazione: chiede se spostarla qui e, se si', la
        /// riattiva su questo PC. True solo se il server accetta.
        /// </summary>
        private async Task<bool> MostraPopupRecuperoLicenzaAsync(string nomeAltra)
        {
            bool conferma = await Dispatcher.InvokeAsync(() => ChiediConfermaAsync(
                Traduci("licenza_recupero_titolo"),
                string.Format(Traduci("licenza_recupero_testo"), nomeAltra),
                Traduci("licenza_recupero_si"),
                Traduci("licenza_recupero_no"))).Task.Unwrap();
            if (!conferma) return false;
            return await RiattivaLicenzaConLasciapassareAsync();
        }

        /// <summary>
        /// Riassocia la licenza a questo PC con il lasciapassare (il token di sessione salvato).
        /// Aggiorna i flag del server; true solo se il server conferma.
        /// </summary>
        private async Task<bool> RiattivaLicenzaConLasciapassareAsync()
        {
            string chiave = _chiaveLicenza ?? "";
            string lasciapassare = LeggiTokenSessione() ?? "";
            _lasciapassareRichiesto = chiave.Length > 0 && lasciapassare.Length > 0;
            if (!_lasciapassareRichiesto) return false;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, API_URL + "/riattiva")
                {
                    Content = new StringContent(JsonSerializer.Serialize(new
                    {
                        licenza = chiave,
                        machine_id = CalcolaMachineID(),
                        lasciapassare
                    }), Encoding.UTF8, "application/json")
                };
                ApplicaAuthLicenza(req);
                using var client = LicenseHttpClient();
                using var risposta = await client.SendAsync(req);
                using var stream = await risposta.Content.ReadAsStreamAsync();
                if (!LicenseBodyLimits.TryReadAllBounded(stream, LicenseBodyLimits.LargeBodyMaxBytes, out var corpo, out var errore)
                    || errore != null)
                    return false;
                var info = JsonSerializer.Deserialize<JsonElement>(corpo);
                _lasciapassareAppDisabilitato = info.TryGetProperty("lasciapassare_app_disabilitato", out var dis)
                    && dis.ValueKind == JsonValueKind.True;
                bool ok = risposta.IsSuccessStatusCode && info.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
                if (ok && info.TryGetProperty("token", out var nuovo) && nuovo.ValueKind == JsonValueKind.String)
                    SalvaTokenSessione(nuovo.GetString());
                AppLogger.Info("Lasciapassare: " + (ok ? "licenza riassociata" : "rifiutato"));
                return ok;
            }
            catch (Exception ex)
            {
                AppLogger.Info("Lasciapassare non riuscito: " + ex.Message);
                return false;
            }
        }

        /// <summary>Chiede al server un nuovo token di sessione per la chiave. (ok, errore).</summary>
        private async Task<(bool, string)> RinnovaTokenAsync(string chiave)
        {
            if (string.IsNullOrEmpty(chiave)) return (false, "chiave mancante");
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, API_URL + "/sessione/rinnova")
                {
                    Content = new StringContent(JsonSerializer.Serialize(new
                    {
                        chiave,
                        hwid = CalcolaMachineID()
                    }), Encoding.UTF8, "application/json")
                };
                using var client = LicenseHttpClient();
                using var risposta = await client.SendAsync(req);
                using var stream = await risposta.Content.ReadAsStreamAsync();
                if (!LicenseBodyLimits.TryReadAllBounded(stream, LicenseBodyLimits.LargeBodyMaxBytes, out var corpo, out var errore)
                    || errore != null)
                    return (false, errore ?? "risposta non leggibile");
                var info = JsonSerializer.Deserialize<JsonElement>(corpo);
                if (risposta.IsSuccessStatusCode && info.TryGetProperty("token", out var token)
                    && token.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(token.GetString()))
                {
                    SalvaTokenSessione(token.GetString());
                    return (true, "");
                }
                return (false, info.TryGetProperty("errore", out var err) ? err.ToString() : $"HTTP {(int)risposta.StatusCode}");
            }
            catch (Exception ex)
            {
                AppLogger.Info("Rinnovo token non riuscito: " + ex.Message);
                return (false, "rete");
            }
        }

        private void ImpostaStatoLicenza(int stato)
        {
            _statoLicenza = stato;
            AppLogger.Info("Stato licenza: " + stato);
        }

        /// <summary>La sessione e' passata su questo PC: stato normale e heartbeat di nuovo attivo.</summary>
        private void OnSessioneTrasferita()
        {
            ImpostaStatoLicenza(0);
            AvviaHeartbeat();
        }

        private void MostraStatoLicenza(string scadenza)
        {
            AppLogger.Info("Licenza attiva su questo PC" + (string.IsNullOrEmpty(scadenza) ? "" : " fino a " + scadenza));
            AggiornaBadgeScadenza();
        }

        /// <summary>
        /// Dopo il conteggio dal server: senza crediti per l'effetto piu' economico propone la ricarica,
        /// altrimenti avvisa se sono pochi. Trial, totale ignoto o illimitato non vengono toccati.
        /// </summary>
        private void VerificaAnticipoCrediti(Dictionary<string, JsonElement> datiServer)
        {
            if (_isTrial || _creditiTotali < 0 || _creditiTotali == int.MaxValue) return;
            int minimo = Math.Max(1, Math.Min(CreditiCostoSfondo, CreditiCostoEffettoAi));
            if (_creditiTotali < minimo)
            {
                if (!_aiDisabilitatoSessione)
                    Dispatcher.Invoke(() => OverlayCreditiEsauriti.Visibility = Visibility.Visible);
                return;
            }
            ControllaCreditiBassi();
        }

        /// <summary>Con la licenza confermata il consenso GDPR e' registrato sul server: qui resta solo la traccia.</summary>
        private void GestisciGdprDaRemoto(string scadenza)
        {
            AppLogger.Info("GDPR: consenso gestito dal server" + (string.IsNullOrEmpty(scadenza) ? "" : " (licenza fino a " + scadenza + ")"));
        }

        /// <summary>Dalla risposta del server: pacchetti posseduti e cache firmata rinnovata.</summary>
        private void RinnovaCachePrima(Dictionary<string, JsonElement> datiServer)
        {
            try
            {
                CaricaFlagsEffetti(datiServer);
            }
            catch (Exception ex)
            {
                // Un flag non booleano lascia la cache precedente.
                AppLogger.Silent("Pacchetti dalla risposta licenza", ex);
                return;
            }
            SalvaCacheLocale(_licenzaScadenza);
        }

        /// <summary>Se il server ha un messaggio per il cliente, compare l'avviso dell'assistenza.</summary>
        private void MostraNotificheServer()
        {
            if (_ultimaRispostaLicenza == null
                || !_ultimaRispostaLicenza.TryGetValue("notifica", out var notifica)
                || notifica.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(notifica.GetString()))
                return;
            AppLogger.Info("Notifica dal server: " + notifica.GetString());
            if (ToastSupporto != null) ToastSupporto.Visibility = Visibility.Visible;
        }

        /// <summary>Pannello di controllo aggiornato con scadenza e crediti appena letti.</summary>
        private void CtrlPanel()
        {
            Dispatcher.Invoke(() =>
            {
                AggiornaBadgeScadenza();
                AggiornaCreditiUi();
            });
        }

        /// <summary>Controllo della scadenza del trial e, una volta al giorno, nuovo controllo della licenza.</summary>
        private void ControlloGiornaliero()
        {
            ControllaScadenzaTrial();
            Dispatcher.Invoke(() =>
            {
                if (_timerControlloGiornaliero != null) return;
                _timerControlloGiornaliero = new DispatcherTimer { Interval = TimeSpan.FromHours(24) };
                _timerControlloGiornaliero.Tick += (_, _) => AvviaAggiornamentoLicenza();
                _timerControlloGiornaliero.Start();
            });
        }

        /// <summary>Fine del trial: l'interfaccia torna quella della licenza piena.</summary>
        private void RimuoviWatermarkTrial()
        {
            AggiornaBadgeScadenza();
            AggiornaCreditiUi();
        }

        /// <summary>Nuovo tentativo di collegamento dalla schermata della licenza.</summary>
        private async void RiprovaCollegamento_Click(object sender, RoutedEventArgs e)
        {
            await RicontrollaLicenzaAsync();
        }
    }
}
