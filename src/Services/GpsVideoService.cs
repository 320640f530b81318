using System.Diagnostics;

namespace Photobooth.Services;

/// <summary>Quello che i metadati di un video dicono della posizione: partenza, arrivo e strada fatta.</summary>
public sealed class DatiVideoGps
{
    /// <summary>I metadati sono stati letti.</summary>
    public bool ok { get; set; }
    /// <summary>Il video porta almeno una posizione valida.</summary>
    public bool hasCoords { get; set; }
    /// <summary>La strada fatta, in chilometri, sommando i tratti fra le posizioni.</summary>
    public double km { get; set; }
    public double latIniziale { get; set; }
    public double lonIniziale { get; set; }
    public double latFinale { get; set; }
    public double lonFinale { get; set; }
}

/// <summary>
/// Le posizioni dei metadati KLV di un video (il Local Set UAS della norma MISB ST 0601): ffmpeg
/// copia il flusso dati, qui se ne leggono latitudine e longitudine del sensore.
/// </summary>
public static class GpsVideoService
{
    /// <summary>Le posizioni trovate: la prima, l'ultima e la distanza percorsa.</summary>
    public readonly record struct Klv(bool hasGps, double km, double latIniziale, double lonIniziale, double latFinale, double lonFinale);

    /// <summary>La chiave universale di 16 byte che apre ogni pacchetto del Local Set UAS.</summary>
    private static readonly byte[] ChiaveUas = { 0x06, 0x0E, 0x2B, 0x34, 0x02, 0x0B, 0x01, 0x01, 0x0E, 0x01, 0x03, 0x01, 0x01, 0x00, 0x00, 0x00 };
    private const int TagLatitudine = 13;
    private const int TagLongitudine = 14;
    private const double RaggioTerraKm = 6371.0;

    /// <summary>
    /// Fa copiare a ffmpeg (<paramref name="ffmpeg"/>) il primo flusso dati del video e ne legge le
    /// posizioni. Un ffmpeg che non parte, fallisce o supera un minuto solleva un'eccezione.
    /// </summary>
    public static Klv EstraiKlv(string video, string ffmpeg)
    {
        var avvio = new ProcessStartInfo(ffmpeg)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (string argomento in new[] { "-v", "error", "-i", video, "-map", "0:d:0", "-c", "copy", "-f", "data", "-" })
            avvio.ArgumentList.Add(argomento);
        using var processo = Process.Start(avvio) ?? throw new InvalidOperationException("ffmpeg non avviato");
        var errori = processo.StandardError.ReadToEndAsync();
        using var dati = new MemoryStream();
        processo.StandardOutput.BaseStream.CopyTo(dati);
        if (!processo.WaitForExit(60_000))
        {
            try { processo.Kill(); } catch { }
            throw new TimeoutException("ffmpeg: lettura dei metadati oltre un minuto");
        }
        if (processo.ExitCode != 0) throw new InvalidOperationException("ffmpeg: " + errori.Result.Trim());
        return DaPacchetti(dati.ToArray());
    }

    /// <summary>Le posizioni dei pacchetti KLV uno dopo l'altro; i byte che non sono un pacchetto si saltano.</summary>
    private static Klv DaPacchetti(byte[] dati)
    {
        var punti = new List<(double lat, double lon)>();
        int i = 0;
        while ((i = Trova(dati, ChiaveUas, i)) >= 0)
        {
            int pos = i + ChiaveUas.Length;
            if (!LeggiLunghezza(dati, ref pos, out int lunghezza) || pos + lunghezza > dati.Length) break;
            if (LeggiPosizione(dati, pos, pos + lunghezza) is { } punto) punti.Add(punto);
            i = pos + lunghezza;
        }
        if (punti.Count == 0) return new Klv(false, 0, 0, 0, 0, 0);
        double km = 0;
        for (int n = 1; n < punti.Count; n++) km += DistanzaKm(punti[n - 1], punti[n]);
        return new Klv(true, km, punti[0].lat, punti[0].lon, punti[^1].lat, punti[^1].lon);
    }

    /// <summary>Latitudine e longitudine di un pacchetto, se ci sono entrambe e valide.</summary>
    private static (double lat, double lon)? LeggiPosizione(byte[] dati, int inizio, int fine)
    {
        double? lat = null, lon = null;
        int pos = inizio;
        while (pos < fine)
        {
            // Il tag e' un OID BER: 7 bit per byte, il bit alto dice che ne segue un altro.
            int tag = 0;
            while (pos < fine && (dati[pos] & 0x80) != 0) tag = (tag << 7) | (dati[pos++] & 0x7F);
            if (pos >= fine) break;
            tag = (tag << 7) | dati[pos++];
            if (!LeggiLunghezza(dati, ref pos, out int lunghezza) || pos + lunghezza > fine) break;
            if (lunghezza == 4 && (tag == TagLatitudine || tag == TagLongitudine))
            {
                int grezzo = (dati[pos] << 24) | (dati[pos + 1] << 16) | (dati[pos + 2] << 8) | dati[pos + 3];
                // 0x80000000 segna il valore non disponibile; il resto copre ±90 e ±180 gradi.
                if (grezzo != int.MinValue)
                {
                    if (tag == TagLatitudine) lat = grezzo * (180.0 / 4294967294.0);
                    else lon = grezzo * (360.0 / 4294967294.0);
                }
            }
            pos += lunghezza;
        }
        return lat is double la && lon is double lo ? (la, lo) : null;
    }

    /// <summary>Una lunghezza BER: corta (un byte sotto 128) o lunga (128 + numero di byte che seguono).</summary>
    private static bool LeggiLunghezza(byte[] dati, ref int pos, out int lunghezza)
    {
        lunghezza = 0;
        if (pos >= dati.Length) return false;
        int primo = dati[pos++];
        if (primo < 0x80) { lunghezza = primo; return true; }
        int byteLunghezza = primo & 0x7F;
        if (byteLunghezza == 0 || byteLunghezza > 4 || pos + byteLunghezza > dati.Length) return false;
        for (int n = 0; n < byteLunghezza; n++) lunghezza = (lunghezza << 8) | dati[pos++];
        return lunghezza >= 0;
    }

    private static int Trova(byte[] dati, byte[] cercato, int da)
    {
        for (int i = da; i <= dati.Length - cercato.Length; i++)
            if (dati.AsSpan(i, cercato.Length).SequenceEqual(cercato)) return i;
        return -1;
    }

    /// <summary>La distanza sulla sfera terrestre fra due posizioni (formula dell'emisenoverso).</summary>
    private static double DistanzaKm((double lat, double lon) a, (double lat, double lon) b)
    {
        double Rad(double gradi) => gradi * Math.PI / 180.0;
        double dLat = Rad(b.lat - a.lat), dLon = Rad(b.lon - a.lon);
        double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(Rad(a.lat)) * Math.Cos(Rad(b.lat)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 2 * RaggioTerraKm * Math.Asin(Math.Sqrt(h));
    }
}
