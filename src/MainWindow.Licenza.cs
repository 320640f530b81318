using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Photobooth.Services;

namespace Photobooth
{
    // Licenza: stato, percorsi e richieste al server licenze.
    public partial class MainWindow
    {
        // ── percorsi (assegnati nel costruttore statico) ──
        private static readonly string MachineIdFile;
        private static readonly string ChiaveLicenzaPrevFile;
        private static readonly string LicenseCacheFile;
        private static readonly string CreditoPendenteFile;
        private static readonly string SegnoAggiornamento;
        private static readonly string RegistroSetup;
        /// <summary>Passi diagnostici gia' inviati al portale in questa esecuzione.</summary>
        private static readonly HashSet<string> _passiInviati;

        private static readonly string TokenSessioneFile = AppPaths.Combine("token_sessione.dat");
        private static readonly string ScadenzaLicenzaFile = AppPaths.Combine("scadenza_licenza.txt");
        private static readonly string FestaTemporaneaFile = AppPaths.Combine("festa_temporanea.json");

        /// <summary>Prefisso dei valori cifrati con DPAPI (6 caratteri, tolti prima di decifrare).</summary>
        private const string DpapiPrefix = "DPAPI:";
        /// <summary>Stand-in: il namespace dei metafield del negozio non e' in questo sorgente.</summary>
        private const string MagaiMetafieldNs = nameof(MagaiMetafieldNs);

        // ── stato della licenza ──
        private volatile bool _licenzaVerificataOnline;
        private volatile bool _retryVerificaOfflineAttivo;
        private int _heartbeatFallitiConsecutivi;
        private volatile bool _lasciapassareRichiesto;
        private volatile bool _lasciapassareAppDisabilitato;
        private volatile bool _licenzaBloccata;
        private bool _bloccoRinviato;
        /// <summary>Stato della licenza: 0 = normale, 5 = sessione attiva su un altro PC.</summary>
        private int _statoLicenza;
        private string? _sessionToken;
        private Dictionary<string, System.Text.Json.JsonElement>? _ultimaRispostaLicenza;
        private System.Windows.Threading.DispatcherTimer? _timerControlloGiornaliero;

        // ── trial e crediti ──
        private string? _trialToken;
        private bool _trialNoEventoUsed;
        private int _trialExtraUsed;
        private bool _trialWarning24hShown;
        private bool _trialAiConfirmed;
        private int aiCreditiDisponibili;
        private bool _usaCreditoEffetto;

        // ── attivazione ──
        /// <summary>Dove stava TxtAttivazioneErrore prima di passare nel riquadro del codice.</summary>
        private (Panel panel, int indice)? _erroreAttivazionePosto;
        private bool _profiloHardwareInviato;
        /// <summary>Valore del tag proxy per macchina, dai metafield del negozio.</summary>
        private readonly Dictionary<string, string> _ltKeyMP = new();

        // ── aggiornamenti, proiezione, webcam ──
        private Window? _updateProgressWin;
        private TextBlock? _updateProgressTxt;
        private int _proGiri;
        private bool _proOccupato;
        private bool _mjpgAutoProvato;

        /// <summary>Indirizzo del server licenze (un'impostazione: il predefinito e' questa macchina).</summary>
        private static string API_URL => AppConfig.ServerUrl.TrimEnd('/');

        /// <summary>Client per il server licenze; chi lo crea lo chiude.</summary>
        private static HttpClient LicenseHttpClient() => new() { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>Aggiunge a una richiesta la chiave, la macchina e il token di sessione.</summary>
        private void ApplicaAuthLicenza(HttpRequestMessage req)
        {
            if (!string.IsNullOrEmpty(_chiaveLicenza))
                req.Headers.TryAddWithoutValidation("X-Licenza", _chiaveLicenza);
            req.Headers.TryAddWithoutValidation("X-Machine-Id", CalcolaMachineID());
            string? token = LeggiTokenSessione();
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>Identificativo del cliente per il server: la macchina registrata, vuoto prima dell'avvio.</summary>
        private static string ottieniID() => AppConfig.MachineId ?? "";

        /// <summary>Impronta della licenza su questa macchina; vuota senza chiave.</summary>
        private string CalcolaHashLicenza()
        {
            if (string.IsNullOrEmpty(_chiaveLicenza)) return "";
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(_chiaveLicenza + "|" + CalcolaMachineID()));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// Impronta dell'hardware: machine id, nome e processori del PC e sistema; con
        /// <paramref name="conScheda"/> anche il numero di serie della scheda madre (via WMI).
        /// </summary>
        private static string CalcolaFingerprint(bool conScheda)
        {
            var parti = new List<string>
            {
                CalcolaMachineID(),
                Environment.MachineName,
                Environment.ProcessorCount.ToString(),
                RuntimeInformation.OSDescription
            };
            if (conScheda)
            {
                try
                {
                    using var ricerca = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
                    foreach (var scheda in ricerca.Get())
                        parti.Add(scheda["SerialNumber"]?.ToString()?.Trim() ?? "");
                }
                catch (Exception ex) { AppLogger.Silent("Impronta: scheda madre non leggibile", ex); }
            }
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", parti)))).ToLowerInvariant();
        }

        /// <summary>L'evento che il server ha legato a questa installazione (registro utente), vuoto se manca.</summary>
        private static string OttieniIdInstallazione()
        {
            try
            {
                using var chiave = Registry.CurrentUser.OpenSubKey(apa.bgt.jA());
                return (chiave?.GetValue(apa.bgt.jK()) as string)?.Trim() ?? "";
            }
            catch (Exception ex)
            {
                AppLogger.Silent("Id installazione non leggibile", ex);
                return "";
            }
        }

        /// <summary>E-mail in minuscolo e senza spazi; vuota se non e' un indirizzo valido.</summary>
        private static string NormalizzaEmail(string email)
        {
            string pulita = (email ?? "").Trim().ToLowerInvariant();
            return pulita.Length > 0 && IsValidEmail(pulita) ? pulita : "";
        }

        // ── token di sessione (cifrato DPAPI su file) ──
        private string? LeggiTokenSessione()
        {
            _sessionToken ??= LeggiFileDpapi(TokenSessioneFile);
            return _sessionToken;
        }

        private void SalvaTokenSessione(string? token)
        {
            _sessionToken = token;
            if (!string.IsNullOrEmpty(token)) ScriviFileDpapi(token, TokenSessioneFile);
        }

        /// <summary>Salva la scadenza mostrata all'utente, per ritrovarla al prossimo avvio.</summary>
        private static void SalvaScadenzaLicenza(string scadenza)
        {
            try { AppPaths.ScriviAtomico(ScadenzaLicenzaFile, scadenza ?? ""); }
            catch (Exception ex) { AppLogger.Warn("Scadenza licenza non salvata: " + ex.Message); }
        }

        /// <summary>Pennello da una risorsa della finestra o da un colore (nome o #esadecimale).</summary>
        private Brush PennelloDaColore(string colore)
        {
            if (TryFindResource(colore) is Brush risorsa) return risorsa;
            try
            {
                if (new BrushConverter().ConvertFromString(colore) is Brush pennello) return pennello;
            }
            catch (FormatException) { }
            return Brushes.White;
        }

        /// <summary>Una risorsa della finestra o dell'applicazione; null se la chiave non c'e'.</summary>
        private object? RisorsaApp(string chiave) => TryFindResource(chiave);
    }
}
