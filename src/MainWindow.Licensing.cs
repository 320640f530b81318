using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Photobooth.Services;

namespace Photobooth
{
    public partial class MainWindow
    {
        private static void AplicaPrezziDaServerSeDisponibili(Dictionary<string, JsonElement> d)
        {
            if (d.TryGetValue("creditoSfondo", out var e)) CreditiCostoSfondo = e.GetInt32();
            if (d.TryGetValue("creditoEffettoAi", out var e2)) CreditiCostoEffettoAi = e2.GetInt32();
            if (d.TryGetValue("creditoPro", out var e3)) CreditiCostoPro = e3.GetInt32();
            if (d.TryGetValue("creditoScheda", out var e4)) CreditiCostoScheda = e4.GetInt32();
            if (d.TryGetValue("creditoVideo", out var e5)) CreditiCostoVideo = e5.GetInt32();
            Application.Current?.Dispatcher.Invoke(new Action(() => (Application.Current?.MainWindow as MainWindow)?.AggiornaUiPrezziIa()));
        }

        private void SalvaEmailClienteDaServer(Dictionary<string, JsonElement> d)
        {
            if (d.TryGetValue("emailContatto", out var e))
            {
                var emailC = e.GetString() ?? "";
                if (!string.IsNullOrWhiteSpace(emailC)) _clienteEmail = emailC.Trim();
            }
        }

        // ============================================================
        // BADGE SCADENZA / PROVA
        // ============================================================
        private void AggiornaBadgeScadenza()
        {
            string testo;
            string coloreCss;
            if (_isTrial)
            {
                testo = T("txt.trialLicenseStatus");
                coloreCss = "accentSubtleGreen";
            }
            else if (string.IsNullOrEmpty(_licenzaScadenza))
            {
                testo = T("txt.timeLimitUnavailable");
                coloreCss = "lime";
            }
            else
            {
                testo = string.Format(T("txt.activeUntil"), _licenzaScadenza);
                coloreCss = "White";
            }

            var coloreBadge = PennelloDaColore(coloreCss);
            if (TxtScadenzaLicenza != null)
            {
                TxtScadenzaLicenza.Text       = testo;
                TxtScadenzaLicenza.Foreground = coloreBadge;
            }

            if (TxtTopbarScadenza != null || TxtTopbarScadenzaData != null)
            {
                string principale = "2314.09";
                string dettaglio = "";
                if (_isTrial)
                {
                    principale = T("txt.trial");
                    if (DateTime.TryParse(_licenzaScadenza, out var dtTrial))
                        dettaglio = string.Format(T("txt.validUntilLine"), dtTrial.ToString("dd/MM/yyyy"));
                }
                else if (string.IsNullOrEmpty(_licenzaScadenza))
                {
                    principale = T("txt.noLimit");
                    dettaglio = T("unknown");
                }
                else if (DateTime.TryParse(_licenzaScadenza, out var dt))
                {
                    dt = ToItalyTime(dt);
                    var giorni = (int)Math.Ceiling((dt - DateTime.Now).TotalDays);
                    principale = giorni > 0
                        ? (giorni == 1 ? T("txt.expiresToday") : string.Format(T("txt.expiresInDays"), giorni))
                        : T("txt.expired");
                    dettaglio  = (dt - DateTime.Now).TotalDays < 3
                        ? string.Format(T("txt.expiredSince"), dt.ToString("dd/MM/yyyy"), dt.ToString("HH:mm"))
                        : string.Format(T("txt.expiresOn"), dt.ToString("dd/MM/yyyy"));
                }
                else principale = _licenzaScadenza;

                if (TxtTopbarScadenza != null)
                {
                    TxtTopbarScadenza.Text       = principale;
                    TxtTopbarScadenza.Foreground = coloreBadge;
                }
                if (TxtTopbarScadenzaData != null)
                    TxtTopbarScadenzaData.Text  = dettaglio;
            }
        }

        private static DateTime ToItalyTime(DateTime dt)
        {
            try
            {
                var koreaUtc = DateTime.SpecifyKind(dt, DateTimeKind.Unspecified);
                var seoulTz  = TimeZoneInfo.FindSystemTimeZoneById("Korea Standard Time");
                return TimeZoneInfo.ConvertTime(koreaUtc, seoulTz, TimeZoneInfo.Local);
            }
            catch { return dt; }
        }

        // ============================================================
        // CREDITI / GETTONI
        // ============================================================
        private async Task LeggiCredititDaServer()
        {
            // I crediti vengono concessi SOLO dal server, prima del download.
            // Fallback offline: sfondo permesso solo se non c'è già un credito pendente
            // (protegge da corruzione del file locale). Effetti: mai permessi offline.
            if (_isTrial)
            {
                // Trial: nessuna chiamata server. Esaurito = badge, no API, no ricarica.
                _trialAiRemaining = LeggiTrialAiResiduo();
                if (_trialAiRemaining <= 0)
                {
                    AppLogger.Warn("Trial crediti AI esauriti: ripristino blocco locale disattivato dalla policy runtime.");
                }
                Dispatcher.Invoke(AggiornaUiPrezziIa);
                Dispatcher.Invoke(AggiornaDisplayTrial);
                return;
            }
#if DEBUG
            if (RunFlags.Local)
            {
                aiCreditiDisponibili = RunFlags.CreditiFake;
                if (aiCreditiDisponibili > 0) _usaCreditoEffetto = true;
                return;
            }
#endif
            try
            {
                var idCliente = ottieniID();
                // Chiave licenza opzionale: i clienti licenziati scalano crediti dal wallet.
                using var req = new HttpRequestMessage(HttpMethod.Get, $"{API_URL}/get_crediti/{idCliente}");
                ApplicaAuthLicenza(req);
                using var client = LicenseHttpClient();
                var response = await client.SendAsync(req);
                if (response.IsSuccessStatusCode)
                {
                    using var stream = await response.Content.ReadAsStreamAsync();
                    if (!LicenseBodyLimits.TryReadAllBounded(
                            stream,
                            LicenseBodyLimits.LargeBodyMaxBytes,
                            out var bodyBytes,
                            out var readError)
                        || readError != null)
                    {
                        return;
                    }
                    var info = JsonSerializer.Deserialize<JsonElement>(bodyBytes);

                    var debug  = info.TryGetProperty("debug",  out var d) && d.GetString() == "1";
                    if (info.TryGetProperty("sfondo", out var s))
                        aiCreditiDisponibili = s.GetInt32() + (info.TryGetProperty("sfondo_extra", out var se) ? se.GetInt32() : 0);
                    if (info.TryGetProperty("effetto_ai", out var af))
                        aiCreditiDisponibili += af.GetInt32() + (info.TryGetProperty("effetto_extra", out var ae) ? ae.GetInt32() : 0);
                    if (debug) aiCreditiDisponibili = 999;
                    AppLogger.Info($"Crediti server (licenza={!string.IsNullOrEmpty(_chiaveLicenza)}): {aiCreditiDisponibili}");
                    // Se il server dice 0, non c'è alcun credito pendente
                    if (aiCreditiDisponibili == 0) ImpostaCreditoPendente(false, null);
                    if (info.TryGetProperty("prices", out var prices))
                    {
                        if (prices.TryGetProperty("sfondo",  out var pSfondo))  CreditiCostoSfondo    = pSfondo.GetInt32();
                        if (prices.TryGetProperty("effetto", out var pEffetto)) CreditiCostoEffettoAi = pEffetto.GetInt32();
                        if (prices.TryGetProperty("pro",     out var pPro))     CreditiCostoPro       = pPro.GetInt32();
                        if (prices.TryGetProperty("scheda",  out var pScheda))  CreditiCostoScheda    = pScheda.GetInt32();
                        if (prices.TryGetProperty("video",   out var pVideo))   CreditiCostoVideo     = pVideo.GetInt32();
                    }
                    Dispatcher.Invoke(AggiornaUiPrezziIa);
                }
                // Su errore di rete: creditoPendente resta invariato (non azzerare a caso)
            }
            catch { /* offline: creditoPendente resta invariato */ }
        }

        // ============================================================
        // CREDITO EVENTO — tracking (dá visibilità all'operatore)
        // ============================================================
        private void ScalaCreditoEvento(int costo)
        {
            _creditiSpesiEvento += costo;
            try { System.IO.File.WriteAllText(CreditiSpesiEventoFile, _creditiSpesiEvento.ToString()); } catch {}
        }

        // ============================================================
        // CHIAMATA: Consuma crediti dopo generazione riuscita
        // ============================================================

        /// <summary>
        /// Va chiamata SOLO dopo che il download dell'output è confermato su disco.
        /// tipo: "sfondo" o "effetto"
        /// </summary>
        private async Task<bool> ConsumaCreditoLocaleAsync(string tipo = "sfondo")
        {
            if (_isTrial)
            {
                int costoTrial = tipo == "effetto" ? CreditiCostoEffettoAi : CreditiCostoSfondo;
                return await ConsumaCreditoTrialAsync(costoTrial);
            }
            ImpostaCreditoPendente(true, tipo);
            return true;
        }

        // ============================================================
        // HMAC SIGNATURE: protezione flag pending (anti-file-forge)
        // ============================================================

        /// <summary>Genera firma HMAC-SHA256 del tipo, salata con il machine ID.</summary>
        private static string HmacSign(string tipo)
        {
            var chiave = CalcolaMachineID() + VariabiliSegrete.HmacCreditoSuffisso;
            using var hmac = new HMACSHA256(System.Text.Encoding.UTF8.GetBytes(chiave));
            return Convert.ToBase64String(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(tipo)));
        }

        private static bool HmacVerifica(string tipo, string firma) => HmacSign(tipo) == firma;

        // ============================================================
        // SICUREZZA: file credito pendente
        // ============================================================

        /// <summary>Scrive (o cancella) il file credito pendente con HMAC.</summary>
        private void ImpostaCreditoPendente(bool attivo, string tipo = "")
        {
            _creditoPendente    = attivo;
            _tipoCreditoPendente = tipo;
            try
            {
                if (attivo)
                {
                    var firma = HmacSign(tipo);
                    File.WriteAllText(CreditoPendenteFile, tipo + "|" + firma);
                }
                else
                {
                    if (File.Exists(CreditoPendenteFile)) File.Delete(CreditoPendenteFile);
                }
            }
            catch (Exception exCp) { AppLogger.Warn(VariabiliSegrete.CreditoPendenteScrittoErrore + exCp.Message); }
            if (_isTrial && attivo && !string.IsNullOrEmpty(tipo) && string.IsNullOrEmpty(_chiaveLicenza))
            {
                int costo = tipo == VariabiliSegrete.CreditoTipoSfondo ? CreditiCostoSfondo : CreditiCostoEffettoAi;
                _trialAiRemaining = Math.Min(30, _trialAiRemaining + costo);
                Dispatcher.Invoke(AggiornaUiPrezziIa);
            }
        }

        /// <summary>
        /// Tipi validi per il file pendente.
        /// </summary>
        private static readonly HashSet<string> _tipiCreditoValidi = new(StringComparer.Ordinal)
        {
            VariabiliSegrete.CreditoTipoSfondo,
            VariabiliSegrete.CreditoTipoEffetto,
            VariabiliSegrete.CreditoTipoPro,
            VariabiliSegrete.CreditoTipoVideo
        };

        /// <summary>
        /// Verifica HMAC del file pendente all'avvio e lo annulla se manomesso.
        /// Legge il formato "tipo|hmac".
        /// </summary>
        private void VerificaCreditoPendente()
        {
            try
            {
                if (!File.Exists(CreditoPendenteFile)) return;
                var parts = File.ReadAllText(CreditoPendenteFile).Trim().Split('|');
                // Tipo valido richiesto: i tipi sconosciuti non sono accettati
                bool tipoValido = parts.Length == 2 && _tipiCreditoValidi.Contains(parts[0]);
                if (tipoValido && HmacVerifica(parts[0], parts[1]))
                {
                    // Ripristina credito perso (app chiusa durante generazione AI)
                    _creditoPendente     = true;
                    _tipoCreditoPendente = parts[0];
                    AppLogger.Info(VariabiliSegrete.CreditoPendenteTrovato + parts[0]);
                }
                else
                {
                    // HMAC non valido o tipo sconosciuto → file manomesso: cancella silenziosamente
                    File.Delete(CreditoPendenteFile);
                    AppLogger.Warn(VariabiliSegrete.CreditoPendenteIgnorato);
                }
            }
            catch (Exception exCp) { AppLogger.Warn(VariabiliSegrete.CreditoPendenteVerificaFallita + exCp.Message); }
        }

        // ============================================================
        // TELEMETRIA SILENZIOSA → VPS
        // ============================================================
        void InviaLogAi(string prompt, string output, bool success, int durataMs, string provider = "fal")
        {
            if (string.IsNullOrEmpty(_chiaveLicenza) || _isTrial) return; // trial non crea righe ai_usage
            _ = Task.Run(async () =>
            {
                try
                {
                    var payload = new
                    {
                        licenza_id  = ottieniID(),
                        chiave      = _chiaveLicenza,
                        prompt      = prompt,
                        output_path = output,
                        success     = success,
                        durata_ms   = durataMs,
                        timestamp   = DateTime.UtcNow.ToString("o"),
                        session_id  = _sessionToken,
                        provider    = provider
                    };
                    var json = JsonSerializer.Serialize(payload);
                    using var req = new HttpRequestMessage(HttpMethod.Post, API_URL + "/log_ai")
                    {
                        Content = new StringContent(json, Encoding.UTF8, "application/json")
                    };
                    ApplicaAuthLicenza(req);
                    using var _ = await LicenseHttpClient().SendAsync(req);
                }
                catch { /* silenzioso — non toccare mai l'esperienza utente */ }
            });
        }
        private void BtnSalva_Click(object sender, RoutedEventArgs e)
        {
            AggiornaVetrina(false, null);
        }

        // ============================================================
        // ATTIVAZIONE CODICE 24H + MACHINE ID
        // ============================================================
        /// <summary>Formatta il codice in XXXX-XXXX-XXXX mentre l'utente digita.</summary>
        internal static string FormattaCodice(string t)
        {
            // All'attivazione si confrontano solo caratteri utili: spazi/trattini
            // non devono cambiare l'HMAC del codice trial.
            var g = new string(t.ToUpperInvariant().Where(c => char.IsAsciiLetterOrDigit(c)).ToArray());
            // Prefisso fisso trial: il resto viene raggruppato in blocchi da 4
            if (!g.StartsWith(VariabiliSegrete.TrialPrefissoFisso)) return g;
            var sb = new System.Text.StringBuilder(VariabiliSegrete.TrialPrefissoFisso);
            for (int i = 2; i < g.Length; i += 4) sb.Append('-').Append(g, i, Math.Min(4, g.Length - i));
            return sb.ToString();
        }
        private void TxtCodiceAttivazione_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter || !BtnAttivaCodice.IsEnabled) return;
            e.Handled = true;
            BtnAttivaCodice_Click(BtnAttivaCodice, e);
        }

        private void TxtCodiceAttivazione_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            var tb = TxtCodiceAttivazione;
            if (TxtCodicePlaceholder != null)
                TxtCodicePlaceholder.Visibility = tb.Text.Length == 0
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
            var fmt = FormattaCodice(tb.Text);
            if (fmt == tb.Text) return;
            int lettere = tb.Text.Take(tb.CaretIndex).Count(char.IsAsciiLetterOrDigit);
            tb.Text = fmt;
            int pos = 0;
            for (int i = 0; pos < fmt.Length && i < lettere; pos++) if (char.IsAsciiLetterOrDigit(fmt[pos])) i++;
            tb.CaretIndex = pos;
        }

        private async Task<(bool ok, string msg)> AttivaCodiceTrial(string codice)
        {
            try
            {
                var macChiaveByz = ottieniID();
                if (string.IsNullOrEmpty(macChiaveByz)) macChiaveByz = CalcolaMachineID();
                using var _wc = new HttpRequestMessage(HttpMethod.Post, API_URL + "/attiva_countdown");
                ApplicaAuthLicenza(_wc);
                _wc.Content = new StringContent(
                    JsonSerializer.Serialize(new {
                        licenza_id  = macChiaveByz,
                        machine_id  = CalcolaMachineID(),
                        session_id  = _sessionToken,
                        codice_attivazione = codice
                    }), Encoding.UTF8, VariabiliSegrete.HttpMediaTypeJson);
                using var response = await LicenseHttpClient().SendAsync(_wc);
                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.Forbidden) return (false, VariabiliSegrete.TrialMacchinaNonAutorizzata);
                    if (response.StatusCode == System.Net.HttpStatusCode.Conflict)  return (false, VariabiliSegrete.TrialAlreadyActive);
                    return (false, VariabiliSegrete.TrialCodiceNonValido);
                }
                using var stream = await response.Content.ReadAsStreamAsync();
                if (!LicenseBodyLimits.TryReadAllBounded(
                        stream,
                        LicenseBodyLimits.LargeBodyMaxBytes,
                        out var bodyBytes,
                        out var readError) || readError != null)
                {
                    return (false, VariabiliSegrete.TrialRispostaNonLeggibile);
                }
                var info = JsonSerializer.Deserialize<JsonElement>(bodyBytes);

                var token = info.TryGetProperty("trialToken", out var td) ? td.GetString() : null;
                var exp   = info.TryGetProperty("expires",    out var te) ? te.GetString() : null;
                if (token == null) return (false, VariabiliSegrete.TrialTokenMancante);
                // SICUREZZA: verifica firma HMAC del trialToken (come il trialSessionToken)
                if (!VerificaTrialToken(token)) return (false, VariabiliSegrete.TrialTokenFirmaNonValida);

                _trialToken   = token;
                _isTrial      = true;
                // Data di attivazione = quando scade la licenza/trial
                _trialExpires = exp != null ? DateTime.Parse(exp).ToUniversalTime() : DateTime.MaxValue;
                // Nessuna chiave: identifica questa licenza trial nelle scritture
                // SQLite di aggiorna_progresso (merge per id e per wallet_code)
                if (LeggiChiaveLicenza() == null && DateTime.MaxValue - _trialExpires > TimeSpan.FromDays(30))
                    ScriviFileDpapi(_trialToken, ChiaveLicenzaFile);
                _trialNoEventoUsed = info.TryGetProperty("noEvento", out var ne) && ne.GetBoolean();
                Dispatcher.Invoke(BannerTrialManager.Arm);

                if (string.IsNullOrEmpty(_licenzaScadenza))
                {
                    _licenzaScadenza = _trialExpires == DateTime.MaxValue
                        ? T("txt.noTrialExpiration")
                        : string.Format(T("txt.trialExpiresAt"), _trialExpires.ToLocalTime().ToString(VariabiliSegrete.DateTimeFormat));
                    SalvaScadenzaLicenza(_licenzaScadenza);
                }

                _trialExtraUsed = info.TryGetProperty("extraUsed", out var eu) ? eu.GetInt32() : 0;
                if (info.TryGetProperty("extraGens", out var eg)) _trialAiRemaining = eg.GetInt32();
                _ = LeggiCredititDaServer();

                return (true, T("trialActivatedOk"));
            }
            catch (Exception ex)
            {
                AppLogger.Warn("AttivaCodiceTrial eccezione: " + ex.GetType().Name + " - " + ex.Message);
                return (false, VariabiliSegrete.TrialErroreConnessioneGenerico);
            }
        }
    }
}
