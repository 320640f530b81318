using System.Net.NetworkInformation;

namespace Photobooth;

// Impostazioni degli effetti AI e dei servizi che li accompagnano.
public static partial class AppConfig
{
    /// <summary>Griglia effetti nella vista compatta (*24: due pack affiancati).</summary>
    public static bool VistaEffetti24 { get => Leggi(false); set => Scrivi(value); }

    /// <summary>La rete dell'evento comunicata dal server delle licenze.</summary>
    public static string InNetwork { get => Leggi(""); set => Scrivi(value); }

    /// <summary>Attesa fissa prima dello scatto quando il flash non e' misurato.</summary>
    public static int FlashPreDelayMs() => Leggi(150);

    /// <summary>Prova in corso: lo dice la finestra o l'impostazione salvata.</summary>
    public static bool IsTrialRuntime(bool trialFinestra) => trialFinestra || IsTrial;

    /// <summary>Un valore per sezione e chiave («sezione.chiave»), il predefinito se manca.</summary>
    public static string LeggiVoce(string sezione, string chiave, string predefinito)
        => Leggi(predefinito, sezione + "." + chiave);

    /// <summary>
    /// L'indirizzo fisico della prima scheda di rete attiva (non di loopback), vuoto se non ce n'e'.
    /// </summary>
    public static string MacAddress
    {
        get
        {
            try
            {
                foreach (var scheda in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (scheda.OperationalStatus != OperationalStatus.Up
                        || scheda.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    var mac = scheda.GetPhysicalAddress().GetAddressBytes();
                    if (mac.Length > 0) return string.Join(":", mac.Select(b => b.ToString("X2")));
                }
            }
            catch (NetworkInformationException) { }
            return "";
        }
    }
}
