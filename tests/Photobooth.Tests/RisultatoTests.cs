/*
 * Checks that Strings.L returns the Italian text for lingua IT and the English one for another
 * language such as de; the global language is restored afterwards.
 */
using Photobooth.Services;

namespace Photobooth.Tests;

public class RisultatoStringsTests
{
    [Fact]
    public void IlTestoSegueLaLinguaScelta()
    {
        string prima = Strings.Lingua;
        try
        {
            Strings.Lingua = "IT";
            Assert.Equal("Conferma", Strings.L("Conferma", "Confirm"));
            Strings.Lingua = "de";
            Assert.Equal("Confirm", Strings.L("Conferma", "Confirm"));
        }
        finally { Strings.Lingua = prima; }
    }
}
