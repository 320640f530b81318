using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using OpenCvSharp.WpfExtensions;
using Photobooth.Services;
using QRCoder;

namespace Photobooth
{
    // ---------------- il video della foto: creazione, confezione, invio ----------------
    public partial class MainWindow
    {
        /// <summary>Un video e' in lavorazione: un secondo avvio viene rifiutato.</summary>
        private bool _videoInCorso;
        /// <summary>L'effetto del pack video della foto corrente, col prompt gia' risolto; null = nessun video AI.</summary>
        private PromptSyncService.PromptItem? _videoEffetto;

        /// <summary>Il pulsante QR mostra il QR della foto, o lo nasconde se e' gia' mostrato.</summary>
        private void BtnQR_Click(object sender, RoutedEventArgs e) => RecuperoQRScatto();

        private void AggiornaProgressoVideo(int percento)
        {
            // La barra riempie il pulsante da sinistra.
            RectBtnCreaVideoFill.Width = BtnCreaVideo.ActualWidth * Math.Clamp(percento, 0, 100) / 100.0;
            TxtBtnCreaVideoProg.Text = $"{T("Video.BtnGenerazione")} {percento}%";
        }

        /// <summary>
        /// Il video AI richiede minuti: la scena d'attesa del video copre il risultato e la scritta
        /// del pulsante pulsa finche' non e' pronto.
        /// </summary>
        private void BeginVideoAiSpinner()
        {
            MostraVideoAttesa();
            TxtBtnCreaVideoProg.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0.35, TimeSpan.FromSeconds(0.8))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            });
        }

        /// <summary>Il pulsante del video sulla foto finale: fa il video e lo manda.</summary>
        private void BtnCreaVideo_Click(object sender, RoutedEventArgs e) => GeneraEInviaVideo();

        private void StopVideoAiSpinner()
        {
            NascondiVideoAttesa();
            TxtBtnCreaVideoProg.BeginAnimation(OpacityProperty, null);
        }

        private bool FotoAncoraCorrente(string foto)
            => string.Equals(_session.PathFinale, foto, StringComparison.OrdinalIgnoreCase);

        private int ContaVideoFotoCorrente()
        {
            // I video della foto stanno nella sottocartella "c", col nome della foto finale.
            string nome = Path.GetFileNameWithoutExtension(_session.PathFinale ?? "").Replace("_S", "");
            string cartella = Path.Combine(_session.CartellaOut, "c");
            try
            {
                return nome == "" || !Directory.Exists(cartella) ? 0 : Directory.GetFiles(cartella, "video_" + nome + "*.mp4").Length;
            }
            catch { return 0; }
        }

        /// <summary>Il video precedente della foto viene riscritto: il lettore lo rilascia prima.</summary>
        private void ProdurreVideo()
        {
            try
            {
                MediaVideoTrasformazione.Stop();
                MediaVideoTrasformazione.Source = null;
            }
            catch (Exception ex) { AppLogger.Silent("Video: lettore non rilasciato", ex); }
        }

        /// <summary>Il video dalla foto originale a quella finale, con la filigrana (null = senza).</summary>
        private Task ApplicaEffettoFotoVideo(string foto, string fotoFinale, string outMp4, IProgress<int> avanzamento, string? filigrana)
        {
            var montaggio = new MontaggioPrimaDopo { origPath = foto, aiPath = fotoFinale, outMp4Path = outMp4, progress = avanzamento, watermarkText = filigrana };
            return Task.Run(montaggio.Render);
        }

        /// <summary>
        /// Il video AI scaricato diventa quello dell'evento: 4K, logo e schermata finale del video
        /// personalizzato. False se non riesce: chi chiama usa allora il video scaricato cosi' com'e'.
        /// </summary>
        private async Task<bool> ConfezionaExportOmbra4k(string clip, string outMp4)
        {
            var vp = AppConfig.Video.Copia();
            string? logo = LogoVpEffettivo(vp);
            // La schermata finale si disegna qui, sul thread della finestra; il resto gira a parte.
            using var finale = vp.FinaleAcceso ? CreaSchermataFinaleVp(vp, logo, 880, 704, out _, out _).ToMat() : null;
            try
            {
                return await Task.Run(() => MontaggioVideo.Confeziona(clip, outMp4, logo, vp, finale));
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Video AI: esportazione 4K non riuscita (" + ex.Message + ")");
                return false;
            }
        }

        /// <summary>Scala i crediti di un video, come ScalaCreditoAsync: un totale negativo vale illimitato.</summary>
        private void AddebitaCrediti(int costo)
        {
            if (_isTrial && string.IsNullOrEmpty(_chiaveLicenza))
                _trialAiRemaining = Math.Max(0, _trialAiRemaining - costo);
            else if (_creditiTotali >= 0)
                _creditiTotali = Math.Max(0, _creditiTotali - costo);
            _creditiEvento++;
            ScalaCreditoEvento(costo);
            AggiornaCreditiUi();
        }

        /// <summary>La sottocartella dell'evento (o un suo file) si vede da chi la sfoglia da un altro dispositivo.</summary>
        private void EsponiTrasferimentoOnDevice(string sottocartella, string nome)
        {
            const FileAttributes nascosto = FileAttributes.Hidden | FileAttributes.System;
            string percorso = Path.Combine(_session.CartellaOut, sottocartella, nome);
            try
            {
                if (Directory.Exists(percorso))
                {
                    var cartella = new DirectoryInfo(percorso);
                    cartella.Attributes &= ~nascosto;
                }
                else if (File.Exists(percorso))
                    File.SetAttributes(percorso, File.GetAttributes(percorso) & ~nascosto);
            }
            catch (Exception ex) { AppLogger.Silent("Video: cartella non esposta", ex); }
        }

        /// <summary>Dove resta l'immagine del QR col link del video.</summary>
        private static string GetQrLocale() => AppPaths.Combine("qr_video.png");

        /// <summary>Il link del video entra nel QR della foto; l'immagine del QR resta in <paramref name="pathQr"/>.</summary>
        private void MostraQrFinale(string urlVideo, string pathQr)
        {
            InserisciUrlVideoNelQr(urlVideo);
            string link = string.IsNullOrEmpty(_session.UrlQR) ? urlVideo : _session.UrlQR;
            using var generatore = new QRCodeGenerator();
            using var dati = generatore.CreateQrCode(link, QRCodeGenerator.ECCLevel.M);
            File.WriteAllBytes(pathQr, new PngByteQRCode(dati).GetGraphic(10));
        }

        private void LinkSocialMostrati()
        {
            // Nel log restano i contatti dell'inserzionista che accompagnano il QR del video.
            var contatti = new[] { _adInstagram, _adTikTok, _adFacebook, _adSitoWeb }.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
            AppLogger.Info("QR del video con i link social: " + (contatti.Count > 0 ? string.Join(", ", contatti) : "nessuno"));
        }

        /// <summary>
        /// Carica il video nello spazio chiesto prima (null = ne chiede uno) e ne tiene il link
        /// accanto a quelli dei QR, dove lo ritrova RipristinaVideoEsistente.
        /// </summary>
        private async Task PubblicaVideoAsync(UploadTarget? pronto, string mp4)
        {
            try
            {
                string url = await CaricaFileAsync(mp4, pronto);
                await Dispatcher.InvokeAsync(() =>
                {
                    _qrDB[RitagliCafPerStorie(mp4)] = url;
                    SalvaQrDB();
                });
                AppLogger.Info("Video pubblicato: " + Path.GetFileName(mp4));
            }
            catch (Exception ex) { AppLogger.Warn("Video non pubblicato: " + ex.Message); }
        }

        /// <summary>Il file prodotto dal worker: un percorso locale si legge, un link si scarica.</summary>
        private async Task<byte[]> ScaricaSuR2(string sorgente, string tipo)
        {
            if (File.Exists(sorgente)) return await File.ReadAllBytesAsync(sorgente);
            byte[] dati = await _uploadHttp.GetByteArrayAsync(sorgente);
            AppLogger.Info($"Scaricato {tipo}: {dati.Length / 1024} KB");
            return dati;
        }

        /// <summary>Quanto costa una cornice generata, per l'etichetta accanto alla proposta.</summary>
        private string EtichettaCornice() => CostoCrediti(CreditiCostoScheda);
    }
}
