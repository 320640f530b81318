/*
 * Checks the bounded read used for license bodies: a stream exactly at the limit is read whole,
 * while one byte over fails with an error and an empty array.
 */
using Photobooth.Services;

namespace Photobooth.Tests;

public class LicenzaLimitiCorpoTests
{
    [Fact]
    public void UnCorpoFinoAlMassimoSiLeggeUnByteInPiuNo()
    {
        var dati = new byte[200_000];
        new Random(7).NextBytes(dati);

        Assert.True(LicenseBodyLimits.TryReadAllBounded(new MemoryStream(dati), dati.Length, out var letti, out var errore));
        Assert.Null(errore);
        Assert.Equal(dati, letti);

        Assert.False(LicenseBodyLimits.TryReadAllBounded(new MemoryStream(dati), dati.Length - 1, out var vuoto, out errore));
        Assert.NotNull(errore);
        Assert.Empty(vuoto);
    }
}
