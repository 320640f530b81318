using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using Photobooth.Services;

namespace Photobooth
{
    // Aggiornamento del programma, proiezione Pro, opzioni e scatti scelti dalla striscia.
    public partial class MainWindow
    {
        /// <summary>
        /// Scarica il setup della nuova versione, ne controlla lo SHA-256 e la firma e lo avvia. Con
        /// <paramref name="conProgresso"/> mostra l'avanzamento a schermo intero.
        /// </summary>
        private async Task EseguiAggiornamentoSilenziosoAsync(string versione, string urlSetup, string sha256, bool conProgresso)
        {
            IProgress<int>? avanzamento = conProgresso ? MostraProgressoAggiornamento() : null;
            string setup = Path.Combine(Path.GetTempPath(), "setup_" + AppPaths.NomeSicuro(versione) + ".exe");
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
                using var risposta = await http.GetAsync(urlSetup, HttpCompletionOption.ResponseHeadersRead);
                risposta.EnsureSuccessStatusCode();
                long? totale = risposta.Content.Headers.ContentLength;
                await using (var sorgente = await risposta.Content.ReadAsStreamAsync())
                await using (var file = File.Create(setup))
                {
                    var blocco = new byte[81920];
                    long letti = 0;
                    int n;
                    while ((n = await sorgente.ReadAsync(blocco)) > 0)
                    {
                        await file.WriteAsync(blocco.AsMemory(0, n));
                        letti += n;
                        if (totale > 0) avanzamento?.Report((int)(letti * 100 / totale.Value));
                    }
                }
                string impronta;
                await using (var letto = File.OpenRead(setup))
                    impronta = Convert.ToHexString(await SHA256.HashDataAsync(letto));
                // Un setup che non corrisponde all'impronta pubblicata, o non firmato dal titolare,
                // non viene mai avviato.
                string motivo = "SHA-256 diverso";
                if (!impronta.Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase) || !FirmaFile.DelTitolare(setup, out motivo))
                {
                    AppLogger.Warn($"Aggiornamento {versione}: {motivo}, setup scartato");
                    try { File.Delete(setup); } catch { }
                    ChiudiProgressoAggiornamento();
                    if (conProgresso)
                        MessageBox.Show(Traduci("Aggiornamento non valido o versione non attendibile."),
                            Traduci("Aggiornamenti"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Aggiornamento {versione}: download fallito: {ex.Message}");
                try { File.Delete(setup); } catch { }
                ChiudiProgressoAggiornamento();
                return;
            }
            ChiudiProgressoAggiornamento();
            if (conProgresso) MostraAttesaAggiornamento();
            await BeginUpdateInstall(versione, setup);
            ChiudiProgressoAggiornamento();
        }

        private void AggiornaTestoProgresso(int percento)
        {
            if (_updateProgressTxt != null)
                _updateProgressTxt.Text = $"{Traduci("txt.updateDownloading")} {percento}%";
        }

        /// <summary>Un file dell'evento non ancora inviato alla proiezione.</summary>
        private bool DaElaborarePro(string file) => !_proInviate.Contains(Path.GetFileName(file));

        /// <summary>I file dell'evento (foto, e i video se richiesti) non ancora inviati alla proiezione.</summary>
        private IEnumerable<string> ElencaFileEvento(string cartella, bool includiVideo)
            => FotoProiezione(cartella, includiVideo).Where(DaElaborarePro);

        // ── opzioni della proiezione: il Tag del pannello e' il gruppo, quello del pulsante il valore ──
        private void ImpostaOpzione(string gruppo, string valore) => _proPref[gruppo] = valore;

        private void SalvaOpzioni()
        {
            foreach (var (chiave, valore) in _proPref.ToList())
                SalvaImpostazione(chiave, valore);
        }

        /// <summary>Anteprima dello schermo TV ridisegnata e invio delle opzioni pianificato.</summary>
        private Task AggiornaAnteprimaOpzioniAsync()
        {
            AggiornaAnteprimaTv();
            PianificaInvioTv();
            return Task.CompletedTask;
        }

        // ── scatti scelti dalla striscia delle miniature ──
        /// <summary>
        /// Ferma il live e mostra nel riquadro Fotocamera lo scatto scelto, ritagliato come il foro
        /// della cornice; la miniatura scelta viene evidenziata.
        /// </summary>
        private void AggiornaAnteprimaCrop(string percorso)
        {
            FermaAnteprima();
            try
            {
                using var foto = Cv2.ImRead(percorso, ImreadModes.Color);
                if (!foto.Empty())
                {
                    int foro = _session.Holes.Count > 0 ? Math.Min(_session.PosaCorrente, _session.Holes.Count - 1) : -1;
                    using var ritaglio = foro >= 0
                        ? CameraService.CropToAspectRatio(foto, (double)_session.Holes[foro].Width / _session.Holes[foro].Height)
                        : foto.Clone();
                    SchermoVideo.Source = ritaglio.ToBitmapSource();
                }
            }
            catch (Exception ex) { AppLogger.Warn("Anteprima scatto: " + ex.Message); }
            AggiornaSelezioneScattiSony(percorso);
        }

        /// <summary>La striscia non accetta altri tocchi finche' lo scatto scelto non e' a video.</summary>
        private void Button_Disable()
        {
            if (StripScattiFisiciSony != null) StripScattiFisiciSony.IsEnabled = false;
        }

        /// <summary>Porta la striscia delle miniature alla posizione data e la riabilita.</summary>
        private async Task ScrollBestScatti(double posizione)
        {
            // Aspetta il layout, cosi' la striscia ha gia' la sua larghezza.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
            if (StripScattiFisiciSony == null) return;
            DependencyObject? nodo = StripScattiFisiciSony;
            while (nodo != null && nodo is not ScrollViewer)
                nodo = VisualTreeHelper.GetParent(nodo);
            (nodo as ScrollViewer)?.ScrollToHorizontalOffset(posizione);
            StripScattiFisiciSony.IsEnabled = true;
        }
    }
}
