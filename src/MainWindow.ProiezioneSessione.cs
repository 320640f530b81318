/*
 * Runs a projection session bound to an event folder: starting or resuming it through the licence
 * proxy, sending single files to it, uploading the standby logo, and linking an earlier session
 * code to the current one. The methods share the session fields `_proCode`, `_proCartella`,
 * `_proInviate`, `_proChiavi`, `_proFallimenti` and `_proSchermi`, and mirror sent names and keys
 * into the folder's event metadata. `AvviaProiezioneAsync` must run first, since sending and
 * linking read the code and folder it sets. A failed send is counted per file name and retried on
 * later calls until it is abandoned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using QRCoder;

namespace Photobooth
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Apre (o riprende) la sessione di proiezione per la cartella evento indicata e mostra il link.
        /// Se il servizio restituisce lo stesso codice gia' salvato nei metadati, riprende l'elenco dei
        /// file gia' inviati; altrimenti riparte da zero.
        /// </summary>
        private async Task AvviaProiezioneAsync(string cartella)
        {
            // Meta may be null, so every read of it is null-conditional; with no meta an empty
            // stored code goes into the start request.
            Services.EventStore.EventoMeta meta = Services.EventStore.Meta(cartella);
            // The logo is resolved before the start call because its URL goes into the start body;
            // it may be an empty string.
            string logoUrl = await CaricaLogoProiezioneAsync();
            JsonElement? risposta = await ProxyLicenzaAsync(
                "<azione avvio>",
                CorpoAvvioProiezione(cartella, meta?.ProiezioneCode ?? string.Empty, logoUrl),
                15);
            // With no response the method returns before touching any session field, so a running
            // session stays as it was.
            if (!risposta.HasValue)
                return;

            JsonElement root = risposta.Value;
            // A response without the code key counts as a failed start: the error text is kept and
            // the earliest retry time is set five minutes ahead in UTC.
            if (!root.TryGetProperty("<chiave codice>", out JsonElement codiceElement))
            {
                _proErrore = root.TryGetProperty("<chiave errore>", out JsonElement erroreElement)
                    ? erroreElement.GetString() ?? "<errore sconosciuto>"
                    : "<errore sconosciuto>";
                _proProssimoTentativo = DateTime.UtcNow.AddMinutes(5d);
                Services.AppLogger.Warn("<avvio proiezione non riuscito: >" + _proErrore + "<fine messaggio>");
                return;
            }

            // Missing or null strings become empty, so later string checks never see null.
            _proCode = codiceElement.GetString() ?? string.Empty;
            _proPin = root.TryGetProperty("<chiave pin>", out JsonElement pinElement)
                ? pinElement.GetString() ?? string.Empty
                : string.Empty;
            _proUrl = root.TryGetProperty("<chiave url>", out JsonElement urlElement)
                ? urlElement.GetString() ?? string.Empty
                : string.Empty;
            // Any URL without the expected prefix, including an empty one, is rebuilt from the
            // fixed base plus the escaped code; for a code "ab c" the tail is "ab%20c".
            if (!_proUrl.StartsWith("<prefisso url>"))
                _proUrl = "<url proiezione>" + Uri.EscapeDataString(_proCode);

            // All per-session state is reset before any restore, so names, keys or failure counts
            // from an earlier session never carry over.
            _proCartella = cartella;
            _proErrore = string.Empty;
            _proSchermi = 0;
            _proInviate.Clear();
            _proChiavi.Clear();
            _proFallimenti.Clear();

            // True also when meta is null, because a null stored code never equals the non-null
            // `_proCode`; only a matching stored code resumes.
            bool codiceNuovo = meta?.ProiezioneCode != _proCode;
            if (!codiceNuovo)
            {
                // On a resumed code the sent names and the name-to-key map are reloaded from meta,
                // so files already delivered are not sent again.
                if (meta?.ProiezioneInviate != null)
                {
                    foreach (string inviata in meta.ProiezioneInviate)
                        _proInviate.Add(inviata);
                }
                if (meta?.ProiezioneChiavi != null)
                {
                    foreach (KeyValuePair<string, string> voce in meta.ProiezioneChiavi)
                        _proChiavi[voce.Key] = voce.Value;
                }
            }

            // Con un codice nuovo si puo' scegliere di non inviare le foto gia' presenti nella cartella.
            if (codiceNuovo && LeggiImpostazione("<impostazione salta esistenti>") == "<valore attivo>")
            {
                // Only file names are stored, matching the names that `InviaFileProiezioneAsync`
                // records on success.
                foreach (string esistente in FotoProiezione(cartella, true))
                    _proInviate.Add(Path.GetFileName(esistente));
            }

            // The code is always saved; the lists are replaced only for a new code, so on a
            // resumed code the stored lists stay as they were.
            Services.EventStore.AggiornaMeta(cartella, m =>
            {
                m.ProiezioneCode = _proCode;
                if (codiceNuovo)
                {
                    m.ProiezioneInviate = _proInviate.ToList();
                    m.ProiezioneChiavi = new Dictionary<string, string>();
                }
            });

            Services.AppLogger.Info($"<proiezione avviata: >{_proCode}<, cartella >{Path.GetFileName(cartella)}<, >{(codiceNuovo ? "<codice nuovo>" : "<codice ripreso>")}<, inviate >{_proInviate.Count}<fine messaggio>");
            // The QR load's return value is discarded and not awaited, so this method can finish
            // before it does.
            _ = CaricaProiezioneQr(_proUrl);
        }

        /// <summary>
        /// Invia un file della cartella evento alla proiezione attiva. Dopo 5 fallimenti consecutivi
        /// il file viene segnato come inviato per non ritentarlo all'infinito.
        /// </summary>
        private async Task InviaFileProiezioneAsync(string file)
        {
            // The bare file name is the key for the sent set, the key map, the failure counts and
            // the metadata.
            string nome = Path.GetFileName(file);
            try
            {
                // Files with the direct extension are uploaded as raw bytes with a fixed MIME type
                // and never get a short code; all others go through `CaricaFileSuR2Async`.
                bool isFileDiretto = nome.EndsWith("<estensione diretta>", StringComparison.OrdinalIgnoreCase);
                bool conCodiceCorto = !isFileDiretto && LeggiImpostazione("<impostazione codice corto>") == "<valore attivo>";

                string urlCaricato;
                string chiave;
                if (isFileDiretto)
                {
                    byte[] contenuto = await File.ReadAllBytesAsync(file);
                    (urlCaricato, chiave) = await CaricaFileAsync(contenuto, "<mime diretto>", false, false);
                }
                else
                {
                    (urlCaricato, chiave) = await CaricaFileSuR2Async(file, false, conCodiceCorto);
                }
                // An empty upload key is treated as a failure, so it reaches the catch block and
                // is counted.
                if (chiave == string.Empty)
                    throw new Exception("<caricamento non riuscito>");

                string chiaveQr = string.Empty;
                string codiceCorto = string.Empty;
                string link = string.Empty;
                if (conCodiceCorto)
                {
                    // 32 characters, with l, o, 0 and 1 left out; eight picks through
                    // `RandomNumberGenerator` give 32^8 = 2^40 possible codes.
                    const string alfabeto = "abcdefghijkmnpqrstuvwxyz23456789";
                    codiceCorto = string.Concat(Enumerable.Range(0, 8)
                        .Select(_ => alfabeto[RandomNumberGenerator.GetInt32(alfabeto.Length)]));
                    link = CostruisciLinkVisualizzatore(urlCaricato, null, Services.AiContentMark.Marcato(file));
                    string corto = $"{"<url corto>"}<separatore codice>{_proCode}<separatore corto>{codiceCorto}";
                    // The QR PNG is built on the thread pool at error-correction level M with 10
                    // pixels per module; only the upload key of the image (Item2) is kept.
                    byte[] qrPng = await Task.Run(() =>
                    {
                        using QRCodeGenerator generatore = new QRCodeGenerator();
                        using QRCodeData dati = generatore.CreateQrCode(corto, QRCodeGenerator.ECCLevel.M);
                        return new PngByteQRCode(dati).GetGraphic(10);
                    });
                    chiaveQr = (await CaricaFileAsync(qrPng, "<mime png>", false, false)).Item2;
                }

                // Direct files get the direct type; otherwise a name holding either composition
                // marker, case-insensitively, is a composition, and anything else is a photo.
                string tipo = isFileDiretto
                    ? "<tipo diretto>"
                    : nome.Contains("<marcatore composizione>", StringComparison.OrdinalIgnoreCase)
                      || nome.Contains("<marcatore composizione alternativo>", StringComparison.OrdinalIgnoreCase)
                        ? "<tipo composizione>"
                        : "<tipo foto>";
                // Group 1 of the match is taken as the photo code.
                Match codiceFoto = Regex.Match(nome, "<pattern codice foto>");

                Dictionary<string, object> corpo = new Dictionary<string, object>
                {
                    ["<chiave licenza>"] = _chiaveLicenza,
                    ["<chiave codice>"] = _proCode,
                    ["<chiave file>"] = chiave,
                    ["<chiave tipo>"] = tipo,
                };
                // For non-photo types any match is sent; for photos the code is sent only if
                // `CodiceAppartieneAFile` confirms it, else an empty string.
                corpo["<chiave codice foto>"] = codiceFoto.Success
                    && (tipo != "<tipo foto>" || CodiceAppartieneAFile(file, codiceFoto.Groups[1].Value))
                        ? codiceFoto.Groups[1].Value
                        : string.Empty;
                corpo["<chiave qr>"] = chiaveQr;
                corpo["<chiave codice corto>"] = codiceCorto;
                corpo["<chiave link>"] = link;
                // The file's last write time goes out as Unix milliseconds; the UTC DateTime gives
                // a zero-offset DateTimeOffset.
                corpo["<chiave data>"] = new DateTimeOffset(File.GetLastWriteTimeUtc(file)).ToUnixTimeMilliseconds();

                JsonElement? risposta = await ProxyLicenzaAsync("<azione invio file>", corpo, 15);
                if (!risposta.HasValue)
                    throw new Exception("<nessuna risposta>");

                // Success is only the presence of the result key, whatever its value.
                if (!risposta.Value.TryGetProperty("<chiave esito>", out _))
                {
                    string errore = risposta.Value.TryGetProperty("<chiave errore>", out JsonElement erroreElement)
                        ? erroreElement.GetString() ?? "<errore sconosciuto>"
                        : "<errore sconosciuto>";
                    // For these two error values the folder and code are cleared before the throw,
                    // ending the current session in memory.
                    if (errore == "<errore proiezione scaduta>" || errore == "<azione avvio>")
                    {
                        _proCartella = string.Empty;
                        _proCode = string.Empty;
                    }
                    throw new Exception(errore);
                }

                // Names and keys are recorded only after the service accepts the file, both in
                // memory and in the meta of `_proCartella`.
                _proInviate.Add(nome);
                _proChiavi[nome] = chiave;
                // The screen count changes only when the response carries it.
                if (risposta.Value.TryGetProperty("<chiave schermi>", out JsonElement schermiElement))
                    _proSchermi = schermiElement.GetInt32();

                Services.EventStore.AggiornaMeta(_proCartella, m =>
                {
                    // Lists missing from meta are created, and the Contains check keeps a name
                    // from being listed twice.
                    m.ProiezioneInviate ??= new List<string>();
                    if (!m.ProiezioneInviate.Contains(nome))
                        m.ProiezioneInviate.Add(nome);
                    m.ProiezioneChiavi ??= new Dictionary<string, string>();
                    m.ProiezioneChiavi[nome] = chiave;
                });
                Services.AppLogger.Info($"<proiezione: inviato >{nome}< come >{tipo}{(conCodiceCorto ? "<con codice corto>" : string.Empty)}<fine messaggio>");
            }
            catch (Exception ex)
            {
                // For example, a fifth failure for the same name gives 5, and the file is then
                // abandoned.
                int fallimenti = _proFallimenti.GetValueOrDefault(nome) + 1;
                _proFallimenti[nome] = fallimenti;
                Services.AppLogger.Warn($"<proiezione: >{nome}< tentativo fallito n. >{fallimenti}<: >{ex.Message}");
                if (fallimenti >= 5)
                {
                    // The abandoned name goes only into the in-memory set, not into the metadata.
                    _proInviate.Add(nome);
                    Services.AppLogger.Warn("<proiezione: >" + nome + "< abbandonato>");
                }
            }
        }

        /// <summary>
        /// Restituisce l'URL del logo standby caricato sul servizio, riusando quello in cache finche'
        /// il file del logo non cambia.
        /// </summary>
        private async Task<string> CaricaLogoProiezioneAsync()
        {
            // A non-empty `_adLogoUrl` is returned at once, skipping all file and cache checks.
            if (!string.IsNullOrEmpty(_adLogoUrl))
                return _adLogoUrl;

            string percorso = string.Empty;
            // Read errors on the last-logo file are ignored, and the default logo in the
            // application folder is used instead.
            try
            {
                if (File.Exists(LastLogoStandbyFile))
                    percorso = File.ReadAllText(LastLogoStandbyFile).Trim();
            }
            catch { }
            if (percorso == string.Empty || !File.Exists(percorso))
                percorso = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "<logo predefinito>");
            // With no logo file at all the result is empty, and nothing is uploaded or cached.
            if (!File.Exists(percorso))
                return string.Empty;

            // The signature pairs the path with the last-write ticks, so replacing or touching the
            // file invalidates the cached URL.
            string firma = $"{percorso}<separatore firma>{File.GetLastWriteTimeUtc(percorso).Ticks}";
            string[] cache = LeggiImpostazione("<impostazione cache logo>").Split('\n', StringSplitOptions.None);
            // A cache hit needs exactly two lines, the first equal to the current signature; the
            // second is returned as the URL.
            if (cache.Length == 2 && cache[0] == firma)
                return cache[1];

            try
            {
                // A PNG extension picks the PNG type; every other extension is sent as JPEG.
                string mime = Path.GetExtension(percorso).ToLowerInvariant() == "<estensione png>" ? "<mime png>" : "<mime jpeg>";
                byte[] contenuto = await File.ReadAllBytesAsync(percorso);
                string url = (await CaricaFileAsync(contenuto, mime, false, false)).Item1;
                SalvaImpostazione("<impostazione cache logo>", firma + "<separatore cache>" + url);
                Services.AppLogger.Info("<logo proiezione caricato: >" + Path.GetFileName(percorso) + "<fine messaggio>");
                return url;
            }
            catch (Exception ex)
            {
                // On failure nothing is cached, so the next call tries the upload again.
                Services.AppLogger.Warn("<logo proiezione non caricato: >" + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Collega la proiezione precedente (codice <paramref name="vecchia"/>) a quella attuale,
        /// con un secondo tentativo dopo 2 secondi.
        /// </summary>
        private async Task CollegaProiezionePrecedenteAsync(string vecchia)
        {
            // At most two attempts; success needs the ok key to be JSON true.
            for (int tentativo = 0; tentativo < 2; tentativo++)
            {
                // The request links the old code to the current `_proCode`, which must already be
                // set by a start.
                JsonElement? risposta = await ProxyLicenzaAsync("<azione collega>", new Dictionary<string, object>
                {
                    ["<chiave licenza>"] = _chiaveLicenza,
                    ["<chiave codice>"] = vecchia,
                    ["<chiave nuovo codice>"] = _proCode,
                }, 15);
                if (risposta.HasValue
                    && risposta.Value.TryGetProperty("<chiave ok>", out JsonElement okElement)
                    && okElement.ValueKind == JsonValueKind.True)
                {
                    Services.AppLogger.Info("<proiezione: >" + vecchia + "< collegata a >" + _proCode);
                    return;
                }
                // The 2-second wait also follows the second failed attempt, before the warning is
                // logged.
                await Task.Delay(2000);
            }
            Services.AppLogger.Warn("<proiezione: >" + vecchia + "< non collegata>");
        }
    }
}
