using System;
using System.IO;
using Photobooth.Services;

namespace Photobooth
{
    // ---------------- revoca dell'abbonamento dal riquadro della licenza scaduta ----------------
    public partial class MainWindow
    {
        /// <summary>L'identificativo con cui la macchina e' registrata (vedi AppConfig.MachineId).</summary>
        private static string MachineId() => AppConfig.MachineId;

        /// <summary>Il marcatore dell'installazione, se questa macchina ne ha uno; vuoto altrimenti.</summary>
        private static string MarkerId()
        {
            try
            {
                string file = AppPaths.Combine("marker.id");
                return File.Exists(file) ? File.ReadAllText(file).Trim() : "";
            }
            catch { return ""; }
        }

        private void SvuotaCrediti()
        {
            _creditiTotali = 0;
            AggiornaCreditiUi();
        }

        /// <summary>La scadenza della licenza; null = nessuna.</summary>
        private void ImpostaScadenzaLicenza(string? scadenza) => _licenzaScadenza = scadenza ?? "";

        /// <summary>Rilegge dal disco la chiave della licenza, come all'avvio.</summary>
        private void CaricaStatoLicenzaLocale()
        {
            _chiaveLicenza = LeggiCifrato(ChiaveLicenzaFile) ?? "";
            AppConfig.LicenzaKey = _chiaveLicenza;
            AggiornaEtichettaLicenza();
        }
    }
}
