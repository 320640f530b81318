/*
 * Handles three loading jobs of the main window: uploading photo bytes through a server-issued
 * upload URL, filling a gallery cell with a main image and thumbnails, and importing a transparent
 * PNG as a numbered frame. The upload checks the license key, asks the server for URLs, derives
 * the object key, then PUTs with retries, optionally warning about a slow network. The gallery
 * cell loads images off the UI thread and sets content only when the main image loaded. Frame
 * import checks for alpha, normalizes the file, copies it into slot n and refreshes cache and
 * preview.
 */
using OpenCvSharp;
using System;
using Photobooth.Services;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace Photobooth;

public partial class MainWindow
{
    // Carica i byte della foto sullo storage: chiede al server un URL firmato,
    // poi esegue il PUT con fino a 3 tentativi (45s il primo, 75s i successivi).
    // Restituisce l'URL pubblico e la chiave relativa dell'oggetto caricato.
    private async Task<(string, string)> CaricaSuStorageAsync(string ext, bool signed, bool segnalaReteLenta, byte[] fileBytes)
    {
        // A null key becomes empty, so null, empty and keys shorter than 6 characters are all
        // rejected before any request.
        string licenza = LeggiChiaveLicenza() ?? "";
        if (string.IsNullOrEmpty(licenza) || licenza.Length < 6)
            throw new InvalidOperationException(string.Format(Traduci("upload_licenza_non_valida"), licenza));

        // This 10-second token covers only the URL request; each PUT attempt gets its own timeout.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var resp = await _uploadHttp.GetAsync(
            $"{Urls.UrlCaricamento}?licenza={Uri.EscapeDataString(licenza)}&ext={ext}{(signed ? "&signed=1" : "")}",
            cts.Token);
        string body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new Exception(string.Format(Traduci("upload_url_errore"), body));

        // Every value in the response must be a JSON string for this deserialization into string
        // values to succeed.
        var dati = JsonSerializer.Deserialize<Dictionary<string, string>>(body);
        // uploadUrl must be non-empty, while publicUrl only has to be present.
        if (dati == null
            || !dati.TryGetValue("uploadUrl", out var uploadUrl)
            || !dati.TryGetValue("publicUrl", out var publicUrl)
            || string.IsNullOrEmpty(uploadUrl))
            throw new Exception(Traduci("upload_risposta_non_valida"));

        // A non-empty viewUrl wins over publicUrl as the returned address.
        string urlFinale = dati.TryGetValue("viewUrl", out var viewUrl) && !string.IsNullOrEmpty(viewUrl) ? viewUrl : publicUrl;

        // Example: path /b/foto/abc/x.jpg gives segments b, foto, abc, x.jpg; third from last is
        // foto, so the key is foto/abc/x.jpg. For /b/abc/x.jpg it is abc/x.jpg; a single segment
        // gives an empty key.
        string[] parti = new Uri(publicUrl).AbsolutePath.Trim('/').Split('/');
        string chiave = parti.Length >= 3 && parti[^3] == "foto"
            ? string.Join('/', parti[^3..])
            : parti.Length >= 2
                ? string.Join('/', parti[^2..])
                : "";

        // Only exact lowercase jpg and png get an image type; anything else is sent as generic
        // binary.
        string contentType = ext switch
        {
            "jpg" => "image/jpeg",
            "png" => "image/png",
            _ => "application/octet-stream",
        };

        dati.TryGetValue("cacheControl", out var cacheControl);

        if (segnalaReteLenta)
            _avvisoReteLento = false;

        var sw = Stopwatch.StartNew();
        Exception? ultimoErrore = null;
        for (int tentativo = 1; tentativo <= 3; tentativo++)
        {
            try
            {
                // The content is rebuilt on every attempt because each one disposes its own copy.
                using var contenuto = new ByteArrayContent(fileBytes);
                contenuto.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                if (!string.IsNullOrEmpty(cacheControl))
                    contenuto.Headers.TryAddWithoutValidation("Cache-Control", cacheControl);

                // A timeout surfaces as an exception, caught below and counted as a failed
                // attempt.
                using var ctsPut = new CancellationTokenSource(TimeSpan.FromSeconds(tentativo == 1 ? 45 : 75));
                var risposta = await PutTracciatoAsync(uploadUrl, contenuto, ctsPut.Token);
                if (risposta.IsSuccessStatusCode)
                {
                    AppLogger.Info($"[UPLOAD] ok {fileBytes.Length / 1024} KB in {sw.ElapsedMilliseconds} ms (tentativo {tentativo})");
                    return (urlFinale, chiave);
                }

                // A non-success status is not thrown; its code and body become the error and the
                // loop continues.
                string errore = await risposta.Content.ReadAsStringAsync();
                ultimoErrore = new Exception($"HTTP {(int)risposta.StatusCode}: {errore}");
            }
            catch (Exception ex)
            {
                ultimoErrore = ex;
            }

            AppLogger.Warn($"[UPLOAD] tentativo {tentativo}/3 fallito dopo {sw.ElapsedMilliseconds} ms: {ultimoErrore?.Message} - {(tentativo < 3 ? "riprovo" : "rinuncio")}");
            // The slow-network warning appears only after the first failed attempt.
            if (tentativo == 1 & segnalaReteLenta)
                MostraAvvisoReteLenta();
            // Waits 800 ms after the first failure and 1600 ms after the second; none after the
            // third.
            if (tentativo < 3)
                await Task.Delay(800 * tentativo);
        }

        throw ultimoErrore ?? new Exception("Upload fallito");
    }

    // Riempie una cella della galleria con la foto principale e le miniature.
    private async Task CaricaCellaGalleriaAsync(GalleriaVoce c, Border cella)
    {
        var (mini, numero) = MiniatureDi(c);
        // Thumbnails are requested at a quarter of the cell width, e.g. 200 pixels gives 50.
        int wMini = (int)(_galCellaW * 0.25);

        BitmapImage? principale = await Task.Run(() => CaricaImmagineCella(c));
        List<BitmapImage> miniature = await Task.Run(() => CaricaMiniature(mini, wMini));
        // Thumbnails are still loaded when the main image fails, but the cell is then left
        // unchanged.
        if (principale == null)
            return;

        cella.Child = CreaCellaGalleria(c, principale, mini, miniature, numero);
    }

    // Fa scegliere all'operatore un PNG con trasparenza da usare come cornice n.
    private async void CaricaCorniceDaFile(int n)
    {
        var dlg = new OpenFileDialog
        {
            Title = string.Format(Traduci("cornice_scegli_titolo"), n),
            Filter = "PNG|*.png",
            InitialDirectory = CalcolaCartellaIniziale(),
        };
        // A cancelled or closed dialog yields null, treated as false.
        if (!dlg.ShowDialog().GetValueOrDefault())
            return;
        // The folder is remembered even if the file is rejected below.
        SalvaCartellaCorniciRecente(dlg.FileName);

        try
        {
            // Unchanged keeps the alpha channel; the image is disposed right after the check,
            // before normalization.
            using (var mat = new Mat(dlg.FileName, ImreadModes.Unchanged))
            {
                if (mat.Empty() || mat.Channels() < 4 || TrovaDaCanaleAlpha(mat).Count == 0)
                {
                    MostraErrore(Traduci("cornice_senza_trasparenza"));
                    return;
                }
            }

            // A null path means normalization failed.
            string? preparata = await NormalizzaFormatoStampa(dlg.FileName);
            if (preparata == null)
            {
                MostraErrore(Traduci("cornice_errore_caricamento"));
                return;
            }

            // Overwrites whatever file the slot already had.
            File.Copy(preparata, PercorsoCornice(n), true);
            InvalidaCacheCornice(n, null);
            AppLogger.Info($"[CORNICE] slot {n} caricato da {Path.GetFileName(dlg.FileName)}");
            _ecForma = EditorCornice.Forme[0];
            AggiornaAnteprimaCornice();
            MostraAvviso($"Cornice {n}", 5);
        }
        catch (Exception ex)
        {
            // Any failure in checking, normalizing or copying is logged and reported with the same
            // generic message.
            AppLogger.Error("caricamento cornice", ex);
            MostraErrore(Traduci("cornice_errore_caricamento"));
        }
    }
}
