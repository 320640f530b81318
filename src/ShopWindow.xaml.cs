/*
 * Hosts the shop page in a WebView2 and detects when a purchase completes, reporting it through
 * the callback given to the constructor. Detection has two routes. One is a prefixed JSON message
 * from the page that carries a product key. The other is polling the verification endpoint and
 * comparing credits, expiry and pending key against a baseline taken from the first non-empty
 * server answer. The flags _acquistoRilevato and _baselineConfermata are shared by the two polling
 * loops, the message handler and the closing handler; once a purchase is seen, the window shows a
 * status bar and closes itself shortly after. On closing, the timed polling is cancelled, WebView
 * events are unhooked, and one last balance check runs in the background if a baseline was
 * confirmed.
 */
using Microsoft.Web.WebView2.Core;
using Photobooth.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Photobooth
{
    public partial class ShopWindow : Window
    {
        private readonly string        _shopUrl;
        private readonly string        _chiaveLicenza;
        private readonly string        _pendingKey;      // "incompleta" qui = chiave firmata pendente
        private readonly string        _clienteEmail;
        private readonly string        _verificaUrl;
        /// <summary>
        /// Starts as the credit count passed in and is replaced by the first non-empty server
        /// reading; the polling path reports a purchase only when credits rise above it.
        /// </summary>
        private int                    _creditiBaseline;
        /// <summary>
        /// Holds the expiry string compared against each reading; any different non-empty expiry
        /// counts as a change.
        /// </summary>
        private string                 _scadenzaBaseline;
        private readonly Action<int, string, string> _onAcquistoConfermato;
        /// <summary>
        /// Set on the first non-empty server reading; it also decides whether OnClosing runs its
        /// final check.
        /// </summary>
        private bool                   _baselineConfermata;  // baseline pienamente caricata dal server
        /// <summary>
        /// Cancels only the loop started from InitWebViewAsync; the loop started by the shop-loaded
        /// message does not observe it.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Ensures the shop-loaded message starts its polling loop at most once.
        /// </summary>
        private bool                   _acquistaCliccato;
        /// <summary>
        /// Once true, it stops both polling loops and suppresses the final check on closing; it is
        /// set by the message handler and by GiveSaldoInBackgroundAsync.
        /// </summary>
        private bool                   _acquistoRilevato;

        // HttpClient statico per evitare port exhaustion da istanze multiple
        private static readonly HttpClient _http = new()
            { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// Keeps the starting balance as the baseline, shows the key and email badges when present,
        /// and defers WebView setup until the window has loaded.
        /// </summary>
        public ShopWindow(
            string shopUrl,
            string chiaveLicenza,
            string pendingKey,
            string clienteEmail,
            string verificaUrl,
            int    creditiAttuali,
            string scadenzaAttuale,
            Action<int, string, string> onAcquistoConfermato)
        {
            InitializeComponent();
            _shopUrl         = shopUrl;
            _chiaveLicenza   = chiaveLicenza;
            _pendingKey      = pendingKey;
            // A null email becomes Costanti.VuotoStringa, so the badge check below sees it as
            // empty.
            _clienteEmail    = clienteEmail ?? Costanti.VuotoStringa;
            _verificaUrl     = verificaUrl;
            _creditiBaseline = creditiAttuali;
            _scadenzaBaseline= scadenzaAttuale;
            _onAcquistoConfermato = onAcquistoConfermato;

            // Mostra badge chiave licenza e email nell'header, se disponibili
            string chiaveDaMostrare = string.IsNullOrEmpty(_chiaveLicenza)
                                ? _pendingKey ?? Costanti.VuotoStringa
                                : _chiaveLicenza;
            // The badge shows the license key, or the pending key when the license key is empty;
            // if both are empty, the badge stays hidden.
            if (!string.IsNullOrEmpty(chiaveDaMostrare))
            {
                TxtChiaveBadge.Text            = chiaveDaMostrare;
                PnlChiaveBadge.Visibility      = System.Windows.Visibility.Visible;
            }
            if (!string.IsNullOrEmpty(_clienteEmail))
            {
                TxtEmailBadge.Text             = _clienteEmail;
                PnlEmailBadge.Visibility       = System.Windows.Visibility.Visible;
            }

            // This is an async void handler, so InitWebViewAsync catches its own initialization
            // failures.
            Loaded  += async (_, _) => await InitWebViewAsync();
            Closing += OnClosing;
        }

        /// <summary>
        /// Copies whatever text the badge currently shows, or an empty string if it is null.
        /// </summary>
        private void OnCopiaChiaveClick(object s, RoutedEventArgs e)
            => UiHelpers.CopiaChiaveConFeedback(TxtChiaveBadge.Text ?? Costanti.VuotoStringa, BtnCopiaChiaveShop);

        private async Task InitWebViewAsync()
        {
            try
            {
                // If this step fails, the method returns early: no handlers are attached, no
                // navigation happens and no polling starts.
                await WebView.EnsureCoreWebView2Async();
            }
            catch (System.Runtime.InteropServices.COMException ex)
                when ((uint)ex.HResult == 0x80004004)
            {
                // A COM exception with this exact HResult ends initialization without logging; any
                // other exception is logged through AppLogger.Silent.
                return;
            }
            catch (Exception ex)
            {
                AppLogger.Silent("ShopWindow: EnsureCoreWebView2Async", ex);
                return;
            }

            // Creating the core can finish without producing one, so the method stops here as
            // well.
            if (WebView.CoreWebView2 == null) return;

            // Settings are locked before the first navigation, so the shop page never loads with
            // them enabled.
            ConfiguraHardening(WebView.CoreWebView2);

            // Riceve messaggi JSON dal postMessage dello shop
            // I link esterni vengono aperti nel browser di sistema, atterraggio fuori dalla WebView
            WebView.CoreWebView2.WebMessageReceived  += OnWebMessageReceived;
            WebView.CoreWebView2.NewWindowRequested  += OnNewWindowRequested;
            // Used only to run a script after each successful page load.
            WebView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;

            // Appends a query parameter made of MsgTsTurnstile plus the current Unix seconds. For
            // a URL without '?', this gives shopUrl + CaratteriInterrogativo + MsgTsTurnstile +
            // 1700000000; if the URL already has a query, the ampersand constant is used instead.
            // Each opening therefore produces a distinct URL.
            string navUrl = _shopUrl
                + (_shopUrl.Contains('?') ? Costanti.CaratteriAmpersando : Costanti.CaratteriInterrogativo)
                + Costanti.MsgTsTurnstile+System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            WebView.CoreWebView2.Navigate(navUrl);

            // Monitora il saldo in background per rilevare acquisti
            _ = PollSaldoAsync(_cts.Token);
        }

        // -----------------------------------------------------------------
        //  Polling saldo: verifica ogni 15s finché la finestra è aperta
        //  Esce quando rileva acquisto (crediti o scadenza aumentati)
        // -----------------------------------------------------------------
        private async Task PollSaldoAsync(CancellationToken ct)
        {
            // Prima verifica dopo 30 secondi dall'apertura
            await Task.Delay(30000, ct).ConfigureAwait(false);

            // Al massimo 40 verifiche, una ogni 15 secondi
            for (int attempt = 0; attempt < 40 && !ct.IsCancellationRequested && !_acquistoRilevato; attempt++)
            {
                // The first check comes 30 s after opening and the last after about 30 + 39×15 =
                // 615 s, plus request time. Cancelling during a Task.Delay throws
                // TaskCanceledException, which ends this discarded task.
                await GiveSaldoInBackgroundAsync();
                // Skips the 15 s wait as soon as this or another path has flagged a purchase.
                if (_acquistoRilevato) break;
                await Task.Delay(15000, ct).ConfigureAwait(false);
            }
        }

        private async Task GiveSaldoInBackgroundAsync()
        {
            try
            {
                // Network, timeout and JSON errors from the fetch fall into the empty catch below,
                // so the calling loop just tries again later.
                var (crediti, scad, nuovaChiave) = await FetchSaldoFromServerAsync();

                // Nessun dato dal server: lascia che il polling continui
                if (crediti == 0 && string.IsNullOrEmpty(scad) && string.IsNullOrEmpty(nuovaChiave))
                    return;

                // Primo dato dal server: diventa la baseline, salvo che la
                // scadenza risulti già estesa rispetto a quella nota all'apertura
                if (!_baselineConfermata)
                {
                    // The first reading only sets the baseline and reports nothing. For example,
                    // opening with 10 credits and reading 12 makes 12 the baseline. The exception
                    // is a parsable expiry later than the opening one, which falls through to the
                    // comparison and is reported.
                    _baselineConfermata = true;
                    bool scadenzaEstesa = DateTime.TryParse(_scadenzaBaseline, out var scadPrima)
                                          && DateTime.TryParse(scad, out var scadOra)
                                          && scadOra > scadPrima;
                    // If either expiry string fails to parse, scadenzaEstesa is false and the
                    // reading becomes the baseline.
                    if (!scadenzaEstesa)
                    {
                        _creditiBaseline  = crediti;
                        _scadenzaBaseline = scad;
                        return;
                    }
                }

                // Confronta con la baseline: se cambia -> acquisto rilevato.
                bool cambiato = crediti > _creditiBaseline
                                || !string.IsNullOrEmpty(nuovaChiave)
                                || (!string.IsNullOrEmpty(scad) && scad != _scadenzaBaseline);
                // On the pending-key path, every successful fetch returns a non-empty key, so the
                // second successful reading always counts as a purchase. On the license path, only
                // more credits or a different expiry do.
                if (cambiato)
                {
                    // The flag is set before dispatching, so the other loop and the closing check
                    // stop as soon as possible.
                    _acquistoRilevato = true;
                    // This code runs off the UI thread (ConfigureAwait(false) or Task.Run), so the
                    // callback and UI updates are marshalled through the Dispatcher.
                    Dispatcher.Invoke(() =>
                    {
                        _onAcquistoConfermato(crediti, scad, nuovaChiave);
                        TxtStato.Text           = AppConfig.Tr(Lang.CHK_007);
                        BarraStato.Visibility   = Visibility.Visible;
                    });
                    // The status bar stays visible for 2 seconds before the window closes.
                    await Task.Delay(2000);
                    Dispatcher.Invoke(() => Close());
                }
            }
            catch { }
        }

        // -----------------------------------------------------------------
        //  Messaggi JSON dal browser: avvio checkout o pagamento confermato
        // -----------------------------------------------------------------
        private void OnWebMessageReceived(
            object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Verifica che il messaggio venga dal dominio shop_url (o www.)
            if (!IsUrlShopAttendibile(e.Source)) return;

            // The page's source was checked above; the message text decides between the prefixed
            // purchase message and the plain shop-loaded signal.
            string json = e.TryGetWebMessageAsString();

            // Messaggi codificati con prefisso per evitare injection
            if (json.StartsWith(Costanti.PhPrefix))
            {
                try
                {
                    // Deserialization fails if any value is not a string; the empty catch then
                    // drops the message.
                    var msg = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                    if (msg != null && msg.TryGetValue(Costanti.ChiaveTipo, out var tipo))
                    {
                        // Pagamento confermato dal browser con una chiave valida:
                        // notifica l'acquisto e chiude la finestra
                        if (tipo == Costanti.RiferimentoAddon || tipo == Costanti.TipoLicenza)
                        {
                            // Only a non-empty key matching RegexPatterns.ProductKey confirms the
                            // purchase; otherwise the message is ignored.
                            if (msg.TryGetValue(Costanti.ChiaveLicenzaKey, out var chiave)
                                && !string.IsNullOrEmpty(chiave)
                                && Regex.IsMatch(chiave, RegexPatterns.ProductKey))
                            {
                                // Setting the flag at once stops both polling loops before the
                                // delayed callback runs.
                                _acquistoRilevato = true;
                                // A license purchase waits 4000 ms before the callback and closes
                                // at 6000 ms. An addon reports at once and closes at 2000 ms.
                                int delay = tipo == Costanti.TipoLicenza ? 4000 : 0;
                                _ = Task.Delay(delay).ContinueWith(_ =>
                                    Dispatcher.Invoke(() =>
                                    {
                                        // The message path passes 0 credits and an empty expiry,
                                        // so the callback gets only the key.
                                        _onAcquistoConfermato(0, Costanti.VuotoStringa, chiave);
                                        TxtStato.Text         = tipo == Costanti.TipoLicenza ? AppConfig.Tr(Lang.CHK_009) : AppConfig.Tr(Lang.CHK_008);
                                        BarraStato.Visibility = Visibility.Visible;
                                    }));
                                // Chiude la finestra poco dopo la conferma
                                _ = Task.Delay(delay + 2000).ContinueWith(_ =>
                                    Dispatcher.Invoke(() => Close()));
                            }
                        }
                        // Any prefixed message with a type field ends here, whether or not it
                        // confirmed a purchase.
                        return;
                    }
                }
                catch { }
                // Prefixed messages never reach the shop-loaded check below.
                return;
            }

            // Il browser ci segnala che shop_url è stato caricato con successo
            if (json != Costanti.MsgShopLoaded || _acquistaCliccato) return;
            // A second polling loop starts, alongside the 30 s/15 s one, only after the page
            // reports it has loaded.
            _acquistaCliccato = true;

            // Inizia a monitorare il saldo in background
            _ = Task.Run(async () =>
            {
                // Aspetta 8 secondi, poi inizia il poll
                await Task.Delay(8000);
                // It waits 8 s, then makes up to 15 checks 8 s apart, the last about 8 + 14×8 =
                // 120 s after the message. It does not watch _cts.
                for (int tentativo = 1; tentativo <= 15 && !_acquistoRilevato; tentativo++)
                {
                    await GiveSaldoInBackgroundAsync();
                    // After the 15th attempt, continue skips the trailing wait and the loop
                    // condition ends the loop.
                    if (_acquistoRilevato || tentativo >= 15) continue;
                    await Task.Delay(8000);
                }
            });
        }


        // -----------------------------------------------------------------
        //  window.open() dal browser: apri in browser di sistema, mai in WebView2
        // -----------------------------------------------------------------
        private void OnNewWindowRequested(
            object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking the event handled stops WebView2 from opening its own popup window.
            e.Handled = true;
            // Non-http(s) or relative URIs are dropped silently.
            apri_in_browser_esterno(e.Uri);
        }

        /// <summary>Apre nel browser esterno l'indirizzo che la tabella delle traduzioni da' per la chiave; nulla se non e' un indirizzo web.</summary>
        internal static void Apri(string chiave) => apri_in_browser_esterno(AppConfig.Tr(chiave));

        /// <summary>
        /// Only absolute http or https URIs are launched; with UseShellExecute, the system's
        /// default handler opens them.
        /// </summary>
        internal static void apri_in_browser_esterno(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri)
                        { UseShellExecute = true });
        }

        // -----------------------------------------------------------------
        //  Whitelist solo HTTPS sul dominio shop
        // -----------------------------------------------------------------
        internal static bool IsUrlShopAttendibile(string url)
        {
            // The source counts as the shop only if it is an absolute HTTPS URI whose host exactly
            // equals one of the two shop hosts. Subdomains don't qualify and the port is not
            // compared.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
            return uri.Scheme == Uri.UriSchemeHttps
                && (uri.Host == Costanti.ShopHost || uri.Host == Costanti.ShopHostWww);
        }

        internal static void ConfiguraHardening(CoreWebView2 wv)
        {
            // Turns off developer tools, the default context menu and the browser's own
            // accelerator keys for this WebView.
            wv.Settings.AreDevToolsEnabled                 = false;
            wv.Settings.AreDefaultContextMenusEnabled      = false;
            wv.Settings.AreBrowserAcceleratorKeysEnabled   = false;
        }

        // -----------------------------------------------------------------
        //  Recupera saldo dal server (autoritativo)
        // -----------------------------------------------------------------
        private async Task<(int crediti, string scadenza, string nuovaChiave)> FetchSaldoFromServerAsync()
        {
            // Determina quale chiave usare:
            // - Se chiave_licenza esiste nel file e non è pending → verifica quella
            // - Se chiave_licenza è vuota ma pending è disponibile → verifica la pending
            //   (l'utente ha acquistato ma non ha ancora attivato)
            bool usaPending = string.IsNullOrEmpty(_chiaveLicenza) && !string.IsNullOrEmpty(_pendingKey);
            // Uses the license key when present, otherwise the pending key; with a pending key,
            // the verify-pending action is sent.
            string chiaveDaVerificare = usaPending ? _pendingKey : _chiaveLicenza;

            // With no key at all, it returns the all-empty tuple, which callers treat as "no
            // data".
            if (string.IsNullOrEmpty(chiaveDaVerificare))
                return (0, Costanti.VuotoStringa, Costanti.VuotoStringa);

            // The form carries the action, the key and the machine ID from
            // MainWindow.CalcolaMachineID.
            var parameters = new Dictionary<string, string>
            {
                [Costanti.FormAction]     = usaPending ? Costanti.ActionVerificaKeyPending : Costanti.ActionVerifica,
                [Costanti.ChiaveLicenzaKey] = chiaveDaVerificare,
                [Costanti.FormMacId]     = LeggiMacId()
            };

            using var content = new FormUrlEncodedContent(parameters);
            var response = await _http.PostAsync(_verificaUrl, content);
            var body     = await response.Content.ReadAsStringAsync();
            // A body that is not a JSON object makes Deserialize throw; callers catch this.
            var doc      = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(body);

            // A missing or false result field yields the all-empty tuple. A result field that is
            // not a JSON boolean makes GetBoolean throw.
            if (doc == null || !doc.TryGetValue(Costanti.ChiaveEsito, out var ok) || !ok.GetBoolean())
                return (0, Costanti.VuotoStringa, Costanti.VuotoStringa);

            // Missing credits read as 0; a non-numeric value makes GetInt32 throw.
            int    crediti  = doc.TryGetValue(Costanti.ChiaveCrediti,  out var cv) ? cv.GetInt32()         : 0;
            string scad     = doc.TryGetValue(Costanti.ChiaveScadenza, out var sv) ? sv.GetString() ?? Costanti.VuotoStringa : Costanti.VuotoStringa;
            // Only the pending path returns a key, and it is the same key sent.
            string nuovaKey = usaPending ? chiaveDaVerificare : Costanti.VuotoStringa;

            return (crediti, scad, nuovaKey);
        }

        private static string LeggiMacId() => MainWindow.CalcolaMachineID();

        // -----------------------------------------------------------------
        private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // After failed navigations, the script is not run.
            if (!e.IsSuccess) return;
            try
            {
                // Runs the script constant after every successful navigation, including in-page
                // navigations away from the first URL; script errors are ignored.
                await WebView.CoreWebView2.ExecuteScriptAsync(Costanti.JsClearBannerIniziali);
            }
            catch { }
        }

        private void OnCloseClick(object s, RoutedEventArgs e) => Close();
        private void OnOverlayClick(object s, MouseButtonEventArgs e) => Close();
        /// <summary>
        /// Marks the mouse event handled so it stops bubbling to handlers on ancestor elements.
        /// </summary>
        private void OnCardClick(object s, MouseButtonEventArgs e) => e.Handled = true;

        // -----------------------------------------------------------------
        //  Chiusura: ferma il polling, sgancia gli eventi e fa un'ultima
        //  verifica del saldo se la baseline era già stata caricata
        // -----------------------------------------------------------------
        private void OnClosing(object? sender, CancelEventArgs e)
        {
            // Cancelling ends PollSaldoAsync during its current delay; the token source is
            // disposed right after, because nothing else uses it.
            _cts.Cancel();
            _cts.Dispose();
            try
            {
                if (WebView.CoreWebView2 != null)
                {
                    // Detaching the handlers stops page messages from arriving while the window is
                    // being torn down.
                    WebView.CoreWebView2.WebMessageReceived  -= OnWebMessageReceived;
                    WebView.CoreWebView2.NewWindowRequested  -= OnNewWindowRequested;
                    WebView.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
                }
            }
            catch { }

            // The final check runs only if no purchase was seen and a baseline exists to compare
            // against.
            if (!_acquistoRilevato && _baselineConfermata)
            {
                // The callback is copied into a local so the background task does not depend on
                // the window's state.
                var callback = _onAcquistoConfermato;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var (crediti, scad, nuovaChiave) = await FetchSaldoFromServerAsync();
                        if (crediti == 0 && string.IsNullOrEmpty(scad) && string.IsNullOrEmpty(nuovaChiave))
                            return;

                        // Unlike the polling comparison, credits here use !=, so a drop below the
                        // baseline also triggers the callback.
                        bool cambiato = crediti != _creditiBaseline
                                        || !string.IsNullOrEmpty(nuovaChiave)
                                        || (!string.IsNullOrEmpty(scad) && scad != _scadenzaBaseline);
                        if (cambiato)
                            Application.Current?.Dispatcher.Invoke(() => callback(crediti, scad, nuovaChiave));
                    }
                    catch { }
                });
            }

            // The WebView is disposed while the final check may still be running; that check uses
            // only the HTTP client and fields.
            WebView.Dispose();
        }
    }
}
