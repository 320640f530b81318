using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Photobooth
{
    // ---------------- la pagina che l'ospite vede dopo il QR ----------------
    public partial class MainWindow
    {
        /// <summary>
        /// Link del visualizzatore per un file caricato: la pagina mostra la foto (e il video, se
        /// c'e') con i contatti e le scelte dell'inserzionista, che viaggiano tutti nel link.
        /// </summary>
        private string CostruisciLinkVisualizzatore(string urlMedia, string? urlVideo, bool marcatoAi)
        {
            static string Si(bool v) => v ? "1" : "0";
            var parametri = new (string chiave, string valore)[]
            {
                ("f", urlMedia), ("v", urlVideo ?? ""), ("ai", Si(marcatoAi)),
                ("nome", _adNome), ("wa", _adWhatsApp), ("ig", _adInstagram), ("fb", _adFacebook),
                ("tt", _adTikTok), ("web", _adSitoWeb), ("rec", _adRecensioni),
                ("frase", _adFrase), ("grazie", _adGrazie), ("cta", _adCtaFrase), ("gate", _adGate),
                ("qrcta", Si(_qrShowCta)), ("wm", Si(_qrShowWm)), ("share", Si(_qrShowShare)), ("tag", Si(_qrCopyTag))
            };
            // I campi vuoti restano fuori, cosi' il link del QR resta il piu' corto possibile.
            return AppConfig.ProiezioneUrl.TrimEnd('/') + "/?" + string.Join("&", parametri
                .Where(p => p.valore != "")
                .Select(p => p.chiave + "=" + Uri.EscapeDataString(p.valore)));
        }

        /// <summary>Contatti di prova per l'anteprima: LeggiOverlayAnteprima rimette poi quelli veri.</summary>
        private void LeggiOverlayDemo()
        {
            _adNome = "Studio Fotografico Esempio";
            _adWhatsApp = "+39 333 000 0000";
            _adInstagram = "studio.esempio";
            _adFacebook = "studio.esempio";
            _adTikTok = "studio.esempio";
            _adSitoWeb = "www.esempio.it";
            _adRecensioni = "";
            _adFrase = "Grazie di aver festeggiato con noi!";
            _adGrazie = "Grazie, alla prossima festa!";
            _adCtaFrase = "Seguici per vedere tutte le foto";
            _adGate = AppConfig.BG.tI;
            _qrShowCta = _qrShowWm = _qrShowShare = _qrCopyTag = true;
        }

        private void AggiornaAnteprimaOspite()
        {
            // Finche' l'anteprima web non e' pronta resta il segnaposto.
            TxtAnteprimaOspiteVuota.Visibility = _ospiteWebPronta ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
