using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Photobooth.Services;

namespace Photobooth
{
    // Licenza: prova (trial) con il suo file firmato, scadenza e crediti AI.
    public partial class MainWindow
    {
        /// <summary>Crediti AI del trial dal file firmato; 0 se il file manca o non e' valido.</summary>
        private static int LeggiTrialAiResiduo()
            => LeggiTrialFirmato(out int? crediti, out _) && crediti.HasValue ? crediti.Value : 0;

        /// <summary>
        /// Scala il costo dai crediti del trial, senza server: false se non bastano. Il residuo
        /// viene riscritto nel file firmato.
        /// </summary>
        private Task<bool> ConsumaCreditoTrialAsync(int costo)
        {
            if (costo > 0 && _trialAiRemaining < costo)
            {
                AppLogger.Info($"Trial: crediti AI insufficienti ({_trialAiRemaining} < {costo})");
                Dispatcher.Invoke(AggiornaDisplayTrial);
                return Task.FromResult(false);
            }
            _trialAiRemaining -= Math.Max(0, costo);
            try
            {
                ScriviTrialFirmato(LeggiChiaveLicenza() ?? string.Empty, _trialExpires, _trialAiRemaining);
            }
            catch (Exception ex) { AppLogger.Warn("Trial: residuo non salvato: " + ex.Message); }
            Dispatcher.Invoke(AggiornaDisplayTrial);
            return Task.FromResult(true);
        }

        /// <summary>Il token del trial e' "dati.firma": la firma HMAC dei dati, legata a questa macchina.</summary>
        private static bool VerificaTrialToken(string token)
        {
            int punto = token.LastIndexOf('.');
            if (punto <= 0 || punto == token.Length - 1) return false;
            return VerificaFirmaTrial(token[..punto], token[(punto + 1)..]);
        }

        /// <summary>Crediti e scadenza del trial di nuovo a video.</summary>
        internal void AggiornaDisplayTrial()
        {
            AggiornaCreditiUi();
            AggiornaBadgeScadenza();
        }

        private void MostraAvvisoScadenzaTrial()
        {
            MostraOverlayErrore(string.Format(Traduci("trial_scade_entro_24h"), _trialExpires.ToLocalTime().ToString("dd/MM/yyyy HH:mm")));
        }

        private void MostraTrialScaduta()
        {
            AppLogger.Info("Trial scaduto: " + _trialExpires.ToString("o"));
            OverlayAttivazione.Visibility = Visibility.Collapsed;
            OverlayTrialScaduto.Visibility = Visibility.Visible;
        }

        /// <summary>La schermata di attivazione con le sue scelte.</summary>
        private void MostraPanelAttiva()
        {
            OverlayAttivazione.Visibility = Visibility.Visible;
            ImpostaModalitaCodice(false);
        }

        /// <summary>Il riquadro della prova gratuita, con il messaggio se c'e'.</summary>
        private void MostraTrialPanel(string messaggio)
        {
            MostraPanelAttiva();
            PnlScelte.Visibility = Visibility.Collapsed;
            BrdAttivazioneProva.Visibility = Visibility.Visible;
            if (!string.IsNullOrEmpty(messaggio)) MostraErroreProva(messaggio);
        }

        /// <summary>
        /// Scarica la configurazione della festa temporanea legata al trial ripristinato e la salva.
        /// (ok, errore da mostrare).
        /// </summary>
        private async Task<(bool, string)> TryDownloadFestaTemporaneaAsync(string chiave)
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var campi = new Dictionary<string, string>
                {
                    ["action"] = "festa_temporanea",
                    ["licenseKey"] = chiave,
                    ["machineId"] = CalcolaMachineID()
                };
                using var contenuto = new FormUrlEncodedContent(campi);
                using var risposta = await _uploadHttp.PostAsync(apa.bgt.ks(), contenuto, cts.Token);
                string testo = await risposta.Content.ReadAsStringAsync();
                if (!risposta.IsSuccessStatusCode)
                    return (false, string.Format(Traduci("festa_temporanea_rifiutata"), (int)risposta.StatusCode));
                // Solo un oggetto JSON viene salvato: altro testo solleva e finisce nel catch.
                using (var doc = JsonDocument.Parse(testo))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object)
                        return (false, Traduci("festa_temporanea_non_valida"));
                }
                AppPaths.ScriviAtomico(FestaTemporaneaFile, testo);
                return (true, "");
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Festa temporanea non scaricata: " + ex.Message);
                return (false, Traduci("festa_temporanea_non_scaricata"));
            }
        }

        /// <summary>
        /// Un avvio della prova rimasto in attesa del codice: il codice attivato lo riprende.
        /// Nessun passo di questa finestra rimanda l'avvio della prova al codice, quindi resta falso.
        /// </summary>
        private bool _trialPendingStart;

        /// <summary>Una schermata sopra la finestra si chiude.</summary>
        private static void ChiudiOverlay(UIElement overlay) => overlay.Visibility = Visibility.Collapsed;

        /// <summary>
        /// La prova e' attiva (ripresa all'avvio dal suo file o appena attivata col codice): si
        /// prosegue come all'avvio, con crediti e scadenza a video e la scadenza controllata.
        /// </summary>
        private void ProseguiAvviaAppDopoLicenza()
        {
            AggiornaDisplayTrial();
            ControllaScadenzaTrial();
        }

        /// <summary>
        /// Mostra il riquadro del codice con la casella del consenso GDPR solo se il consenso non e'
        /// gia' stato dato nel riquadro della prova.
        /// </summary>
        private void AggiornaGdprCodice()
        {
            if (BrdCodiceGdpr == null) return;
            BrdCodiceGdpr.Visibility = ChkTrialGdpr?.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>Avvio del banner del trial: mostra subito crediti e scadenza del trial.</summary>
    internal static class BannerTrialManager
    {
        public static void Arm()
        {
            if (Application.Current?.MainWindow is MainWindow finestra)
                finestra.AggiornaDisplayTrial();
        }
    }
}
