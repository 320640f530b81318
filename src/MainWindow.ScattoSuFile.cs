/*
 * Fetches the advertising profile for the licence key and caches it in fields and files, uploads
 * files to remote storage with a short-lived in-memory cache, and captures photos or best-shot
 * frames from the active source (Sony, Canon or webcam). It also asks for confirmation before
 * queuing pending print copies. The download either sends a pending profile or downloads, never
 * both in one call. The upload cache in _caricateR2 is shared across calls and guarded by a lock
 * only while it is read and written. The capture methods write JPEGs into temporary folders and
 * return their paths.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using QRCoder;
using Windows.Media.Capture;
using Windows.Media.Core;
using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.Core;
using Photobooth.Services;

namespace Photobooth
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Scarica dal server le impostazioni pubblicitarie legate alla chiave di
        /// licenza e le salva su file. Se c'e' un profilo in attesa di invio,
        /// invia quello e non scarica nulla.
        /// </summary>
        private async Task ScaricaImpostazioniPubblicitaAsync()
        {
            if (string.IsNullOrEmpty(_chiaveLicenza)) return;

            // A pending profile file takes priority: it is sent and the download is skipped until
            // a later call finds no such file.
            if (File.Exists(ProfiloDaInviareFile))
            {
                await InviaProfiloAsync();
                return;
            }

            try
            {
                // The licence key is escaped so that any reserved URL characters in it cannot
                // break the request path.
                string url = apa.bgt.aga() + Uri.EscapeDataString(_chiaveLicenza!);
                using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                using HttpResponseMessage risposta = await _uploadHttp.GetAsync(url, cts.Token);
                // A non-success status returns silently without logging, so the fields and files
                // keep their previous values.
                if (!risposta.IsSuccessStatusCode) return;

                JsonElement root = JsonDocument.Parse(await risposta.Content.ReadAsStringAsync()).RootElement;
                ProfiloPubblicitario profilo = default;
                // A missing or null profile property also leaves every field and file untouched,
                // because nothing is assigned before this check.
                if (!root.TryGetProperty(apa.bgt.agB(), out profilo.p) || profilo.p.ValueKind == JsonValueKind.Null) return;

                _adNome = CampoProfilo(apa.bgt.lo(), ref profilo);
                _adWhatsApp = CampoProfilo(apa.bgt.agb(), ref profilo);
                _adInstagram = CampoProfilo(apa.bgt.agC(), ref profilo);
                _adFacebook = CampoProfilo(apa.bgt.agc(), ref profilo);
                _adTikTok = CampoProfilo(apa.bgt.agD(), ref profilo);
                _adFrase = CampoProfilo(apa.bgt.agd(), ref profilo);
                string gate = CampoProfilo(apa.bgt.agE(), ref profilo);
                // The gate value is kept only when it equals one of two accepted values; anything
                // else, including empty, is replaced by the fallback from jF() before it is stored
                // and written.
                _adGate = gate == apa.bgt.age() || gate == apa.bgt.tI() ? CampoProfilo(apa.bgt.agE(), ref profilo) : apa.bgt.jF();
                _adGrazie = CampoProfilo(apa.bgt.agF(), ref profilo);
                _adSitoWeb = CampoProfilo(apa.bgt.agf(), ref profilo);
                _adRecensioni = CampoProfilo(apa.bgt.agG(), ref profilo);
                _adLogoUrl = CampoProfilo(apa.bgt.agg(), ref profilo);
                PianificaAggiornamentoFesta();
                // Each QR flag is on for any value other than Cw(), so only that exact value turns
                // it off.
                _qrShowShare = CampoProfilo(apa.bgt.agH(), ref profilo) != apa.bgt.Cw();
                _qrShowCta = CampoProfilo(apa.bgt.agh(), ref profilo) != apa.bgt.Cw();
                _qrShowWm = CampoProfilo(apa.bgt.agI(), ref profilo) != apa.bgt.Cw();
                _qrCopyTag = CampoProfilo(apa.bgt.agi(), ref profilo) != apa.bgt.Cw();
                _adCtaFrase = CampoProfilo(apa.bgt.agJ(), ref profilo);

                // Fields are all assigned before any file is written, so a write failure leaves
                // memory updated but the files only partly rewritten; the exception is then logged
                // by the catch below.
                File.WriteAllText(AdNomeFile, _adNome);
                File.WriteAllText(AdWhatsAppFile, _adWhatsApp);
                File.WriteAllText(AdIgFile, _adInstagram);
                File.WriteAllText(AdFacebookFile, _adFacebook);
                File.WriteAllText(AdTikTokFile, _adTikTok);
                File.WriteAllText(AdFraseFile, _adFrase);
                File.WriteAllText(AdGateFile, _adGate);
                File.WriteAllText(AdGrazieFile, _adGrazie);
                File.WriteAllText(AdSitoFile, _adSitoWeb);
                File.WriteAllText(AdRecensioniFile, _adRecensioni);
                File.WriteAllText(AdLogoUrlFile, _adLogoUrl);
                // Booleans are stored as CI() or Cw(), the same value the flags above are compared
                // against.
                File.WriteAllText(AdQrShareFile, _qrShowShare ? apa.bgt.CI() : apa.bgt.Cw());
                File.WriteAllText(AdQrCtaFile, _qrShowCta ? apa.bgt.CI() : apa.bgt.Cw());
                File.WriteAllText(AdQrWmFile, _qrShowWm ? apa.bgt.CI() : apa.bgt.Cw());
                File.WriteAllText(AdQrCopyTagFile, _qrCopyTag ? apa.bgt.CI() : apa.bgt.Cw());
                File.WriteAllText(AdCtaFraseFile, _adCtaFrase);

                AppLogger.Info(apa.bgt.agj());
            }
            catch (Exception ex)
            {
                AppLogger.Warn(apa.bgt.agK() + ex.Message);
            }
        }

        /// <summary>
        /// Carica un file sullo storage remoto. Il risultato resta in cache per
        /// 5 ore, con chiave percorso + data di modifica + firma.
        /// </summary>
        private async Task<(string, string)> CaricaFileSuR2Async(string filePath, bool signed, bool segnalaReteLenta)
        {
            // Including the last-write ticks in the key means that rewriting the file gives it a
            // new key, so a stale upload result is not reused; signed and unsigned uploads are
            // cached separately.
            string chiaveCache = Path.GetFullPath(filePath) + apa.bgt.aU() + File.GetLastWriteTimeUtc(filePath).Ticks + apa.bgt.aU() + signed;

            lock (_caricateR2)
            {
                // Entries older than five hours are not removed here; they fall through to a fresh
                // upload and are overwritten below.
                if (_caricateR2.TryGetValue(chiaveCache, out (DateTime, string, string) voce) && DateTime.UtcNow - voce.Item1 < TimeSpan.FromHours(5))
                {
                    return (voce.Item2, voce.Item3);
                }
            }

            // The extension is reduced to lowercase without its dot, and every value other than
            // hH() is mapped to agk().
            string estensione = Path.GetExtension(filePath).TrimStart('.').ToLower();
            if (estensione != apa.bgt.hH())
            {
                estensione = apa.bgt.agk();
            }

            // Only the first two bytes (255, 216) are checked for the JPEG header.
            byte[] dati = await File.ReadAllBytesAsync(filePath);
            // Un file con intestazione JPEG viene caricato come JPEG anche se l'estensione dice altro
            if (estensione == apa.bgt.hH() && dati.Length > 3 && dati[0] == 255 && dati[1] == 216)
            {
                estensione = apa.bgt.agk();
            }

            (string, string) risultato = await CaricaSuStorageAsync(estensione, signed, segnalaReteLenta, dati);

            lock (_caricateR2)
            {
                // The upload itself runs outside the lock, so only the lookup and this store are
                // serialized.
                _caricateR2[chiaveCache] = (DateTime.UtcNow, risultato.Item1, risultato.Item2);
            }

            return risultato;
        }

        /// <summary>
        /// Scatta una foto dalla fonte attiva (Sony, Canon o webcam) e ne
        /// restituisce il percorso, oppure null se lo scatto non e' riuscito.
        /// </summary>
        private async Task<string?> ScattaFotoAsync()
        {
            // Sony is checked first, so it wins when both external-camera flags are set.
            if (_session.UsaSonyComeFonte)
            {
                string percorsoSony = await ScattaConSonyAsync(25000);
                // A returned path whose file does not exist is treated as a failure in the same
                // way as an empty path.
                if (!string.IsNullOrEmpty(percorsoSony) && File.Exists(percorsoSony))
                {
                    return percorsoSony;
                }

                // Each failed capture logs, shows a translated error overlay and returns null, so
                // callers only need a null check.
                AppLogger.Warn(apa.bgt.agL() + percorsoSony + apa.bgt.aGD());
                MostraOverlayErrore(Traduci(apa.bgt.aGd()), null);
                return null;
            }

            if (_session.UsaCanonComeFonte)
            {
                string percorsoCanon = await ScattaConCanonAsync(25000);
                if (!string.IsNullOrEmpty(percorsoCanon) && File.Exists(percorsoCanon))
                {
                    return percorsoCanon;
                }

                AppLogger.Warn(apa.bgt.agl() + percorsoCanon + apa.bgt.aGD());
                MostraOverlayErrore(Traduci(apa.bgt.aGH()), null);
                return null;
            }

            Mat frame = await AcquisisciScattoAsync();
            // A non-null but empty Mat is disposed here, because the finally block below only
            // covers the saving step.
            if (frame == null || frame.Empty())
            {
                frame?.Dispose();
                MostraOverlayErrore(Traduci(apa.bgt.aFN()), null);
                return null;
            }

            try
            {
                Directory.CreateDirectory(CameraTempDir);
                string percorso = Path.Combine(CameraTempDir, apa.bgt.agM() + DateTime.Now.ToString(apa.bgt.agm()) + apa.bgt.B());
                // The file name joins agM(), a timestamp in the agm() format and B(); two shots in
                // the same timestamp unit would share a name.
                frame.SaveImage(percorso, new ImageEncodingParam(ImwriteFlags.JpegQuality, 97));
                return percorso;
            }
            catch (Exception ex)
            {
                AppLogger.Error(apa.bgt.agN(), ex);
                MostraOverlayErrore(Traduci(apa.bgt.aFN()), null);
                return null;
            }
            finally
            {
                // The frame is disposed whether saving succeeds or throws.
                frame.Dispose();
            }
        }

        /// <summary>
        /// Acquisisce un fotogramma per la scelta dello scatto migliore: lo salva
        /// su file e ne restituisce il percorso con il punteggio di nitidezza.
        /// </summary>
        private async Task<(string?, double)> AcquisisciFrameScattoMiglioreAsync()
        {
            if (_session.UsaSonyComeFonte || _session.UsaCanonComeFonte)
            {
                // The field is read once into a local so that a live-view update during this
                // method cannot swap the frame midway.
                BitmapSource? ultimoFrame = _ultimoFrameLive;
                if (ultimoFrame == null)
                {
                    return (null, 0d);
                }

                try
                {
                    // The frame is cloned only when it is not already frozen, and then frozen so
                    // that it can be used from other threads without touching the live original.
                    BitmapSource frameLive = ultimoFrame.IsFrozen ? ultimoFrame : ultimoFrame.Clone();
                    if (!frameLive.IsFrozen)
                    {
                        frameLive.Freeze();
                    }

                    double punteggioLive;
                    using (Mat mat = BitmapSourceConverter.ToMat(frameLive))
                    {
                        // A four-channel BGRA frame is converted to BGR first, so the sharpness
                        // score is computed on three channels as in the webcam path.
                        if (mat.Channels() == 4)
                        {
                            using Mat bgr = new Mat();
                            Cv2.CvtColor(mat, bgr, ColorConversionCodes.BGRA2BGR);
                            punteggioLive = CalcolaNitidezza(bgr);
                        }
                        else
                        {
                            punteggioLive = CalcolaNitidezza(mat);
                        }
                    }

                    Directory.CreateDirectory(BestShotTempDir);
                    string percorsoLive = Path.Combine(BestShotTempDir, apa.bgt.agn() + DateTime.Now.ToString(apa.bgt.agm()) + apa.bgt.B());
                    // External-camera frames are saved at quality 92, webcam frames at 95.
                    JpegBitmapEncoder encoder = new JpegBitmapEncoder { QualityLevel = 92 };
                    encoder.Frames.Add(BitmapFrame.Create(frameLive));
                    using (FileStream stream = new FileStream(percorsoLive, FileMode.Create))
                    {
                        encoder.Save(stream);
                    }

                    return (percorsoLive, punteggioLive);
                }
                catch (Exception ex)
                {
                    AppLogger.Warn(apa.bgt.agO() + ex.Message);
                    // Any failure gives (null, 0), the same result as having no live frame.
                    return (null, 0d);
                }
            }

            Mat frame;
            // The webcam path has no catch, so errors from scoring or saving propagate to the
            // caller after the frame is disposed.
            if (_useWinRtCamera)
            {
                frame = await _camWinRt.AcquisisciFrameGrezzoAsync();
            }
            else
            {
                frame = await _cam.AcquisisciFrameGrezzoAsync(0);
            }

            if (frame == null || frame.Empty())
            {
                frame?.Dispose();
                return (null, 0d);
            }

            try
            {
                double punteggio = CalcolaNitidezza(frame);
                Directory.CreateDirectory(BestShotTempDir);
                string percorso = Path.Combine(BestShotTempDir, apa.bgt.agn() + DateTime.Now.ToString(apa.bgt.agm()) + apa.bgt.B());
                frame.SaveImage(percorso, new ImageEncodingParam(ImwriteFlags.JpegQuality, 95));
                return (percorso, punteggio);
            }
            finally
            {
                frame.Dispose();
            }
        }

        /// <summary>
        /// Chiede conferma prima di stampare le copie in attesa e, se confermato,
        /// avvia la stampa.
        /// </summary>
        private async Task ConfermaStampaCopieAsync()
        {
            // The count is read once so that the prompt and the check use the same value; zero or
            // negative returns without asking.
            int copie = CopieDaStampare;
            if (copie <= 0) return;

            // The count is formatted into the translated message, and the copies are queued only
            // when the dialog returns true.
            if (await ChiediConfermaAsync(Traduci(apa.bgt.ago()), string.Format(Traduci(apa.bgt.agP()), copie), Traduci(apa.bgt.agp()), Traduci(apa.bgt.aq())))
            {
                AccodaCopieStampa();
            }
        }
    }
}
