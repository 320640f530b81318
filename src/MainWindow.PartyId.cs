using OpenCvSharp;

namespace Photobooth;

/// <summary>MainWindow — il Party ID sullo scatto (ComponiCertificatoAsync).</summary>
public partial class MainWindow
{
    /// <summary>Le opzioni «interni» della composizione quando non c'è un certificato.</summary>
    private const int BaseFrom = 0;
    /// <summary>Il raggio, in pixel della grafica, degli angoli della foto nel buco sugli scatti orizzontali.</summary>
    private const double RaggioContornoCantiere = 24;

    /// <summary>La cornice della sessione è orizzontale.</summary>
    private bool InLandscape => _session.DimCornice.Width > _session.DimCornice.Height;

    /// <summary>
    /// Lo scatto composto con il Party ID: diventa la foto finale dello scatto, accanto alle foto
    /// dell'evento, ed e' quella che il risultato mostra.
    /// </summary>
    private string TargetPath => _session.PathFinale = Path.GetFullPath(Path.Combine(_session.CartellaOut,
        Strings.PrefissoFoto + Path.GetFileNameWithoutExtension(_session.PathOriginale) + "_partyid.jpg"));

    /// <summary>
    /// Il QR del Party ID nel file temporaneo del codice: moduli nel colore del certificato, fondo
    /// bianco pieno con <paramref name="fondoPieno"/> (altrimenti velato, la grafica vi traspare),
    /// con il suo margine se <paramref name="bordo"/>, grande <paramref name="scala"/> volte il
    /// disegno di base, variato a caso di ± <paramref name="jitter"/>. Null se non si scrive.
    /// </summary>
    private static string? ScriviQrPartyId(Services.PartyID.Codice pid, System.Drawing.Color colore, bool bordo, double jitter, double scala, bool fondoPieno)
    {
        try
        {
            using var qr = Services.Url.QrCodeMatrix(pid.PartyID, [colore.R, colore.G, colore.B, 255],
                [255, 255, 255, fondoPieno ? (byte)255 : (byte)180], out _, bordo);
            double fattore = scala * (1 + jitter * (Random.Shared.NextDouble() * 2 - 1));
            using var finale = new Mat();
            Cv2.Resize(qr, finale, new OpenCvSharp.Size(), fattore, fattore, InterpolationFlags.Nearest);
            return Cv2.ImWrite(pid.Percorso, finale) ? pid.Percorso : null;
        }
        catch (Exception ex) { Services.AppLogger.Warn($"QR del Party ID non scritto: {ex.Message}"); return null; }
    }
}
