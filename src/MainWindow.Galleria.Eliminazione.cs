/*
 * Handles a set of button clicks in the main window, most of them thin async wrappers that forward
 * to other methods of the class. The largest handler deletes the photo being shown in the gallery,
 * or only its linked video when the video badge is shown. It builds a list of the photo's related
 * files, moves them to the recycle bin in one call through EventStore, and then updates the cache,
 * the QR map `_qrDB` and the order list `_galleriaOrdine` before choosing what to show next. Other
 * handlers open the AI prompt page, post a form to a server to request the admin PIN by email, and
 * copy `_proUrl` to the clipboard with brief feedback on the button.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Photobooth.Services;
// ★ v1.1: Aliasing per evitare collisioni System.Windows.Controls/Input/Media + System.IO
using Cursors = System.Windows.Input.Cursors;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using IoPath = System.IO.Path;

namespace Photobooth
{
    public partial class MainWindow : Window
    {
        private async void BtnAzione_Click(object sender, RoutedEventArgs e)
        {
            // Same action as the alternative button, with the flag set to true.
            await EseguiAzioneAsync(true);
        }

        private async void BtnAzioneAlternativa_Click(object sender, RoutedEventArgs e)
        {
            // Same action as the main button, with the flag set to false.
            await EseguiAzioneAsync(false);
        }

        // Elimina dalla galleria la foto corrente (o solo il video associato se il badge video è attivo)
        private async void BtnEliminaGalleria_Click(object sender, RoutedEventArgs e)
        {
            string pathFoto = _session.PathFinale ?? UiStrings.Empty;
            if (!File.Exists(pathFoto)) return;
            // From here on the path is absolute, and that form is used for every `_qrDB` lookup,
            // update and removal below.
            pathFoto = Path.GetFullPath(pathFoto);

            bool badgeVideoVisibile = BadgeVideoIndicatore != null && BadgeVideoIndicatore.Visibility == Visibility.Visible;
            // The video-only branch is taken only when the badge is visible, its text starts with
            // the video prefix and the last local video still exists; otherwise the photo itself
            // is deleted.
            if (badgeVideoVisibile
                && (TxtBadgeVideo?.Text.StartsWith(UiStrings.BadgeVideoPrefisso) ?? false)
                && File.Exists(_ultimoVideoLocale))
            {
                string pathVideo = Path.GetFullPath(_ultimoVideoLocale);
                if (!await ConfermaAsync(Testo(UiStrings.KeyEliminaVideoTitolo), Testo(UiStrings.KeyEliminaVideoMessaggio), Testo(UiStrings.KeyElimina), Testo(UiStrings.KeyAnnulla)))
                    return;

                // Called before each move to the recycle bin; on failure the handler logs, warns
                // the user and returns, leaving `_qrDB` and the gallery unchanged.
                RilasciaFileAnteprima();
                if (!EventStore.FileNelCestino(new string[] { pathVideo }, out string erroreVideo, null))
                {
                    AppLogger.Warn(string.Concat(UiStrings.LogVideoCestinoFallito, Path.GetFileName(pathVideo), UiStrings.LogSeparatore, erroreVideo));
                    MostraAvviso(Testo(UiStrings.KeyErroreCestinoVideo), null);
                    return;
                }
                AppLogger.Info(string.Concat(UiStrings.LogVideoCestinoOk, Path.GetFileName(pathVideo)));

                if (_qrDB.TryGetValue(pathFoto, out string qr))
                {
                    int idx = qr.LastIndexOf(UiStrings.QrSeparatoreVideo, StringComparison.Ordinal);
                    if (idx > 0)
                    {
                        // Drops the video part of the QR entry: if the separator is found at index
                        // 10, the first 9 characters are kept, which also removes the one
                        // character just before the separator.
                        _qrDB[pathFoto] = qr.Substring(0, idx - 1);
                        SalvaQrDB();
                    }
                }
                // The photo stays, so it is shown again without the video.
                MostraRisultato(pathFoto);
                return;
            }

            // True when the photo has at most one variant. With two variants the count is 2, only
            // this version is deleted and, further down, another variant takes its place.
            bool ultimaVersione = TrovaVarianti(pathFoto).Count <= 1;
            if (!await ConfermaAsync(Testo(UiStrings.KeyEliminaFotoTitolo),
                                     Testo(ultimaVersione ? UiStrings.KeyEliminaFotoMessaggio : UiStrings.KeyEliminaVersioneMessaggio),
                                     Testo(UiStrings.KeyElimina), Testo(UiStrings.KeyAnnulla)))
                return;

            string nomeBase = NomeBaseFoto(pathFoto);
            string cartella = string.IsNullOrEmpty(_galleriaCartella) ? _session.CartellaOut : _galleriaCartella;
            string cartellaMiniature = Path.Combine(cartella, UiStrings.CartellaMiniature);
            string nomeSenzaEstensione = Path.GetFileNameWithoutExtension(pathFoto);
            // Files that go with this version: the image, its sidecar, and a thumbnail and a
            // preview in the thumbnail folder. The thumbnail name has the version suffix removed
            // from it.
            var daEliminare = new List<string>
            {
                pathFoto,
                pathFoto + UiStrings.SuffissoSidecar,
                Path.Combine(cartellaMiniature, string.Concat(UiStrings.PrefissoMiniatura, nomeSenzaEstensione.Replace(UiStrings.SuffissoVersione, UiStrings.Empty), UiStrings.EstensioneMiniatura)),
                Path.Combine(cartellaMiniature, string.Concat(UiStrings.PrefissoAnteprima, nomeSenzaEstensione, UiStrings.EstensioneAnteprima))
            };
            // Only when the last version is deleted are the original and every wildcard-matched
            // thumbnail, preview and original copy for the base name added as well.
            if (ultimaVersione)
            {
                string originale = EventStore.TrovaOriginale(cartella, nomeBase);
                if (originale != null) daEliminare.Add(originale);
                if (Directory.Exists(cartellaMiniature))
                {
                    daEliminare.AddRange(Directory.GetFiles(cartellaMiniature, string.Concat(UiStrings.PrefissoMiniatura, nomeBase, UiStrings.EstensioneMiniatura)));
                    daEliminare.AddRange(Directory.GetFiles(cartellaMiniature, string.Concat(UiStrings.PrefissoMiniatura, nomeBase, UiStrings.PatternMiniatura)));
                    daEliminare.AddRange(Directory.GetFiles(cartellaMiniature, string.Concat(UiStrings.PrefissoAnteprima, nomeBase, UiStrings.PatternAnteprima)));
                }
                if (Directory.Exists(cartella))
                {
                    daEliminare.AddRange(Directory.GetFiles(cartella, string.Concat(UiStrings.PrefissoOriginale, nomeBase, UiStrings.PatternOriginale)));
                    daEliminare.AddRange(Directory.GetFiles(cartella, string.Concat(UiStrings.PrefissoOriginaleAlt, nomeBase, UiStrings.PatternOriginale)));
                }
            }
            // Drops paths that do not exist and removes case-insensitive duplicates, since the
            // wildcard matches can return files already in the list.
            daEliminare = daEliminare.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            RilasciaFileAnteprima();
            if (!EventStore.FileNelCestino(daEliminare, out string errore, null))
            {
                AppLogger.Warn(string.Concat(UiStrings.LogFotoCestinoFallito, Path.GetFileName(pathFoto), UiStrings.LogSeparatore, errore));
                MostraAvviso(Testo(UiStrings.KeyErroreCestinoFoto), null);
                return;
            }
            AppLogger.Info(string.Concat(UiStrings.LogFotoCestinoOk, Path.GetFileName(pathFoto), ultimaVersione ? UiStrings.LogSuffissoTutteVersioni : UiStrings.Empty));

            // Cache entries are removed only after the whole move has succeeded.
            foreach (string file in daEliminare)
                RimuoviDaCache(file);

            if (_qrDB.Remove(pathFoto)) SalvaQrDB();

            int indice = _galleriaOrdine.FindIndex(IsFotoCorrente);
            // Another version remains, so the handler asks for the variants again and puts the
            // last one returned into the same gallery slot.
            if (!ultimaVersione && indice >= 0)
            {
                List<string> versioni = TrovaVarianti(pathFoto);
                _galleriaOrdine[indice] = versioni[versioni.Count - 1];
                ApriScatto(_galleriaOrdine[indice]);
                return;
            }
            if (indice >= 0) _galleriaOrdine.RemoveAt(indice);
            // After the removal the neighbour at the same index is shown, or the new last one:
            // with 5 items and index 4, 4 remain and Math.Min(4, 3) opens index 3. If the photo
            // was not in the order list or the list is now empty, the gallery folder is reopened
            // instead.
            if (indice >= 0 && _galleriaOrdine.Count > 0)
                ApriScatto(_galleriaOrdine[Math.Min(indice, _galleriaOrdine.Count - 1)]);
            else
                ApriGalleria(cartella, string.IsNullOrEmpty(_galleriaNomeEvento) ? _session.NomeEvento : _galleriaNomeEvento, false);
        }

        private async void BtnPromptAi_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks while an AI job is in progress.
            if (_aiInCorso) return;
            if (!File.Exists(_session.PathOriginale))
            {
                MostraAvviso(Testo(UiStrings.KeyOriginaleMancante), null);
                return;
            }
            // Stops here when AiNonDisponibile returns true; otherwise the page is prepared before
            // it is shown and then initialised asynchronously.
            if (AiNonDisponibile()) return;
            PreparaPromptAi();
            MostraPagina(PagePromptAI);
            await InizializzaPromptAiAsync();
        }

        // Richiede al server l'invio del PIN admin all'indirizzo email registrato per la licenza
        private async void BtnPinViaEmail_Click(object sender, RoutedEventArgs e)
        {
            if (BtnPinViaEmail == null) return;
            // The button stays disabled after a successful send and is enabled again only on the
            // failure paths.
            BtnPinViaEmail.IsEnabled = false;
            ImpostaStatoPin(Testo(UiStrings.KeyInvioPinInCorso));
            try
            {
                var campi = new Dictionary<string, string>
                {
                    [UiStrings.CampoAzione] = UiStrings.AzioneInviaPin,
                    [UiStrings.CampoLicenza] = _chiaveLicenza ?? UiStrings.Empty,
                    [UiStrings.CampoMacchina] = CalcolaMachineID(),
                    [UiStrings.CampoPin] = _pinAdmin ?? UiStrings.Empty
                };
                // A 15-second timeout; cancellation throws and ends up in the catch below.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var content = new FormUrlEncodedContent(campi);
                using var resp = await _uploadHttp.PostAsync(UiStrings.UrlPinViaEmail, content, cts.Token);
                // The body is parsed whatever the HTTP status is; a body that is not a JSON object
                // throws and is handled by the catch.
                var json = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(await resp.Content.ReadAsStringAsync() ?? UiStrings.Empty);

                // Success requires the ok field to be the JSON literal true; a string or a number
                // does not count.
                if (json != null && json.TryGetValue(UiStrings.CampoOk, out JsonElement ok) && ok.ValueKind == JsonValueKind.True)
                {
                    string email = json.TryGetValue(UiStrings.CampoEmail, out JsonElement em) ? em.GetString() ?? UiStrings.Empty : UiStrings.Empty;
                    ImpostaStatoPin(string.Format(Testo(UiStrings.KeyPinInviato), email));
                    AppLogger.Info(string.Concat(UiStrings.LogPinInviato, email));
                    return;
                }

                string errore = json != null && json.TryGetValue(UiStrings.CampoErrore, out JsonElement err) ? err.GetString() ?? UiStrings.Empty : UiStrings.Empty;
                // One specific server error gets its own message; every other error, including a
                // missing error field, gets the generic message.
                ImpostaStatoPin(errore == UiStrings.ErroreNessunaEmail ? Testo(UiStrings.KeyNessunaEmail) : Testo(UiStrings.KeyErroreInvioPin));
                // The HTTP status code goes into the log so that server-side refusals can be told
                // apart.
                AppLogger.Warn($"{UiStrings.LogPinFallitoStato}{(int)resp.StatusCode}{UiStrings.LogPinFallitoErrore}{errore}{UiStrings.LogPinFallitoFine}");
                BtnPinViaEmail.IsEnabled = true;
            }
            catch (Exception ex)
            {
                ImpostaStatoPin(Testo(UiStrings.KeyErroreInvioPin));
                AppLogger.Warn(string.Concat(UiStrings.LogPinEccezione, ex.Message));
                BtnPinViaEmail.IsEnabled = true;
            }
        }

        private async void BtnProiezioneCopia_Click(object sender, RoutedEventArgs e)
        {
            // Nothing to copy when the projection URL is empty.
            if (_proUrl == UiStrings.Empty) return;
            try
            {
                // Clipboard.SetText can throw when another process is holding the clipboard; the
                // failure is only logged, and the button text is left as it is.
                Clipboard.SetText(_proUrl);
            }
            catch (Exception ex)
            {
                AppLogger.Warn(UiStrings.LogClipboardFallito + ex.Message);
                return;
            }
            BtnProiezioneCopia.Content = Testo(UiStrings.KeyCopiato);
            // The copied label is shown for 2 seconds and then set back to the copy label.
            await Task.Delay(2000);
            BtnProiezioneCopia.Content = Testo(UiStrings.KeyCopia);
        }

        private async void BtnOperazione_Click(object sender, RoutedEventArgs e)
        {
            await EseguiOperazioneAsync();
        }

        private async void BtnConParametro_Click(object sender, RoutedEventArgs e)
        {
            await EseguiConParametroAsync(UiStrings.Empty);
        }

        private async void BtnProcedura_Click(object sender, RoutedEventArgs e)
        {
            await EseguiProceduraAsync();
        }

        // Senza PIN admin impostato chiede conferma prima di aprire l'impostazione del PIN
        private async void BtnPinAdmin_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_pinAdmin))
            {
                if (!await ConfermaAsync(Testo(UiStrings.KeyPinTitolo), Testo(UiStrings.KeyPinMessaggio), Testo(UiStrings.KeyPinConferma), Testo(UiStrings.KeyAnnulla)))
                    return;
            }
            // Reached directly when a PIN is already set, or after the user confirms.
            ApriImpostazionePin();
        }
    }
}
