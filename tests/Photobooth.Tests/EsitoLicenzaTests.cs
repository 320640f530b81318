/*
 * Checks how an EsitoLicenza value deconstructs into a validity flag and an error text, where only
 * Recuperata is valid and carries an empty error.
 */
using Photobooth.Services.Licensing;

namespace Photobooth.Tests;

public class EsitoLicenzaTests
{
    [Theory]
    [InlineData(EsitoLicenza.Recuperata, true, "")]
    [InlineData(EsitoLicenza.Offline, false, "rete")]
    [InlineData(EsitoLicenza.NonTrovata, false, "non trovata")]
    [InlineData(EsitoLicenza.EmailInviata, false, "email inviata")]
    [InlineData(EsitoLicenza.DevImeiSconosciuto, false, "pc sconosciuto")]
    public void SoloLaChiaveRecuperataEValidaESoloLaReteLaFaRiprovare(EsitoLicenza esito, bool validaAttesa, string erroreAtteso)
    {
        // Enums have no Deconstruct of their own, so this relies on one declared for EsitoLicenza.
        var (valida, errore) = esito;
        Assert.Equal(validaAttesa, valida);
        Assert.Equal(erroreAtteso, errore);
    }
}
