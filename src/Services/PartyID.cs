using System.Security.Cryptography;
using OpenCvSharp;

namespace Photobooth.Services;

/// <summary>
/// Il Party ID: il codice con cui l'ospite ritrova la sua foto, il suo QR e lo scatto composto con
/// il certificato e il codice.
/// </summary>
public static class PartyID
{
    /// <summary>Le lettere del codice, senza quelle che si confondono (0/O, 1/I/L).</summary>
    private const string Lettere = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    /// <summary>Un Party ID appena creato; il Dispose cancella il suo QR temporaneo.</summary>
    public sealed class Codice : IDisposable
    {
        internal Codice(string codice)
        {
            PartyID = TitoloFoto = codice;
            Percorso = Path.Combine(Path.GetTempPath(), $"partyid_{codice}.png");
        }

        public string PartyID { get; }
        /// <summary>Il file temporaneo del QR del codice.</summary>
        public string Percorso { get; }
        /// <summary>Il titolo della foto, ricordato fra i titoli recenti dei certificati.</summary>
        public string TitoloFoto { get; }

        public void Dispose()
        {
            try { File.Delete(Percorso); }
            catch (Exception ex) { AppLogger.Silent("Party ID: QR temporaneo", ex); }
        }
    }

    /// <summary>Un Party ID nuovo: sei lettere a caso.</summary>
    public static Codice Crea() =>
        new(string.Concat(Enumerable.Range(0, 6).Select(_ => Lettere[RandomNumberGenerator.GetInt32(Lettere.Length)])));

    /// <summary>
    /// Lo scatto <paramref name="heldaImg"/> nel buco della grafica del certificato
    /// (<paramref name="percorsoGrafica"/>; senza, la foto intera), con il logo e il QR
    /// <paramref name="qr"/> del codice, scritto in JPEG in <paramref name="composite"/>.
    /// <paramref name="figura"/> è l'area delle persone sulla foto letta a metà
    /// (ImreadModes.ReducedColor2); vuota, il ritaglio si centra sulla foto. Con
    /// <paramref name="senzaSfondo"/> lo scatto tiene la sua trasparenza. redOrange, banner,
    /// interni, messaggi, logoEffetto, branca e cybenex sono opzioni che questa composizione non usa.
    /// </summary>
    public static void ComponiCornice(string? qr, string heldaImg, string composite, bool redOrange, Certificato? cert, string partyID,
        int banner, int interni, List<string>? messaggi, string? logo, double[]? logoPos, string? hashtag, int logoEffetto,
        int raggioArrotondamento, bool branca, Rect figura, bool senzaSfondo, bool foglioBianco, bool cybenex, string? percorsoGrafica)
    {
        using var foto = (senzaSfondo ? EditorCornice.CaricaLogo(heldaImg) : null) ?? Cv2.ImRead(heldaImg, ImreadModes.Color);
        if (foto.Empty()) throw new FileNotFoundException("Scatto non letto", heldaImg);
        var persone = new Rect(figura.X * 2, figura.Y * 2, figura.Width * 2, figura.Height * 2);
        using var tela = Certificato.Tela(foto, File.Exists(percorsoGrafica) ? percorsoGrafica : null, persone,
            logo, logoPos, foglioBianco, raggioArrotondamento);
        using var codice = qr != null ? EditorCornice.CaricaLogo(qr) : null;
        if (codice != null)
        {
            var c = cert?.Colore ?? System.Drawing.Color.FromArgb(252, 0, 121);
            AppoggiaCodice(tela, codice, string.IsNullOrWhiteSpace(hashtag) ? partyID : partyID + "  " + hashtag,
                new Scalar(c.B, c.G, c.R, 255), true);
        }
        Salva(tela, composite);
    }

    /// <summary>
    /// Solo il codice sopra lo scatto: il QR di <paramref name="partyID"/> e il codice scritto, nel
    /// <paramref name="colore"/>, nell'angolo in basso lontano dalla <paramref name="figura"/>
    /// (misurata sulla foto letta a metà), scritto in JPEG in <paramref name="composite"/>.
    /// </summary>
    public static void ComponiSoloCodice(string foto, string composite, string partyID, Rect figura, System.Windows.Media.Color colore)
    {
        using var letta = Cv2.ImRead(foto, ImreadModes.Color);
        if (letta.Empty()) throw new FileNotFoundException("Scatto non letto", foto);
        using var tela = letta.CvtColor(ColorConversionCodes.BGR2BGRA);
        using var qr = Url.QrCodeMatrix(partyID, [colore.R, colore.G, colore.B, 255], [255, 255, 255, 255], out _);
        bool aDestra = figura.Width <= 0 || figura.X + figura.Width / 2.0 < tela.Width / 4.0;
        AppoggiaCodice(tela, qr, partyID, new Scalar(colore.B, colore.G, colore.R, 255), aDestra);
        Salva(tela, composite);
    }

    /// <summary>
    /// Il QR (BGRA) in un angolo in basso della tela, non più grande di un terzo del suo lato
    /// corto, con il testo sopra.
    /// </summary>
    private static void AppoggiaCodice(Mat tela, Mat qr, string testo, Scalar colore, bool aDestra)
    {
        int lato = Math.Min(qr.Width, Math.Min(tela.Width, tela.Height) / 3), margine = Math.Max(4, lato / 8);
        var dove = new Rect(aDestra ? tela.Width - lato - margine : margine, tela.Height - lato - margine, lato, lato);
        EditorCornice.AppoggiaLogo(tela, qr, dove);
        double scala = lato / 300.0;
        int spessore = Math.Max(1, lato / 150);
        var misura = Cv2.GetTextSize(testo, HersheyFonts.HersheySimplex, scala, spessore, out _);
        Cv2.PutText(tela, testo, new Point(aDestra ? dove.Right - misura.Width : dove.X, dove.Y - margine / 2),
            HersheyFonts.HersheySimplex, scala, colore, spessore, LineTypes.AntiAlias);
    }

    private static void Salva(Mat tela, string percorso)
    {
        using var jpg = tela.CvtColor(ColorConversionCodes.BGRA2BGR);
        if (!Cv2.ImWrite(percorso, jpg, new ImageEncodingParam(ImwriteFlags.JpegQuality, 95)))
            throw new IOException("Foto non scritta: " + percorso);
    }
}
