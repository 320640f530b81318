using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Photobooth.Models;
using Photobooth.Services;

namespace Photobooth
{
    // ---------------- editor del video personalizzato ----------------
    public partial class MainWindow
    {
        /// <summary>Anteprima del video nell'editor, 5:4 come la schermata finale.</summary>
        private const double VpW = 640, VpH = 512;
        /// <summary>La schermata finale, generata a 880×704 e mostrata a meta' scala.</summary>
        private const double VpFinW = 440, VpFinH = 352;

        private bool _vpCaricando;
        /// <summary>Il logo e' stato afferrato almeno una volta da quando la pagina e' aperta.</summary>
        private bool _vpToccato;
        private Point? _vpPresa;
        private Rect _vpFinLogoR = Rect.Empty, _vpFinTestoR = Rect.Empty;
        private Point _vpFinOffset;

        /// <summary>La maniglia di trascinamento copre lo spazio disegnato; senza spazio si nasconde.</summary>
        private static void Canale(Border maniglia, Rect spazio)
        {
            maniglia.Visibility = spazio.IsEmpty ? Visibility.Collapsed : Visibility.Visible;
            if (spazio.IsEmpty) return;
            Canvas.SetLeft(maniglia, spazio.X);
            Canvas.SetTop(maniglia, spazio.Y);
            maniglia.Width = spazio.Width;
            maniglia.Height = spazio.Height;
        }

        /// <summary>Il logo scelto per i video se c'e' ancora, altrimenti quello salvato dell'app; null = nessuno.</summary>
        private string? LogoVpEffettivo(VideoPersonalizzato vp)
        {
            if (vp.LogoFile != "" && File.Exists(vp.LogoFile)) return vp.LogoFile;
            try
            {
                string salvato = File.Exists(LastLogoFile) ? File.ReadAllText(LastLogoFile).Trim() : "";
                return salvato != "" && File.Exists(salvato) ? salvato : null;
            }
            catch { return null; }
        }

        /// <summary>Le righe della testata finale: ogni scritta accesa il cui contatto e' compilato.</summary>
        private List<string> ScritteVp(VideoPersonalizzato vp)
        {
            var righe = new List<string>();
            if (vp.ScrittaInstagram && _adInstagram.Trim() != "") righe.Add("@" + _adInstagram.Trim().TrimStart('@'));
            if (vp.ScrittaSito && _adSitoWeb.Trim() != "") righe.Add(_adSitoWeb.Trim());
            if (vp.ScrittaTelefono && _adWhatsApp.Trim() != "") righe.Add(_adWhatsApp.Trim());
            if (vp.ScrittaMiaAccesa && vp.ScrittaMia.Trim() != "") righe.Add(vp.ScrittaMia.Trim());
            return righe;
        }

        /// <summary>
        /// Disegna la schermata finale: il logo sottolineato dall'onda rossa e sotto la testata,
        /// impaginati al centro o ai centri scelti nell'editor. Gli spazi occupati tornano in
        /// <paramref name="spazioLogo"/> e <paramref name="spazioTesto"/> (vuoti se mancano).
        /// </summary>
        private BitmapSource CreaSchermataFinaleVp(VideoPersonalizzato vp, string? logo, int w, int h,
                                                    out Rect spazioLogo, out Rect spazioTesto)
        {
            spazioLogo = spazioTesto = Rect.Empty;
            var righe = ScritteVp(vp);
            BitmapSource? immagine = logo == null ? null : BitmapHelper.CaricaThumbnail(logo, 1200);
            Brush inchiostro = vp.FinaleBianco ? Brushes.Black : Brushes.White;
            // Senza una misura scelta il logo cala con le righe: 45% dell'altezza da solo, non meno del 25%.
            double altLogo = h * (vp.FinaleLogoGrandezza ?? Math.Max(0.25, 0.45 - 0.05 * righe.Count));
            double corpo = h * 0.05 * vp.FinaleTestoScala;
            var testo = righe.Count == 0 ? null
                : new FormattedText(string.Join("\n", righe), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI Semibold"), corpo, inchiostro, 1.0)
                { TextAlignment = TextAlignment.Center, MaxTextWidth = w };
            double altTesto = testo?.Height ?? 0;
            double stacco = immagine != null && testo != null ? corpo * 1.6 : 0;
            double alto = (immagine != null ? altLogo : 0) + stacco + altTesto;
            double y0 = (h - alto) / 2;

            var disegno = new DrawingVisual();
            using (var dc = disegno.RenderOpen())
            {
                dc.DrawRectangle(vp.FinaleBianco ? Brushes.White : Brushes.Black, null, new Rect(0, 0, w, h));
                if (immagine != null && immagine.PixelHeight > 0)
                {
                    double larLogo = altLogo * immagine.PixelWidth / immagine.PixelHeight;
                    double cx = (vp.FinaleLogoX ?? 0.5) * w;
                    double cy = vp.FinaleLogoY is { } ly ? ly * h : y0 + altLogo / 2;
                    spazioLogo = new Rect(cx - larLogo / 2, cy - altLogo / 2, larLogo, altLogo);
                    dc.DrawImage(immagine, spazioLogo);
                    DisegnaOnda(dc, cx, spazioLogo.Bottom + h * 0.03, Math.Max(40, larLogo * 0.35), h);
                }
                if (testo != null)
                {
                    double cx = (vp.FinaleTestoX ?? 0.5) * w;
                    double cy = vp.FinaleTestoY is { } ty ? ty * h : y0 + alto - altTesto / 2;
                    // MaxTextWidth = w centra le righe su w: l'origine va spostata di cx - w/2.
                    dc.DrawText(testo, new Point(cx - w / 2.0, cy - altTesto / 2));
                    spazioTesto = new Rect(cx - testo.Width / 2, cy - altTesto / 2, testo.Width, altTesto);
                }
            }
            var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(disegno);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>La piccola onda rossa sotto il logo: quattro semionde centrate su <paramref name="cx"/>.</summary>
        private static void DisegnaOnda(DrawingContext dc, double cx, double y, double larghezza, double h)
        {
            double passo = larghezza / 4, ampiezza = h * 0.008;
            var onda = new StreamGeometry();
            using (var g = onda.Open())
            {
                double x = cx - larghezza / 2;
                g.BeginFigure(new Point(x, y), false, false);
                for (int i = 0; i < 4; i++)
                    g.QuadraticBezierTo(new Point(x + (i + 0.5) * passo, y + (i % 2 == 0 ? -ampiezza : ampiezza) * 2),
                                        new Point(x + (i + 1) * passo, y), true, true);
            }
            onda.Freeze();
            dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35)), Math.Max(2, h * 0.006))
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, onda);
        }

        /// <summary>
        /// Copia nella cartella dei video l'immagine scelta, o quella del pacchetto .zip (di
        /// preferenza chiamata come <paramref name="nome"/>), cosi' i video non dipendono dal file
        /// originale. Restituisce il percorso salvato; vuoto se non c'e' un'immagine utilizzabile.
        /// </summary>
        private static string SalvaImmagineVp(string percorso, string nome)
        {
            string[] estensioni = [".png", ".jpg", ".jpeg"];
            try
            {
                string cartella = AppPaths.CombineDir("video");
                if (!percorso.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    string copia = Path.Combine(cartella, nome + Path.GetExtension(percorso).ToLowerInvariant());
                    if (!string.Equals(Path.GetFullPath(copia), percorso, StringComparison.OrdinalIgnoreCase))
                        File.Copy(percorso, copia, true);
                    return copia;
                }
                using var pacchetto = ZipFile.OpenRead(percorso);
                var immagini = pacchetto.Entries
                    .Where(v => estensioni.Contains(Path.GetExtension(v.Name).ToLowerInvariant())).ToList();
                var scelta = immagini.FirstOrDefault(v => Path.GetFileNameWithoutExtension(v.Name).Equals(nome, StringComparison.OrdinalIgnoreCase))
                             ?? immagini.FirstOrDefault();
                if (scelta == null)
                {
                    AppLogger.Warn("Video personalizzato: nessuna immagine nel pacchetto " + Path.GetFileName(percorso));
                    return "";
                }
                string estratta = Path.Combine(cartella, nome + Path.GetExtension(scelta.Name).ToLowerInvariant());
                scelta.ExtractToFile(estratta, true);
                return estratta;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Video personalizzato: immagine non salvata (" + ex.Message + ")");
                return "";
            }
        }

        /// <summary>
        /// Svuota il campo e ci rimette il cursore; con <paramref name="tastiera"/> apre anche la
        /// tastiera a schermo sul campo.
        /// </summary>
        private void MostraConfermaTestoBreve(TextBox campo, bool tastiera)
        {
            campo.Clear();
            campo.Focus();
            if (tastiera) MostraTastiera(campo, false);
        }

        /// <summary>Un trascinamento in corso sulle anteprime finisce con la pagina.</summary>
        private void PreviewStop()
        {
            _vpPresa = null;
            _vpFinPresa = "";
            Mouse.Capture(null);
        }
    }
}
