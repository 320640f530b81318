/*
 * Checks that RegistroPortale.Exists is false for a path with no file and true once a file is
 * written there; the temporary file is deleted afterwards.
 */
using Photobooth.Services;

namespace Photobooth.Tests;

public class AdminPortaleTests
{
    [Fact]
    public void IlRegistroEsisteSoloSeIlFileCE()
    {
        string path = Path.Combine(Path.GetTempPath(), "portale_" + Guid.NewGuid().ToString("N") + ".log");
        var registro = new RegistroPortale(path);
        Assert.False(registro.Exists(TimeSpan.FromSeconds(5)));
        File.WriteAllText(path, "2026-12-01 10:00:00 ok");
        try { Assert.True(registro.Exists(TimeSpan.FromSeconds(5))); }
        finally { File.Delete(path); }
    }
}
